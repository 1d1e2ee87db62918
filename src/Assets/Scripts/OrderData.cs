/*
 * Models an order and its fixed 792-byte record: two 8-byte IDs, a table list, a 4-byte time value
 * and a product string. The table IDs are joined with '-' into one UTF-8 string for storage and
 * split again on load. Serialize and Deserialize share the offsets, and OrdersDatabase uses
 * DataSize as the record stride.
 */
using System;
using System.Collections.Generic;

public class OrderData
{
	/// <summary>
	/// 16 for the IDs + 4 table length + 256 table text + 4 time + 512 product slot = 792. The 512
	/// slot holds the product length and up to 508 bytes.
	/// </summary>
	public static int DataSize { get { return sizeof(long) * 2 + sizeof(int) + 256 + sizeof(int) + 512; } }

	public long ID { get; set; }
	public long UserID { get; set; }
	public string[] TablesID { get; set; }
	public int SinceTimeOnMin { get; set; }
	public string ProductsSTR { get; set; }

	public OrderData Init(long id, long userID, string[] tablesID, int time, string products)
	{
		ID = id;
		UserID = userID;
		TablesID = tablesID;
		SinceTimeOnMin = time;
		ProductsSTR = products;
		return this;
	}

	public static OrderData Deserialize(byte[] buffer, int index = 0)
	{
		OrderData order = new OrderData
		{
			ID = BitConverter.ToInt64(buffer, index),
			UserID = BitConverter.ToInt64(buffer, sizeof(long) + index)
		};
		// The table length is at 16 and its text at 20; the time is at 276 and the product length
		// at 280.
		int tablesLength = BitConverter.ToInt32(buffer, sizeof(long) * 2 + index);
		// RemoveEmptyEntries drops the empty piece after the trailing dash, so "3-7-" comes back
		// as ["3","7"].
		order.TablesID = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) * 2 + sizeof(int) + index, tablesLength).Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
		order.SinceTimeOnMin = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) + 256 + index);
		int productsLength = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) * 2 + 256 + index);
		order.ProductsSTR = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) * 2 + sizeof(int) * 3 + 256 + index, productsLength);
		return order;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		buffer.AddRange(BitConverter.GetBytes(UserID));
		string tabIDs = "";
		// ["3","7"] becomes "3-7-", 4 bytes. A table ID containing '-' would split into two on
		// load.
		foreach (string tabID in TablesID) tabIDs += tabID + "-";
		// The table text gets its own 256 bytes after its prefix, so up to 256 bytes are kept
		// here.
		byte[] tabIDBytes = tabIDs.ToUTF8(256);
		buffer.AddRange(BitConverter.GetBytes(tabIDBytes.Length));
		buffer.AddRange(tabIDBytes);
		buffer.AddRange(new byte[256 - tabIDBytes.Length]);
		buffer.AddRange(BitConverter.GetBytes(SinceTimeOnMin));
		// The product prefix sits inside the 512-byte slot, which leaves at most 508 bytes of
		// text.
		byte[] products = ProductsSTR.ToUTF8(512 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(products.Length));
		buffer.AddRange(products);
		// Pads the product slot, so a 100-byte string gets 408 zeros.
		buffer.AddRange(new byte[512 - sizeof(int) - products.Length]);
		return buffer.ToArray();
	}
}
