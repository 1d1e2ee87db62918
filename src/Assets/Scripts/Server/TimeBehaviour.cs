/*
 * Checks once a second whether the day, week or month has changed, and on each change applies
 * resets and gives out leaderboard rewards. The last handled period numbers are kept in
 * PlayerPrefs, so a change that passed while the server was down is handled on the first tick. The
 * daily pass rewrites every stored user through UsersDatabase.Foreach, and removals wait until
 * that pass ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TimeBehaviour : MonoBehaviour
{
    private int Day;
    private int Week;
    private int Season;

    void Awake()
    {
        // Periods are TimeToUnix divided by 86400 and 604800, the seconds in a day and in a week;
        // the defaults equal the current period, so a first run triggers nothing.
        Day = PlayerPrefs.GetInt("Time_Day", DateTime.Now.TimeToUnix() / 86400);
        Week = PlayerPrefs.GetInt("Time_Week", DateTime.Now.TimeToUnix() / 604800);
        Season = PlayerPrefs.GetInt("Time_Season", DateTime.Now.Month);
        StartCoroutine(TimeCoroutine());
    }

    private IEnumerator TimeCoroutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);
            int day = DateTime.Now.TimeToUnix() / 86400;
            int week = DateTime.Now.TimeToUnix() / 604800;
            int season = DateTime.Now.Month;
            List<long> usersToRemove = new List<long>();
            if (Day != day)
            {
                UsersDatabase.Foreach((UserData user) =>
                {
                    sbyte oldDailyBonus = user.DailyBonus;
                    // A negative bonus becomes (-bonus + 1) % 6 and any other value becomes 1.
                    // Example: -3 becomes 4 and -5 becomes 0, while a user already at 1 is
                    // unchanged and skips the quest reset.
                    user.DailyBonus = (sbyte)(user.DailyBonus < 0 ? (-user.DailyBonus + 1) % 6 : 1);
                    if (oldDailyBonus != user.DailyBonus)
                    {
                        user.ResetQuests();
                        Server.SendUpdateUser(user);
                    }
                    else if (user.Provider == ProviderType.Random)
                    {
                        // 40320 minutes is 28 days without action. IDs are only collected here
                        // because Foreach writes each user back by position, and RemoveUser shifts
                        // the records.
                        if ((DateTime.Now - user.LastActionTime).TotalMinutes > 40320)
                        {
                            usersToRemove.Add(user.ID);
                        }
                    }
                });
                int i = 0;
                foreach (Leaderboard.Node node in LeaderboardsDatabase.DailyLeaderboard)
                {
                    // Only the first 50 nodes get rewards: rank 1 gets tier 1, ranks 2 to 10 get
                    // tier 2, and ranks 11 to 50 get tier 3.
                    if (++i > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    user.Rewards.Add(i > 10 ? RewardType.Leaderboard_Daily_3 : i > 1 ? RewardType.Leaderboard_Daily_2 : RewardType.Leaderboard_Daily_1);
                    Server.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }
                // Clearing the board and saving the new day together mark this change as handled
                // across restarts.
                LeaderboardsDatabase.DailyLeaderboard.Clear();
                Day = day;
                PlayerPrefs.SetInt("Time_Day", Day);
            }
            if (Week != week)
            {
                int i = 0;
                foreach (Leaderboard.Node node in LeaderboardsDatabase.WeeklyLeaderboard)
                {
                    if (++i > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    user.Rewards.Add(i > 10 ? RewardType.Leaderboard_Weekly_3 : i > 1 ? RewardType.Leaderboard_Weekly_2 : RewardType.Leaderboard_Weekly_1);
                    Server.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }
                LeaderboardsDatabase.WeeklyLeaderboard.Clear();
                Week = week;
                PlayerPrefs.SetInt("Time_Week", Week);
            }
            // Season follows the calendar month, so this block runs when the month changes.
            if (Season != season)
            {
                int i = 0;
                foreach (Leaderboard.Node node in LeaderboardsDatabase.SeasonlyLeaderboard)
                {
                    if (++i > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    user.Rewards.Add(i > 10 ? RewardType.Leaderboard_Seasonly_3 : i > 1 ? RewardType.Leaderboard_Seasonly_2 : RewardType.Leaderboard_Seasonly_1);
                    Server.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }
                LeaderboardsDatabase.SeasonlyLeaderboard.Clear();
                Season = season;
                PlayerPrefs.SetInt("Time_Season", Season);
            }
            for (int i = usersToRemove.Count - 1; i >= 0; i--)
            {
                UsersDatabase.RemoveUser(usersToRemove[i]);
            }
        }
    }
}
