/*
 * Stores UserData records in one file opened by Awake. The file has a 16-byte header of count and
 * next ID, followed by 1552-byte records. AddUser appends, UpdateUser overwrites in place, and
 * RemoveUser shifts later records down and truncates. ID lookups binary-search each record's
 * leading 8-byte ID, so records must stay in ascending ID order, while email and name lookups scan
 * every record. All members share the static stream and seek before each access.
 */
using System;
using System.IO;
using UnityEngine;

public class UsersDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }

	/// <summary>
	/// Read from bytes 0–7 on every access.
	/// </summary>
	public static long Count { get { return BitConverter.ToInt64(Read(0, sizeof(long)), 0); } }

	/// <summary>
	/// Each get returns the stored counter and writes back one more, so a new file hands out 1, 2,
	/// 3 in turn.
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
		if (File.Exists("UsersDatabase.mdl"))
		{
			DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Open);
		}
		else
		{
			DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Create);
			// A new file gets count 0 and next ID 1.
			Write(BitConverter.GetBytes((long)0), 0);
			Write(BitConverter.GetBytes((long)1), 1 * sizeof(long));
		}
	}

	void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	public static void AddUser(UserData user)
	{
		long count = Count;

		// Record i starts at 16 + i*1552, so with count 2 the user goes to 3120; the count is
		// raised after the write.
		Write(user.Serialize(), sizeof(long) * 2 + count * UserData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void UpdateUser(UserData user)
	{
		long index = GetUserIndex(user.ID);

		// The index is a byte offset; an unknown ID leaves the file unchanged.
		if (index != -1) Write(user.Serialize(), index);
	}
	public static void RemoveUser(long id)
	{
		long count = Count;

		long position = GetUserIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. Later records move down one slot, then
			// truncating here drops the duplicate tail.
			long offset = sizeof(long) * 2 + (count - 1) * UserData.DataSize;

			while (position < offset)
			{
				Write(Read(position + UserData.DataSize, UserData.DataSize), position);

				position += UserData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static UserData FindUser(long id)
	{
		long index = GetUserIndex(id);

		if (index != -1) return UserData.Deserialize(Read(index, UserData.DataSize));

		return null;
	}
	public static UserData FindUserByEmail(string email)
	{
		long count = Count;

		for (int i = 0; i < count; i++)
		{
			// Each pass decodes a full 1552-byte record.
			UserData res = UserData.Deserialize(Read(sizeof(long) * 2 + i * UserData.DataSize, UserData.DataSize));
			// Ordinal, case-sensitive match; the first hit wins.
			if (string.Equals(res.Email, email)) return res;
		}

		return null;
	}
	public static UserData FindUserByName(string u_name)
	{
		long count = Count;

		for (int i = 0; i < count; i++)
		{
			UserData res = UserData.Deserialize(Read(sizeof(long) * 2 + i * UserData.DataSize, UserData.DataSize));
			// Ordinal, case-sensitive; returns the first matching record.
			if (string.Equals(res.U_Name, u_name)) return res;
		}

		return null;
	}
	public static UserData GetUser(int i)
	{
		// i is a zero-based position, not an ID.
		return UserData.Deserialize(Read(sizeof(long) * 2 + i * UserData.DataSize, UserData.DataSize));
	}

	/// <summary>
	/// Returns the byte offset of the record whose ID equals id, or -1; each probe reads only the
	/// 8-byte ID at the record's start.
	/// </summary>
	public static long GetUserIndex(long id)
	{
		long count = Count;

		long left = 0;
		long right = count - 1;
		
		while (left <= right)
		{
			long mid = (left + right) / 2;

			long midID = BitConverter.ToInt64(Read(sizeof(long) * 2 + mid * UserData.DataSize, sizeof(long)), 0);
			
			if (id == midID) return sizeof(long) * 2 + mid * UserData.DataSize;
			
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
