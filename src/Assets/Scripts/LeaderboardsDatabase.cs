/*
 * Holds four in-memory leaderboards and saves them to one file. Awake loads them in the fixed
 * order daily, weekly, seasonal, all-time when the file exists, and OnDestroy rewrites the file in
 * that same order. Each board is stored as a 4-byte entry count followed by 12-byte entries of
 * user ID and rating. The file is closed between these two events, so all changes in between live
 * only in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class LeaderboardsDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }

	public static Leaderboard DailyLeaderboard { get; private set; }
	public static Leaderboard WeeklyLeaderboard { get; private set; }
	public static Leaderboard SeasonlyLeaderboard { get; private set; }
	public static Leaderboard AllTimeLeaderboard { get; private set; }

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("LeaderboardsDatabase.mdl"))
		{
			DatabaseFile = new FileStream("LeaderboardsDatabase.mdl", FileMode.Open);

			// Each read returns the offset just past its board, which is where the next board
			// begins. A daily board of 2 entries takes 4+2*12 = 28 bytes, so the weekly one starts
			// at 28.
			long offset = ReadLeaderboard(0, out Leaderboard res);
			DailyLeaderboard = res;
			offset = ReadLeaderboard(offset, out res);
			WeeklyLeaderboard = res;
			offset = ReadLeaderboard(offset, out res);
			SeasonlyLeaderboard = res;
			ReadLeaderboard(offset, out res);
			AllTimeLeaderboard = res;

			// Read and Write need the open stream, so they work only inside Awake and OnDestroy.
			DatabaseFile.Close();
		}
		else
		{
			DailyLeaderboard = new Leaderboard();
			WeeklyLeaderboard = new Leaderboard();
			SeasonlyLeaderboard = new Leaderboard();
			AllTimeLeaderboard = new Leaderboard();
		}
	}
	void OnDestroy()
	{
		// FileMode.Create truncates any old file so it holds only the current state.
		DatabaseFile = new FileStream("LeaderboardsDatabase.mdl", FileMode.Create);
		// The offsets chain the same way as in Awake, and the order must match it.
		WriteLeaderboard(WriteLeaderboard(WriteLeaderboard(WriteLeaderboard(0, DailyLeaderboard), WeeklyLeaderboard), SeasonlyLeaderboard), AllTimeLeaderboard);
		DatabaseFile.Close();
	}
	#endregion

	public static void AddRatting(long userid, int value)
	{
		// Zero or negative amounts are dropped, so this method never lowers a rating.
		if (value <= 0) return;

		DailyLeaderboard.AddRatting(userid, value);
		WeeklyLeaderboard.AddRatting(userid, value);
		SeasonlyLeaderboard.AddRatting(userid, value);
		AllTimeLeaderboard.AddRatting(userid, value);
	}

	#region Serialization
	public static long WriteLeaderboard(long offset, Leaderboard leaderboard)
	{
		// The count comes first so ReadLeaderboard knows how many entries follow.
		Write(BitConverter.GetBytes(leaderboard.Count), offset);
		offset += sizeof(int);

		// The board enumerates from the highest rating down, so entries are saved in descending
		// rating order.
		foreach (Leaderboard.Node node in leaderboard)
		{
			Write(BitConverter.GetBytes(node.UserID), offset);
			offset += sizeof(long);
			Write(BitConverter.GetBytes(node.ratting), offset);
			offset += sizeof(int);
		}

		return offset;
	}
	public static long ReadLeaderboard(long offset, out Leaderboard leaderboard)
	{
		leaderboard = new Leaderboard();

		int count = BitConverter.ToInt32(Read(offset, sizeof(int)), 0);
		offset += sizeof(int);

		long userid;
		int ratting;

		for (int i = 0; i < count; i++)
		{
			userid = BitConverter.ToInt64(Read(offset, sizeof(long)), 0);
			offset += sizeof(long);
			ratting = BitConverter.ToInt32(Read(offset, sizeof(int)), 0);
			offset += sizeof(int);

			// Replaying each saved rating on an empty board rebuilds both its ID order and its
			// rating order.
			leaderboard.AddRatting(userid, ratting);
		}

		return offset;
	}
	#endregion

	public static void Write(byte[] buffer, long offset)
	{
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Write(buffer, 0, buffer.Length);
	}
	public static byte[] Read(long offset, int count)
	{
		byte[] buffer = new byte[count];
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Read(buffer, 0, count);
		return buffer;
	}
}
