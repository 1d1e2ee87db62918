/*
 * Stores VisitData records in one file opened by Awake. The file has a 16-byte header of count and
 * next ID, followed by 1048-byte records. AddVisit appends, UpdateVisit overwrites in place, and
 * RemoveVisit shifts later records down and truncates. Lookups binary-search each record's leading
 * 8-byte ID, so records must stay in ascending ID order. All members share the static stream and
 * seek before each access.
 */
using System;
using System.IO;
using UnityEngine;

public class VisitsDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }

	/// <summary>
	/// Each get returns the counter at bytes 8–15 and stores one more; a new file starts at 1.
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

	/// <summary>
	/// Read from bytes 0–7 on every access.
	/// </summary>
	public static long Count { get { return BitConverter.ToInt64(Read(0, sizeof(long)), 0); } }

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("VisitsDatabase.mdl"))
		{
			DatabaseFile = new FileStream("VisitsDatabase.mdl", FileMode.Open);
		}
		else
		{
			DatabaseFile = new FileStream("VisitsDatabase.mdl", FileMode.Create);
			// A new file gets count 0 and next ID 1.
			Write(BitConverter.GetBytes((long)0), 0);
			Write(BitConverter.GetBytes((long)1), sizeof(long));
		}
	}
	void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	public static void AddVisit(VisitData v)
	{
		long count = Count;

		// Record i starts at 16 + i*1048, so with count 3 the visit goes to 3160; the count is
		// raised after the write.
		Write(v.Serialize(), sizeof(long) * 2 + count * VisitData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void UpdateVisit(VisitData visit)
	{
		long offset = GetVisitIndex(visit.ID);

		// The offset comes from the binary search; an unknown ID changes nothing.
		if (offset != -1) Write(visit.Serialize(), offset);
	}
	public static void RemoveVisit(long id)
	{
		long count = Count;

		long position = GetVisitIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. Later records move down one slot, then
			// truncating here drops the duplicate tail.
			long offset = sizeof(long) * 2 + (count - 1) * VisitData.DataSize;

			while (position < offset)
			{
				Write(Read(position + VisitData.DataSize, VisitData.DataSize), position);

				position += VisitData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static VisitData FindVisit(long id)
	{
		long index = GetVisitIndex(id);

		if (index != -1) return VisitData.Deserialize(Read(index, VisitData.DataSize));

		return null;
	}
	public static VisitData GetVisit(int i)
	{
		// 16 is the header size; i is a zero-based position, not an ID.
		return VisitData.Deserialize(Read(16 + i * VisitData.DataSize, VisitData.DataSize));
	}
	/// <summary>
	/// Returns the byte offset of the record whose ID equals id, or -1; each probe reads only the
	/// 8-byte ID.
	/// </summary>
	public static long GetVisitIndex(long id)
	{
		long count = Count;

		long left = 0;
		long right = count - 1;

		while (left <= right)
		{
			long mid = (left + right) / 2;

			long midID = BitConverter.ToInt64(Read(sizeof(long) * 2 + mid * VisitData.DataSize, sizeof(long)), 0);

			if (id == midID) return sizeof(long) * 2 + mid * VisitData.DataSize;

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
	public static byte[] Read(long offset, int count)
	{
		byte[] buffer = new byte[count];
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Read(buffer, 0, count);
		return buffer;
	}
}
