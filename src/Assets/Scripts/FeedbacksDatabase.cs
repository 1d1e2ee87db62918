/*
 * Keeps feedback records in one file opened by Awake. The file starts with a 16-byte header
 * holding the record count and the next ID to hand out, followed by 280-byte FeedbackData records
 * back to back. AddFeedback appends and raises the count, and RemoveFeedback shifts later records
 * down one slot and truncates. ID lookups binary-search the records, so they must stay in
 * ascending ID order. Every member shares the static stream and seeks before each access, so Awake
 * must have run first.
 */
using System;
using System.IO;
using UnityEngine;

public class FeedbacksDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }

	/// <summary>
	/// Read from bytes 0–7 of the file on every access rather than cached.
	/// </summary>
	public static long Count { get { return BitConverter.ToInt64(Read(0, sizeof(long)), 0); } }

	/// <summary>
	/// Reading this property also increments the stored counter, so each get yields a new ID; a new
	/// file starts at 1.
	/// </summary>
	public static long GenerateID
	{
		get
		{
			long res = BitConverter.ToInt64(Read(sizeof(long), sizeof(long)), 0);
			Write(BitConverter.GetBytes(res + 1), sizeof(long));
			return res;
		}
	}

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("FeedbacksDatabase.mdl"))
		{
			DatabaseFile = new FileStream("FeedbacksDatabase.mdl", FileMode.Open);
		}
		else
		{
			DatabaseFile = new FileStream("FeedbacksDatabase.mdl", FileMode.Create);
			// A new file gets its header: count 0 at bytes 0–7 and next ID 1 at bytes 8–15.
			Write(BitConverter.GetBytes((long)0), 0);
			Write(BitConverter.GetBytes((long)1), 1 * sizeof(long));
		}
		
	}
	void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	public static void AddFeedback(FeedbackData feedback)
	{
		long count = Count;

		// Record i starts at 16 + i*280, so with count 3 the new record lands at 856. The count is
		// raised only after the record is written.
		Write(feedback.Serialize(), sizeof(long) * 2 + count * FeedbackData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void UpdateFeedback(FeedbackData feedback)
	{
		long index = GetFeedbackIndex(feedback.ID);

		// The index is a byte offset; an unknown ID leaves the file unchanged.
		if (index != -1) Write(feedback.Serialize(), index);
	}
	public static void RemoveFeedback(long id)
	{
		long count = Count;

		long position = GetFeedbackIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. For count 3 with the first record removed,
			// record 1 is copied over 0 and record 2 over 1. The file is then cut at 16+2*280,
			// which drops the leftover copy.
			long offset = sizeof(long) * 2 + (count - 1) * FeedbackData.DataSize;

			while (position < offset)
			{
				Write(Read(position + FeedbackData.DataSize, FeedbackData.DataSize), position);

				position += FeedbackData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static FeedbackData FindFeedback(long id)
	{
		long index = GetFeedbackIndex(id);

		if (index != -1) return FeedbackData.Deserialize(Read(index, FeedbackData.DataSize));

		return null;
	}
	/// <summary>
	/// i is a zero-based position, not an ID.
	/// </summary>
	public static FeedbackData GetFeedback(int i)
	{
		return FeedbackData.Deserialize(Read(sizeof(long) * 2 + i * FeedbackData.DataSize, FeedbackData.DataSize));
	}

	/// <summary>
	/// Returns the byte offset of the record whose leading 8-byte ID equals id, or -1; each probe
	/// reads only that ID.
	/// </summary>
	public static long GetFeedbackIndex(long id)
	{
		long count = Count;

		long left = 0;
		long right = count - 1;

		while (left <= right)
		{
			long mid = (left + right) / 2;

			long midID = BitConverter.ToInt64(Read(sizeof(long) * 2 + mid * FeedbackData.DataSize, sizeof(long)), 0);

			if (id == midID) return sizeof(long) * 2 + mid * FeedbackData.DataSize;

			if (id < midID) right = mid - 1;
			else left = mid + 1;
		}

		return -1;
	}

	public static void Write(byte[] buffer, long offset)
	{
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Write(buffer, 0, buffer.Length);
	}
	/// <summary>
	/// Seeks, then reads into a fresh zeroed array; every other member here reads through this.
	/// </summary>
	public static byte[] Read(long offset, int count)
	{
		byte[] buffer = new byte[count];
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Read(buffer, 0, count);
		return buffer;
	}
}
