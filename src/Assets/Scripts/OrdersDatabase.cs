/*
 * Stores OrderData records in one file opened by Awake. The file has a 16-byte header holding the
 * count and the next ID, followed by 792-byte records. AddOrder appends and RemoveOrder shifts
 * later records down and truncates. Lookups binary-search each record's leading 8-byte ID, so
 * records must stay in ascending ID order. All members share the static stream and seek before
 * each access, so Awake must have run first.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class OrdersDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }

	public static void AddOrder(OrderData order)
	{
		long count = Count;

		// Record i starts at 16 + i*792, so with count 2 the order goes to 1600; the count is
		// raised after the write.
		Write(order.Serialize(), sizeof(long) * 2 + count * OrderData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void RemoveOrder(long id)
	{
		long count = Count;

		long position = GetOrderIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. Later records move down one slot, then the
			// file is cut here so the duplicate tail disappears.
			long offset = sizeof(long) * 2 + (count - 1) * OrderData.DataSize;

			while (position < offset)
			{
				Write(Read(position + OrderData.DataSize, OrderData.DataSize), position);

				position += OrderData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static OrderData FindOrder(long id)
	{
		long index = GetOrderIndex(id);

		if (index != -1) return OrderData.Deserialize(Read(index, OrderData.DataSize));

		return null;
	}
	public static OrderData GetOrder(int i)
	{
		// i is a zero-based position, not an ID.
		return OrderData.Deserialize(Read(sizeof(long) * 2 + i * OrderData.DataSize, OrderData.DataSize));
	}

	/// <summary>
	/// Returns the byte offset of the record whose ID equals id, or -1; each probe reads only the
	/// 8-byte ID.
	/// </summary>
	public static long GetOrderIndex(long id)
	{
		long count = Count;

		long left = 0;
		long right = count - 1;

		while (left <= right)
		{
			long mid = (left + right) / 2;

			long midID = BitConverter.ToInt64(Read(sizeof(long) * 2 + mid * OrderData.DataSize, sizeof(long)), 0);

			if (id == midID) return sizeof(long) * 2 + mid * OrderData.DataSize;

			if (id < midID) right = mid - 1;
			else left = mid + 1;
		}

		return -1;
	}

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("OrderDatabase.mdl"))
		{
			DatabaseFile = new FileStream("OrderDatabase.mdl", FileMode.Open);
		}
		else
		{
			DatabaseFile = new FileStream("OrderDatabase.mdl", FileMode.Create);
			// A new file gets count 0 and next ID 1 in its header.
			Write(BitConverter.GetBytes((long)0), 0);
			Write(BitConverter.GetBytes((long)1), 1 * sizeof(long));
		}
	}
	void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	static void Write(byte[] buffer, long offset)
	{
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Write(buffer, 0, buffer.Length);
	}
	static byte[] Read(long offset, int count)
	{
		byte[] buffer = new byte[count];
		DatabaseFile.Seek(offset, SeekOrigin.Begin);
		DatabaseFile.Read(buffer, 0, count);
		return buffer;
	}

	public static long Count { get { return BitConverter.ToInt64(Read(0, sizeof(long)), 0); } }
	/// <summary>
	/// Each read also stores the incremented counter, so successive gets return 1, 2, 3 in a new
	/// file.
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
}
