/*
 * Stores ProductData records in one file: a 4-byte count followed by 1294-byte records. AddProduct
 * appends, UpdateProduct overwrites in place, and RemoveProduct shifts later records down and
 * truncates. ID lookups binary-search the leading 2-byte ID of each record, so records must be
 * kept in ascending ID order. The static stream is shared and reseeked on every access, so Awake
 * must have run first.
 */
using System;
using System.IO;
using UnityEngine;

public class ProductsDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }
	/// <summary>
	/// Read fresh from bytes 0–3; on a new, empty file the read leaves the buffer zeroed, so this
	/// gives 0.
	/// </summary>
	public static int Count { get { return BitConverter.ToInt32(Read(0, sizeof(int)), 0); } }

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("ProductsDatabase.mdl"))
		{
			DatabaseFile = new FileStream("ProductsDatabase.mdl", FileMode.Open);
		}
		else
		{
			// No header is written here; the first AddProduct writes the count at offset 0.
			DatabaseFile = new FileStream("ProductsDatabase.mdl", FileMode.Create);
		}
	}
	void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	public static void AddProduct(ProductData product)
	{
		int count = Count;

		// Record i starts at 4 + i*1294, so the third product (count 2) goes to 2592; the count is
		// raised after the write.
		Write(product.Serialize(), sizeof(int) + count * ProductData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void UpdateProduct(ProductData product)
	{
		int index = GetProductIndex(product.ID);

		// Overwrites the record in place; an unknown ID changes nothing.
		if (index != -1) Write(product.Serialize(), index);
	}
	public static void RemoveProduct(ushort id)
	{
		int count = Count;

		int position = GetProductIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. Later records move down one slot and the file
			// is cut here to drop the duplicate tail.
			int offset = sizeof(int) + (count - 1) * ProductData.DataSize;

			while (position < offset)
			{
				Write(Read(position + ProductData.DataSize, ProductData.DataSize), position);

				position += ProductData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static ProductData FindProduct(ushort id)
	{
		int index = GetProductIndex(id);

		if (index != -1) return ProductData.Deserialize(Read(index, ProductData.DataSize));

		return null;
	}

	/// <summary>
	/// Returns the byte offset of the product with this ID, or -1. The first record is tested
	/// directly, then a binary search narrows left and right until the ID matches or the window
	/// empties.
	/// </summary>
	public static int GetProductIndex(int id)
	{
		int count = Count;

		if (count == 0) return -1;
		if (id == BitConverter.ToUInt16(Read(sizeof(int), sizeof(ushort)), 0) && count >= 1) return sizeof(int);

		int left = 0;
		int right = count - 1;
		int mid = (left + right) / 2;
		while (id != BitConverter.ToUInt16(Read(sizeof(int) + mid * ProductData.DataSize, sizeof(ushort)), 0))
		{
			// Each probe reads the ID again from the file for this comparison.
			if (id < BitConverter.ToUInt16(Read(sizeof(int) + mid * ProductData.DataSize, sizeof(ushort)), 0)) right = mid - 1;
			else left = mid + 1;

			if (left > right) return -1;

			mid = (left + right) / 2;
		}

		return sizeof(int) + mid * ProductData.DataSize;
	}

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
}
