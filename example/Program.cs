// An example of the data stores: opens each store as Unity would (AddComponent, which calls its Awake), adds a
// record to each and finds it again. The stores' .mdl files go in the folder that it is started in.
using System;
using UnityEngine;

var scene = new GameObject();
scene.AddComponent<UsersDatabase>();
scene.AddComponent<NotesDatabase>();
scene.AddComponent<OrdersDatabase>();
scene.AddComponent<ProductsDatabase>();
scene.AddComponent<VisitsDatabase>();
scene.AddComponent<FeedbacksDatabase>();

// The user is stored and then read back by email, so the lines below print the stored record. Its
// ID then links the order and the feedback to it.
var user = new UserData().Init(UsersDatabase.GenerateID, "anna@example.com", "Anna", "secret", new ushort[] { 3, 7 }, 1);
UsersDatabase.AddUser(user);
user = UsersDatabase.FindUserByEmail("anna@example.com");
Console.WriteLine($"User {user.ID}: {user.U_Name}, {user.Email}, cards {string.Join(",", user.CardsID)}");

// Notes take no generated ID. The new note's ID is Count + 1, and the next line finds it by Count,
// which works only if AddCheat raises Count by one. For example, with 4 notes the note gets ID 5
// and is then found by 5.
NotesDatabase.AddCheat(new NoteData().Init((ushort)(NotesDatabase.Count + 1), "Shopping", "Bread, milk", null, false, 1));
NoteData note = NotesDatabase.FindNote((ushort)NotesDatabase.Count);
Console.WriteLine($"Note {note.ID} of {NotesDatabase.Count}: {note.Name}: {note.Description}");

var order = new OrderData().Init(OrdersDatabase.GenerateID, user.ID, new[] { "T1", "T4" }, 30, "Tea, cake");
OrdersDatabase.AddOrder(order);
order = OrdersDatabase.FindOrder(order.ID);
Console.WriteLine($"Order {order.ID}: tables {string.Join(",", order.TablesID)}, {order.ProductsSTR}, {order.SinceTimeOnMin} min");

// Products follow the same Count + 1 scheme as notes, so the next line finds the product by Count
// once it has been added.
ProductsDatabase.AddProduct(new ProductData().Init((ushort)(ProductsDatabase.Count + 1), "Tea", 2, 1, null));
ProductData product = ProductsDatabase.FindProduct((ushort)ProductsDatabase.Count);
Console.WriteLine($"Product {product.ID}: {product.Name}, category {product.Category}, group {product.Group}");

var visit = new VisitData().Init(VisitsDatabase.GenerateID, "Boris", "+100200300", "Window seat", DateTime.Now, 90);
VisitsDatabase.AddVisit(visit);
visit = VisitsDatabase.FindVisit(visit.ID);
// new DateTime reads Timestamp as a count of ticks.
Console.WriteLine($"Visit {visit.ID}: {visit.GuestName}, {visit.GuestPhoneNumber}, {visit.OtherInformation}, {new DateTime(visit.Timestamp)}, {visit.WillStayTimeOnMin} min");

// The feedback holds user.ID, and the line that prints it reads the name through its User.
var feedback = new FeedbackData().Init(FeedbacksDatabase.GenerateID, user.ID, 5, "Lovely tea");
FeedbacksDatabase.AddFeedback(feedback);
feedback = FeedbacksDatabase.FindFeedback(feedback.ID);
Console.WriteLine($"Feedback {feedback.ID}: {feedback.User.U_Name}, {feedback.Star} stars, {feedback.Message}");
