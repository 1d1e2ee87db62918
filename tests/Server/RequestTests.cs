/*
 * Tests single requests against a running server: free coins, friend and user info, and the
 * friendship flow with its notices. It also covers online notices to friends, UpdateUser, stored
 * feedback and search by nickname. Each test starts its own server and signs guests in over UDP. A
 * refused request gets no reply, which ReceiveOrNull reports as null after its timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Client;

public class RequestTests
{
    /// <summary>
    /// Reads the friend list through GetUserInfo; a pending offer appears as the negated id of the
    /// one who offered it.
    /// </summary>
    static List<long> Friends(Client client, long id) => client.UserInfo(id, out _, out _).Friends;

    /// <summary>
    /// Checks that the next datagram has the type given and starts with the id given, which is the
    /// other party of the notice.
    /// </summary>
    static void AssertNotice(Client client, SendMessageType type, long id) => Assert.Equal(id, Reader(client.Receive(), type).ReadInt64());

    [Fact]
    public void FreeCoinsComeOnceAnHour()
    {
        using var server = new StartedServer();
        var (client, guest) = server.Guest();
        byte[] request = Message(ReceiveMessageType.GetFreeCoin, guest.ID);
        // The first request adds 10 coins. The second, within the hour, adds nothing but still
        // answers with the same total.
        Assert.Equal(guest.Coin + 10, UserData.Deserialize(Reader(client.Request(request), SendMessageType.GetFreeCoinResponse).ReadBytes(UserData.DataSize)).Coin);
        Assert.Equal(guest.Coin + 10, UserData.Deserialize(Reader(client.Request(request), SendMessageType.GetFreeCoinResponse).ReadBytes(UserData.DataSize)).Coin);

        var (other, _) = server.Guest();
        // A client signed in as another guest asking for this guest's coins gets no answer.
        other.Send(request);
        Assert.Null(other.ReceiveOrNull());
    }

    [Fact]
    public void FriendInfoAndUserInfoShowTheOnlineFlagAndTheServerThatWasChanged()
    {
        using var server = new StartedServer();
        var (client, guest) = server.Guest();
        var (asker, _) = server.Guest();
        // ChangeServer has no reply; the name it sets then shows in FriendInfo and UserInfo while
        // the client is online.
        client.Send(Message(ReceiveMessageType.ChangeServer, "europe-1"));

        var friend = Reader(asker.Request(Message(ReceiveMessageType.GetFriendInfo, guest.ID)), SendMessageType.GetFriendInfo);
        // FriendInfo fields in order: id, nickname, level, online flag, server name, country byte.
        Assert.Equal((guest.ID, guest.Nickname, guest.Level, true, "europe-1", (byte)guest.CountryCode),
            (friend.ReadInt64(), ReadString(friend), friend.ReadInt32(), friend.ReadBoolean(), ReadString(friend), friend.ReadByte()));

        UserData info = asker.UserInfo(guest.ID, out bool online, out string serverName);
        // UserInfo about another user comes with an empty Login and Password.
        Assert.Equal((true, "europe-1", guest.Nickname, "", ""), (online, serverName, info.Nickname, info.Login, info.Password));

        // After the disconnection the online flag is false and the server name is empty.
        client.Disconnect();
        asker.UserInfo(guest.ID, out online, out serverName);
        Assert.Equal((false, ""), (online, serverName));
    }

    [Fact]
    public void FriendshipIsOfferedAcceptedAndRemovedWithNoticesToBoth()
    {
        using var server = new StartedServer();
        var (a, userA) = server.Guest();
        var (b, userB) = server.Guest();

        // The offer tells b and stores -a in b's list until it is answered.
        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        AssertNotice(b, SendMessageType.FriendshipOffer, userA.ID);
        Assert.Equal(new[] { -userA.ID }, Friends(a, userB.ID));

        // Accepting notifies both sides, each with the other's id, and turns the pending -a into a
        // plain id.
        b.Send(Message(ReceiveMessageType.FriendshipAccept, userB.ID, userA.ID));
        AssertNotice(b, SendMessageType.FriendshipAccept, userA.ID);
        AssertNotice(a, SendMessageType.FriendshipAccept, userB.ID);
        Assert.Equal(new[] { userB.ID }, Friends(a, userA.ID));
        Assert.Equal(new[] { userA.ID }, Friends(a, userB.ID));

        // Removing also notifies both sides and empties both lists.
        a.Send(Message(ReceiveMessageType.RemoveFriend, userA.ID, userB.ID));
        AssertNotice(a, SendMessageType.RemoveFriend, userB.ID);
        AssertNotice(b, SendMessageType.RemoveFriend, userA.ID);
        Assert.Empty(Friends(a, userA.ID));
        Assert.Empty(Friends(a, userB.ID));
    }

    [Fact]
    public void AnOfferIsRejectedOrRefusedToOneselfAFriendTwiceAndPastTheMaximum()
    {
        using var server = new StartedServer();
        var (a, userA) = server.Guest();
        var (b, userB) = server.Guest();

        // b sends an offer whose sender id is not its own account; it is dropped and nothing
        // reaches b.
        b.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        Assert.Null(b.ReceiveOrNull());

        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        AssertNotice(b, SendMessageType.FriendshipOffer, userA.ID);
        // Rejecting clears the pending -a from b's list.
        b.Send(Message(ReceiveMessageType.FriendshipReject, userB.ID, userA.ID));
        Assert.Empty(Friends(a, userB.ID));

        // An offer to oneself leaves the list empty.
        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userA.ID));
        Assert.Empty(Friends(a, userA.ID));

        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        AssertNotice(b, SendMessageType.FriendshipOffer, userA.ID);
        // A second offer while one is pending sends no new notice.
        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        Assert.Null(b.ReceiveOrNull());
        b.Send(Message(ReceiveMessageType.FriendshipAccept, userB.ID, userA.ID));
        AssertNotice(a, SendMessageType.FriendshipAccept, userB.ID);
        // An offer to someone already a friend sends no notice and leaves a's list as it was.
        b.Send(Message(ReceiveMessageType.FriendshipOffer, userB.ID, userA.ID));
        Assert.Null(a.ReceiveOrNull());
        Assert.Equal(new[] { userB.ID }, Friends(a, userA.ID));

        var (c, userC) = server.Guest();
        UserData full = c.UserInfo(userC.ID, out _, out _);
        // c's list is filled to MaxFriendsCount with ids from 1000, so b's offer is dropped: c
        // gets no notice and -b is not added.
        full.Friends = Enumerable.Range(1000, UserData.MaxFriendsCount).Select(id => (long)id).ToList();
        c.Send(Message(ReceiveMessageType.UpdateUser, full.Serialize()));
        b.Send(Message(ReceiveMessageType.FriendshipOffer, userB.ID, userC.ID));
        Assert.Null(c.ReceiveOrNull());
        Assert.DoesNotContain(-userB.ID, Friends(c, userC.ID));
    }

    [Fact]
    public void FriendsAreToldWhenAnAccountSignsInAndWhenItsClientDisconnects()
    {
        using var server = new StartedServer();
        var (a, userA) = server.Guest();
        var (b, userB) = server.Guest();
        a.Send(Message(ReceiveMessageType.FriendshipOffer, userA.ID, userB.ID));
        b.Send(Message(ReceiveMessageType.FriendshipAccept, userB.ID, userA.ID));
        AssertNotice(b, SendMessageType.FriendshipOffer, userA.ID);
        AssertNotice(b, SendMessageType.FriendshipAccept, userA.ID);
        AssertNotice(a, SendMessageType.FriendshipAccept, userB.ID);

        b.Disconnect();
        // Disconnecting b sends friend a an UpdateUserInfo with id, nickname, level and the online
        // flag false.
        var notice = Reader(a.Receive(), SendMessageType.UpdateUserInfo);
        Assert.Equal((userB.ID, userB.Nickname, userB.Level, false), (notice.ReadInt64(), ReadString(notice), notice.ReadInt32(), notice.ReadBoolean()));

        using var again = server.Connect();
        // An Auto sign-in on a new client sends a the same notice, now with the online flag true.
        again.Send(Message(ReceiveMessageType.Login, ProviderType.Auto, userB.ID, userB.Password));
        notice = Reader(a.Receive(), SendMessageType.UpdateUserInfo);
        Assert.Equal((userB.ID, userB.Nickname, userB.Level, true), (notice.ReadInt64(), ReadString(notice), notice.ReadInt32(), notice.ReadBoolean()));
    }

    [Fact]
    public void UpdateUserStoresTheAccountAndAddsTheRiseOfKillsToEveryLeaderboard()
    {
        using var server = new StartedServer();
        var (client, guest) = server.Guest();
        guest.Coin = 999;
        guest.Stats.KillCount = 5;
        // UpdateUser stores the whole account, coins included.
        client.Send(Message(ReceiveMessageType.UpdateUser, guest.Serialize()));
        Assert.Equal(999, client.UserInfo(guest.ID, out _, out _).Coin);

        var (other, _) = server.Guest();
        guest.Coin = 1;
        // The same account sent from another guest's client is ignored, so the coins stay 999.
        other.Send(Message(ReceiveMessageType.UpdateUser, guest.Serialize()));
        Assert.Equal(999, other.UserInfo(guest.ID, out _, out _).Coin);

        // Kills rising from 0 to 5 give rating 5 and rank 1 on every board type.
        foreach (LeaderboardType type in Enum.GetValues<LeaderboardType>())
        {
            var board = Reader(client.Request(Message(ReceiveMessageType.GetLeaderboard, type)), SendMessageType.GetLeaderboard);
            Assert.Equal(((byte)type, 1, 5), (board.ReadByte(), board.ReadInt32(), board.ReadInt32()));
        }
    }

    [Fact]
    public void SendFeedbackStoresTheStarAndTheMessage()
    {
        UserData guest;
        string folder;
        using (var server = new StartedServer())
        {
            Client client;
            (client, guest) = server.Guest();
            // Feedback has no reply; the GetUserInfo after it waits for an answer, so the feedback
            // is stored before the server stops and the file is read.
            client.Send(Message(ReceiveMessageType.SendFeedback, 4, "Great game"));
            client.Request(Message(ReceiveMessageType.GetUserInfo, guest.ID));
            folder = server.Folder;
        }
        byte[] file = File.ReadAllBytes(Path.Combine(folder, "FeedbacksDatabase.mdl"));
        // The test expects a long of 1 at the start of the file after one feedback, and that
        // record at offset 16.
        Assert.Equal(1L, BitConverter.ToInt64(file, 0));
        FeedbackData feedback = FeedbackData.Deserialize(file, 16);
        Assert.Equal((guest.ID, 4, "Great game"), (feedback.UserID, feedback.Star, feedback.Message));
    }

    [Fact]
    public void FindUserByNameGivesUpToTenOthersWhoseNicknameStartsWithTheText()
    {
        using var server = new StartedServer();
        var (asker, self) = server.Guest();
        // Eleven more guests make twelve, all with Guest_ nicknames.
        for (int i = 0; i < 11; i++)
            server.Guest();

        // The search ignores letter case, so "gUEST_" matches "Guest_". At most ten accounts come
        // back, the asker excluded, each with an empty password.
        var result = Reader(asker.Request(Message(ReceiveMessageType.FindUserByName, "gUEST_")), SendMessageType.FindUserResult);
        int count = result.ReadInt32();
        var found = Enumerable.Range(0, count).Select(_ => UserData.Deserialize(result.ReadBytes(UserData.DataSize))).ToList();
        Assert.Equal(10, found.Count);
        Assert.DoesNotContain(found, user => user.ID == self.ID || user.Password != "" || !user.Nickname.StartsWith("Guest_"));

        // No match gives a count of 0 and no accounts.
        result = Reader(asker.Request(Message(ReceiveMessageType.FindUserByName, "Guest_x")), SendMessageType.FindUserResult);
        Assert.Equal(0, result.ReadInt32());
    }
}
