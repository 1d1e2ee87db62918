/*
 * Tests the leaderboards on the Leaderboard type itself and through a running server. Kills sent
 * with UpdateUser raise the rating, and GetLeaderboard reports the asker's rank and rating, then
 * the rows. The boards survive a restart in the same folder. A day change is forced by writing
 * yesterday's day number into PlayerPrefs.json before restarting; the tests expect it to reward
 * the daily top, clear the daily board, remove idle random accounts and store today's day.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Client;

public class LeaderboardTests
{
    /// <summary>
    /// Changes the local copy and sends the whole account. The server adds the rise in KillCount
    /// over its stored value, so calling this with 3 and then 13 gives a rating of 13, not 16.
    /// </summary>
    static void SetKills(Client client, UserData account, int kills)
    {
        account.Stats.KillCount = kills;
        client.Send(Message(ReceiveMessageType.UpdateUser, account.Serialize()));
    }

    // GetLeaderboard's answer: the asker's rank and rating, then its rows as "id-rating-nickname-country".
    static string Board(Client client, LeaderboardType type)
    {
        var reader = Reader(client.Request(Message(ReceiveMessageType.GetLeaderboard, type)), SendMessageType.GetLeaderboard);
        Assert.Equal((byte)type, reader.ReadByte());
        // Rank and rating are both 0 when the asker has no row, as the restart test expects.
        string board = $"{reader.ReadInt32()}:{reader.ReadInt32()}";
        // With no rows the result is just "rank:rating", as in the "0:0" checks.
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
            board += $" {reader.ReadInt64()}-{reader.ReadInt32()}-{ReadString(reader)}-{(CountryCode)reader.ReadByte()}";
        return board;
    }

    [Fact]
    public void ANodeWhoseRatingRisesMovesUp()
    {
        // AddRatting adds to a node's rating rather than replacing it. Node 2 reaches 3+10=13 and
        // moves ahead of node 3 (7) and node 1 (5). Enumeration yields nodes highest first, each
        // printed as id-rating.
        var leaderboard = new Leaderboard();
        leaderboard.AddRatting(1, 5);
        leaderboard.AddRatting(2, 3);
        leaderboard.AddRatting(2, 10);
        leaderboard.AddRatting(3, 7);
        Assert.Equal("2-13 3-7 1-5", string.Join(" ", leaderboard.Cast<Leaderboard.Node>()));
    }

    [Fact]
    public void GetLeaderboardGivesTheAskersRankThenTheRowsHighestFirstAndKeepsThemAcrossARestart()
    {
        string folder, expected;
        using (var server = new StartedServer())
        {
            // All three guests get DE from the lookup table's default line for 127.0.0.1.
            var (a, userA) = server.Guest();
            var (b, userB) = server.Guest();
            var (c, userC) = server.Guest();
            SetKills(a, userA, 5);
            SetKills(b, userB, 3);
            SetKills(b, userB, 13);
            SetKills(c, userC, 7);
            expected = $"{userB.ID}-13-{userB.Nickname}-DE {userC.ID}-7-{userC.Nickname}-DE {userA.ID}-5-{userA.Nickname}-DE";
            // Guest a holds 5, below b's 13 and c's 7, so its rank is 3.
            Assert.Equal($"3:5 {expected}", Board(a, LeaderboardType.Weakly));
            folder = server.Folder;
        }

        // The new guest has no row, so every board type reads 0:0 for it, while the rows loaded
        // from the folder are unchanged.
        using var restarted = new StartedServer(folder);
        var (asker, _) = restarted.Guest();
        foreach (LeaderboardType type in Enum.GetValues<LeaderboardType>())
            Assert.Equal($"0:0 {expected}", Board(asker, type));
    }

    [Fact]
    public void TheDaysTurnRewardsTheDailyTopTellsThoseOnlineAndClearsTheBoard()
    {
        string folder;
        UserData userA, userB;
        using (var server = new StartedServer())
        {
            Client a, b;
            (a, userA) = server.Guest();
            (b, userB) = server.Guest();
            // The test expects the day change to send an UpdateUser with DailyBonus 3 for this
            // account, which starts at -2.
            userA.DailyBonus = -2;
            SetKills(a, userA, 5);
            SetKills(b, userB, 3);
            // Waiting for this answer makes sure the UpdateUser datagrams above were handled
            // before the server stops.
            a.UserInfo(userA.ID, out _, out _);
            folder = server.Folder;
        }

        // Seconds since the Unix epoch divided by 86400 give whole days; writing today - 1 into
        // PlayerPrefs makes the restarted server see a new day.
        int today = DateTime.Now.TimeToUnix() / 86400;
        File.WriteAllText(Path.Combine(folder, "PlayerPrefs.json"), $"{{\"Time_Day\":{today - 1}}}");
        using var restarted = new StartedServer(folder);
        using var client = restarted.Connect();
        // After the Login reply this account gets two UpdateUser messages: first DailyBonus 3 with
        // no rewards, then Daily_1 for first place. The offline b has Daily_2 stored for second
        // place.
        client.Send(Message(ReceiveMessageType.Login, ProviderType.Auto, userA.ID, userA.Password));
        Assert.Equal(SendMessageType.Login, (SendMessageType)client.Receive()[0]);

        UserData bonus = UserData.Deserialize(Reader(client.Receive(), SendMessageType.UpdateUser).ReadBytes(UserData.DataSize));
        Assert.Equal(((sbyte)3, 0), (bonus.DailyBonus, bonus.Rewards.Count));
        UserData rewarded = UserData.Deserialize(Reader(client.Receive(), SendMessageType.UpdateUser).ReadBytes(UserData.DataSize));
        Assert.Equal(new[] { RewardType.Leaderboard_Daily_1 }, rewarded.Rewards);
        Assert.Equal(new[] { RewardType.Leaderboard_Daily_2 }, client.UserInfo(userB.ID, out _, out _).Rewards);
        // The daily board is emptied, while the weekly board keeps both rows, with A first at 5.
        Assert.Equal("0:0", Board(client, LeaderboardType.Daily));
        Assert.Equal($"1:5 {userA.ID}-5-{userA.Nickname}-DE {userB.ID}-3-{userB.Nickname}-DE", Board(client, LeaderboardType.Weakly));
        // Today's day is written back, so the restart is not taken as another day change.
        Assert.Contains($"\"Time_Day\":{today}", File.ReadAllText(Path.Combine(folder, "PlayerPrefs.json")));
    }

    [Fact]
    public void AGuestWhoSignsInToAnotherAccountLeavesTheBoardsAndTheDaysTurnStillRuns()
    {
        string folder;
        UserData zed;
        using (var server = new StartedServer())
        {
            var (first, account) = server.Guest();
            // The first guest becomes the login account zed with the nickname Zed.
            first.Request(Message(ReceiveMessageType.Login, ProviderType.Register, account.ID, "Zed", "zed", "pw"));
            first.Disconnect();
            var (client, guest) = server.Guest();
            SetKills(client, guest, 3);
            Assert.Equal($"1:3 {guest.ID}-3-{guest.Nickname}-DE", Board(client, LeaderboardType.AllTime));
            // Signing in to zed from a guest drops that guest's row from every board, and zed has
            // no kills yet, so all boards read 0:0.
            zed = UserData.Deserialize(client.Request(Message(ReceiveMessageType.Login, ProviderType.Login, "zed", "pw")), 1);
            foreach (LeaderboardType type in Enum.GetValues<LeaderboardType>())
                Assert.Equal("0:0", Board(client, type));
            // Zed's stored kills are 0, so 2 is the rise added to the boards.
            SetKills(client, zed, 2);
            Assert.Equal($"1:2 {zed.ID}-2-Zed-DE", Board(client, LeaderboardType.Daily));
            folder = server.Folder;
        }

        int today = DateTime.Now.TimeToUnix() / 86400;
        File.WriteAllText(Path.Combine(folder, "PlayerPrefs.json"), $"{{\"Time_Day\":{today - 1}}}");
        using var restarted = new StartedServer(folder);
        var (asker, _) = restarted.Guest();
        // Zed holds the only daily row, so signing in as Zed brings Daily_1 in the UpdateUser
        // after the Login reply.
        Assert.Equal(zed.ID, UserData.Deserialize(asker.Request(Message(ReceiveMessageType.Login, ProviderType.Login, "zed", "pw")), 1).ID);
        UserData rewarded = UserData.Deserialize(Reader(asker.Receive(), SendMessageType.UpdateUser).ReadBytes(UserData.DataSize));
        Assert.Equal(new[] { RewardType.Leaderboard_Daily_1 }, rewarded.Rewards);
        Assert.Equal("0:0", Board(asker, LeaderboardType.Daily));
        Assert.Contains($"\"Time_Day\":{today}", File.ReadAllText(Path.Combine(folder, "PlayerPrefs.json")));
    }

    [Fact]
    public void TheDaysTurnRemovesRandomAccountsIdleForFourWeeksAndKeepsEightRewards()
    {
        string folder;
        UserData player, idle, active;
        using (var server = new StartedServer())
        {
            Client client;
            (client, player) = server.Guest();
            (_, idle) = server.Guest();
            (_, active) = server.Guest();
            // Eight rewards are already held; the test expects all of them kept after the day
            // change.
            player.Rewards = Enumerable.Repeat(RewardType.Leaderboard_Weekly_3, 8).ToList();
            // Sending the account also stores the rewards.
            SetKills(client, player, 1);
            client.UserInfo(player.ID, out _, out _);
            folder = server.Folder;
        }

        // As this test reads the file, records follow a 16-byte header, one UserData.DataSize
        // block per ID from 1. ID 3, for example, starts at 16 + 2 * DataSize.
        string file = Path.Combine(folder, "UsersDatabase.mdl");
        byte[] records = File.ReadAllBytes(file);
        foreach (var (account, days) in new[] { (idle, 29), (active, 1) })
        {
            int offset = 16 + (int)(account.ID - 1) * UserData.DataSize;
            UserData stored = UserData.Deserialize(records, offset);
            // Both accounts are marked Random. Idle's 29 days pass four weeks, so it is removed;
            // active's one day keeps it.
            stored.Provider = ProviderType.Random;
            stored.LastActionTime = DateTime.Now.AddDays(-days);
            stored.Serialize().CopyTo(records, offset);
        }
        File.WriteAllBytes(file, records);
        int today = DateTime.Now.TimeToUnix() / 86400;
        string prefs = Path.Combine(folder, "PlayerPrefs.json");
        File.WriteAllText(prefs, $"{{\"Time_Day\":{today - 1}}}");

        using var restarted = new StartedServer(folder);
        // The day change runs after start-up, so this waits up to five seconds for Time_Day to be
        // rewritten before checking the accounts.
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(prefs).Contains($"\"Time_Day\":{today}"), 5000));
        using var asker = restarted.Connect();
        Assert.Equal(Enumerable.Repeat(RewardType.Leaderboard_Weekly_3, 8), asker.UserInfo(player.ID, out _, out _).Rewards);
        Assert.Equal(active.ID, asker.UserInfo(active.ID, out _, out _).ID);
        // A removed account gets no GetUserInfo answer at all.
        asker.Send(Message(ReceiveMessageType.GetUserInfo, idle.ID));
        Assert.Null(asker.ReceiveOrNull());
    }
}
