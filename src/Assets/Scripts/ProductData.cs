/*
 * Models a product and its fixed 1294-byte record: a 2-byte ID, a length-prefixed UTF-8 name in a
 * 256-byte slot, two 4-byte ints and a 1024-byte picture. Serialize and Deserialize follow the
 * same offsets, and ProductsDatabase uses DataSize as the record stride.
 */
using System;
using System.Collections.Generic;

public class ProductData
{
	/// <summary>
	/// 2 + 4 + 256 + 4 + 4 + 1024 = 1294 bytes.
	/// </summary>
	public static int DataSize { get { return sizeof(ushort) + sizeof(int) + 256 + sizeof(int) + sizeof(int) + 1024; } }

	public ushort ID { get; set; }
	public string Name { get; set; }
	public int Category { get; set; }
	public int Group { get; set; }
	public byte[] Picture { get; set; }

	public ProductData Init(ushort id, string name, int category, int group, byte[] picture)
	{
		ID = id;
		Name = name;
		Category = category;
		Group = group;
		Picture = picture;
		return this;
	}
	public ProductData Init(ushort id)
	{
		ID = id;
		Name = "";
		Category = 0;
		Group = 0;
		Picture = null;
		return this;
	}

	public static ProductData Deserialize(byte[] buffer, int index = 0)
	{
		ProductData prod = new ProductData
		{
			ID = BitConverter.ToUInt16(buffer, index),
		};
		// The name length is at 2 and the text at 6; Category follows at 262, Group at 266 and the
		// picture at 270.
		int length = BitConverter.ToInt32(buffer, sizeof(ushort) + index);
		prod.Name = System.Text.Encoding.UTF8.GetString(buffer, sizeof(ushort) + sizeof(int) + index, length);

		prod.Category = BitConverter.ToInt32(buffer, sizeof(ushort) + sizeof(int) + 256 + index);
		prod.Group = BitConverter.ToInt32(buffer, sizeof(ushort) + sizeof(int) * 2 + 256 + index);

		// A freshly created product has a null Picture, so a new 1024-byte array is made each
		// time.
		if (prod.Picture == null || prod.Picture.Length < 1024) prod.Picture = new byte[1024];
		Buffer.BlockCopy(buffer, sizeof(ushort) + sizeof(int) * 3 + 256 + index, prod.Picture, 0, sizeof(byte) * 1024);
		return prod;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		byte[] name = System.Text.Encoding.UTF8.GetBytes(Name);
		buffer.AddRange(BitConverter.GetBytes(name.Length));
		buffer.AddRange(name);
		// The name must encode to at most 256 UTF-8 bytes, because the padding size is found by
		// subtraction.
		buffer.AddRange(new byte[256 - name.Length]);

		buffer.AddRange(BitConverter.GetBytes(Category));
		buffer.AddRange(BitConverter.GetBytes(Group));
		// A null picture is stored as 1024 zeros; a given picture must be exactly 1024 bytes to
		// keep the record at 1294.
		buffer.AddRange(Picture ?? new byte[1024]);

		return buffer.ToArray();
	}
}
