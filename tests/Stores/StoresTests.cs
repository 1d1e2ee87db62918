/*
 * Tests six record stores that write to files, each run against a fresh temporary working folder.
 * The constructor switches the folder and then adds every store component to one GameObject, and
 * Dispose closes each store's static DatabaseFile and restores the old folder. Each test adds,
 * finds, updates and removes records through the stores' static methods, then compares them with
 * Assert.Equivalent. Text longer than a store's field limit reads back shortened to a fixed number
 * of characters.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test opens every store as Unity would, in a new working folder, and closes their files after.
public class StoresTests : IDisposable
{
    /// <summary>
    /// Captured when the test object is built, so Dispose can switch back to the folder the runner
    /// started in.
    /// </summary>
    readonly string previousFolder = Directory.GetCurrentDirectory();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder.
    /// </summary>
    public StoresTests()
    {
        // The folder is switched before any component is added, so files opened by relative path
        // land in the new folder.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("stores-").FullName);
        var scene = new GameObject();
        scene.AddComponent<UsersDatabase>();
        scene.AddComponent<NotesDatabase>();
        scene.AddComponent<OrdersDatabase>();
        scene.AddComponent<ProductsDatabase>();
        scene.AddComponent<VisitsDatabase>();
        scene.AddComponent<FeedbacksDatabase>();
    }

    public void Dispose()
    {
        // DatabaseFile is static on each store and shared by every test, so all six are closed
        // before the next test opens them again.
        foreach (var file in new[] { UsersDatabase.DatabaseFile, NotesDatabase.DatabaseFile, OrdersDatabase.DatabaseFile, ProductsDatabase.DatabaseFile, VisitsDatabase.DatabaseFile, FeedbacksDatabase.DatabaseFile })
            file.Close();
        Directory.SetCurrentDirectory(previousFolder);
    }

    /// <summary>
    /// Gives a 1024-byte picture filled with one value; records created without a picture read back
    /// as 1024 zero bytes.
    /// </summary>
    static byte[] Picture(byte value) => Enumerable.Repeat(value, 1024).ToArray();

    [Fact]
    public void UsersAreFoundByIdEmailAndNameAndUpdated()
    {
        // The card list includes 65535 to check the top ushort value round-trips.
        var anna = new UserData().Init(UsersDatabase.GenerateID, "anna@example.com", "Anna", "secret", new ushort[] { 3, 7, 65535 }, 1);
        // Cyrillic name and password check non-ASCII text, and an empty card list checks the
        // zero-length case.
        var boris = new UserData().Init(UsersDatabase.GenerateID, "boris@example.com", "Борис", "пароль", new ushort[0], 0);
        UsersDatabase.AddUser(anna);
        UsersDatabase.AddUser(boris);

        Assert.Equivalent(anna, UsersDatabase.FindUser(anna.ID), true);
        Assert.Equivalent(boris, UsersDatabase.FindUserByEmail("boris@example.com"), true);
        Assert.Equivalent(anna, UsersDatabase.FindUserByName("Anna"), true);
        anna.CardsID = new ushort[] { 9 };
        UsersDatabase.UpdateUser(anna);
        // GetUser takes a zero-based position, not an ID: Anna was added first, so she stays at
        // position 0 after her update.
        Assert.Equivalent(anna, UsersDatabase.GetUser(0), true);
    }

    [Fact]
    public void NotesStartWithTheirSeedsWholeAndAreFoundByIdAndName()
    {
        // No note is added before this line, so the store already holds four seed notes when it
        // opens.
        Assert.Equal(4, NotesDatabase.Count);
        NoteData first = NotesDatabase.FindNote(1);
        Assert.Equal("The Legend of Jeanne d'Arҡ", first.Name);
        Assert.StartsWith("The previous mighty power", first.Description);
        Assert.EndsWith("basic colour for their uniforms.", first.Description);
        Assert.Equal(("The Speech", "Бабуин позвонил, что он сумасшедший", false, (ushort)5), (NotesDatabase.FindNote(4).Name, NotesDatabase.FindNote(4).Description, NotesDatabase.FindNote(4).AlreadyHas, NotesDatabase.FindNote(4).Count));

        var note = new NoteData().Init(5, "Shopping", "Bread, milk", Picture(7), true, 2);
        NotesDatabase.AddCheat(note);
        NotesDatabase.AddCheat(new NoteData().Init(6));
        Assert.Equivalent(note, NotesDatabase.FindNoteByName("Shopping"), true);
        Assert.Equivalent(new NoteData().Init(6, "", "", new byte[1024], false, 0), NotesDatabase.FindNote(6), true);
        note.Description = "Bread";
        NotesDatabase.UpdateNote(note);
        Assert.Equivalent(note, NotesDatabase.FindNote(5), true);
    }

    [Fact]
    public void OrdersKeepTheirTables()
    {
        var first = new OrderData().Init(OrdersDatabase.GenerateID, 1, new[] { "T1", "T4" }, 30, "Tea, cake");
        var second = new OrderData().Init(OrdersDatabase.GenerateID, 2, new[] { "T2" }, 5, "Coffee");
        OrdersDatabase.AddOrder(first);
        OrdersDatabase.AddOrder(second);
        Assert.Equivalent(first, OrdersDatabase.FindOrder(first.ID), true);
        // Position 1 is the second order added, whose ID is 2, because IDs start at 1 and
        // positions at 0.
        Assert.Equivalent(second, OrdersDatabase.GetOrder(1), true);

        var large = new OrderData().Init(OrdersDatabase.GenerateID, 3, new[] { "T3" }, 5, new string('Ж', 300));
        OrdersDatabase.AddOrder(large);
        // 300 characters go in and only the first 254 come back.
        Assert.Equal(new string('Ж', 254), OrdersDatabase.FindOrder(large.ID).ProductsSTR);
    }

    [Fact]
    public void ProductsAreFoundById()
    {
        var tea = new ProductData().Init(1, "Tea", 2, 3, Picture(9));
        ProductsDatabase.AddProduct(tea);
        ProductsDatabase.AddProduct(new ProductData().Init(2));
        Assert.Equivalent(tea, ProductsDatabase.FindProduct(1), true);
        Assert.Equivalent(new ProductData().Init(2, "", 0, 0, new byte[1024]), ProductsDatabase.FindProduct(2), true);
        tea.Name = "Green tea";
        ProductsDatabase.UpdateProduct(tea);
        Assert.Equivalent(tea, ProductsDatabase.FindProduct(1), true);
    }

    [Fact]
    public void VisitsAreFoundByIdAndUpdated()
    {
        var first = new VisitData().Init(VisitsDatabase.GenerateID, "Boris", "+100200300", "Window seat", new DateTime(2026, 12, 10, 19, 30, 0), 90);
        // This visit passes its time as a long instead of a DateTime.
        var second = new VisitData().Init(VisitsDatabase.GenerateID, "Clara", "+400500600", "", 638000000000000000L, 15);
        VisitsDatabase.AddVisit(first);
        VisitsDatabase.AddVisit(second);
        Assert.Equivalent(first, VisitsDatabase.FindVisit(first.ID), true);
        second.OtherInformation = "Birthday";
        VisitsDatabase.UpdateVisit(second);
        Assert.Equivalent(second, VisitsDatabase.GetVisit(1), true);

        var lengthy = new VisitData().Init(VisitsDatabase.GenerateID, new string('Ж', 130), "+700800900", new string('Ж', 300), 0L, 30);
        VisitsDatabase.AddVisit(lengthy);
        VisitData found = VisitsDatabase.FindVisit(lengthy.ID);
        // A 130-character guest name reads back as 126 characters and 300 characters of other
        // information as 254.
        Assert.Equal((new string('Ж', 126), new string('Ж', 254)), (found.GuestName, found.OtherInformation));
    }

    [Fact]
    public void FeedbacksAreFoundAndTheHelpersAgreeWithFeedbackData()
    {
        var user = new UserData().Init(UsersDatabase.GenerateID, "anna@example.com", "Anna", "secret", new ushort[0], 0);
        UsersDatabase.AddUser(user);
        var first = new FeedbackData().Init(FeedbacksDatabase.GenerateID, user.ID, 5, "Lovely tea");
        var second = new FeedbackData().Init(FeedbacksDatabase.GenerateID, user.ID, 2, "Too loud");
        // Both dates are set to one fixed value after Init, overriding what Init put there.
        first.Date = second.Date = new DateTime(2026, 12, 10, 19, 30, 0);
        FeedbacksDatabase.AddFeedback(first);
        FeedbacksDatabase.AddFeedback(second);
        // This compare is not strict, so the found feedback may carry members the expected one
        // lacks.
        Assert.Equivalent(first, FeedbacksDatabase.FindFeedback(first.ID));
        Assert.Equivalent(second, FeedbacksDatabase.GetFeedback(1));
        // User is looked up from the feedback's user ID, which is why the user is added to
        // UsersDatabase first.
        Assert.Equal("Anna", FeedbacksDatabase.GetFeedback(1).User.U_Name);

        // The helper must produce the same bytes as FeedbackData.Serialize, and deserializing
        // those bytes must give back an equivalent record.
        Assert.Equal(second.Serialize(), Serialization_Deserialization.SerializeFeedback(second));
        Assert.Equivalent(second, Serialization_Deserialization.DeserializeFeedback(second.Serialize()));

        var third = new FeedbackData().Init(FeedbacksDatabase.GenerateID, user.ID, 1, new string('Ж', 130));
        FeedbacksDatabase.AddFeedback(third);
        // A 130-character message is cut to 126 characters.
        Assert.Equal(new string('Ж', 126), FeedbacksDatabase.FindFeedback(third.ID).Message);
        // The helper and Serialize must also agree on a message longer than the stored limit.
        Assert.Equal(third.Serialize(), Serialization_Deserialization.SerializeFeedback(third));
    }

    [Fact]
    public void RemovingAnIdThatIsNotThereKeepsEveryRecordAndRemovingOneKeepsTheOthers()
    {
        UsersDatabase.AddUser(new UserData().Init(UsersDatabase.GenerateID, "a@example.com", "A", "p", new ushort[0], 0));
        UsersDatabase.AddUser(new UserData().Init(UsersDatabase.GenerateID, "b@example.com", "B", "p", new ushort[0], 0));
        // No record has ID 9, so this removal changes nothing; removing ID 1 must leave only the
        // record with ID 2.
        UsersDatabase.RemoveUser(9);
        UsersDatabase.RemoveUser(1);
        // The 1L literal matches the type of UsersDatabase.Count, which the tuple comparison
        // needs; Notes and Products use plain ints.
        Assert.Equal((1L, "B"), (UsersDatabase.Count, UsersDatabase.FindUser(2).U_Name));

        NotesDatabase.RemoveNote(9);
        NotesDatabase.RemoveNote(1);
        // Four seed notes minus note 1 leaves three, and note 4 keeps its name.
        Assert.Equal((3, "The Speech"), (NotesDatabase.Count, NotesDatabase.FindNote(4).Name));

        OrdersDatabase.AddOrder(new OrderData().Init(OrdersDatabase.GenerateID, 1, new[] { "T1" }, 1, "Tea"));
        OrdersDatabase.AddOrder(new OrderData().Init(OrdersDatabase.GenerateID, 1, new[] { "T2" }, 1, "Cake"));
        OrdersDatabase.RemoveOrder(9);
        OrdersDatabase.RemoveOrder(1);
        Assert.Equal((1L, "Cake"), (OrdersDatabase.Count, OrdersDatabase.FindOrder(2).ProductsSTR));

        // Products are added with a null picture here.
        ProductsDatabase.AddProduct(new ProductData().Init(1, "Tea", 0, 0, null));
        ProductsDatabase.AddProduct(new ProductData().Init(2, "Cake", 0, 0, null));
        ProductsDatabase.RemoveProduct(9);
        ProductsDatabase.RemoveProduct(1);
        Assert.Equal((1, "Cake"), (ProductsDatabase.Count, ProductsDatabase.FindProduct(2).Name));

        VisitsDatabase.AddVisit(new VisitData().Init(VisitsDatabase.GenerateID, "A", "1", "", 0L, 1));
        VisitsDatabase.AddVisit(new VisitData().Init(VisitsDatabase.GenerateID, "B", "2", "", 0L, 1));
        VisitsDatabase.RemoveVisit(9);
        VisitsDatabase.RemoveVisit(1);
        Assert.Equal((1L, "B"), (VisitsDatabase.Count, VisitsDatabase.FindVisit(2).GuestName));

        FeedbacksDatabase.AddFeedback(new FeedbackData().Init(FeedbacksDatabase.GenerateID, 2, 1, "A"));
        FeedbacksDatabase.AddFeedback(new FeedbackData().Init(FeedbacksDatabase.GenerateID, 2, 1, "B"));
        FeedbacksDatabase.RemoveFeedback(9);
        FeedbacksDatabase.RemoveFeedback(1);
        Assert.Equal((1L, "B"), (FeedbacksDatabase.Count, FeedbacksDatabase.FindFeedback(2).Message));
    }
}
