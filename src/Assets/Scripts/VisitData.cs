/*
 * Models a visit and its fixed 1048-byte record: an 8-byte ID, three length-prefixed UTF-8
 * strings, an 8-byte timestamp, a 4-byte time value and 4 zero bytes. Serialize and Deserialize
 * use the same offsets, and VisitsDatabase uses DataSize as the record stride.
 */
using System;
using System.Collections.Generic;

public class VisitData
{
	/// <summary>
	/// 8 ID + 256 name slot + 256 phone slot + 512 other slot + 8 timestamp + 4 time + 4 padding =
	/// 1048.
	/// </summary>
	public static int DataSize { get { return sizeof(long) * 2 + sizeof(int)*2 + 256 * 2 + 512; } }

	public long ID { get; set; }
	public string GuestName { get; set; }
	public string GuestPhoneNumber { get; set; }
	public string OtherInformation { get; set; }
	public long Timestamp { get; set; }
	public int WillStayTimeOnMin { get; set; }

	/// <summary>
	/// Stores the timestamp as given, with no conversion.
	/// </summary>
	public VisitData Init(long id, string guestName, string phone, string other, long timestamp, int time)
	{
		ID = id;
		GuestName = guestName;
		GuestPhoneNumber = phone;
		OtherInformation = other;
		Timestamp = timestamp;
		WillStayTimeOnMin = time;
		return this;
	}
	public VisitData Init(long id, string guestName, string phone, string other, DateTime time, int minutes)
	{
		ID = id;
		GuestName = guestName;
		GuestPhoneNumber = phone;
		OtherInformation = other;
		// Stores DateTime ticks; the long overload takes a raw value, so callers must agree on
		// which form they use.
		Timestamp = time.Ticks;
		WillStayTimeOnMin = minutes;
		return this;
	}

	public static VisitData Deserialize(byte[] buffer, int index = 0)
	{
		VisitData visit = new VisitData
		{
			ID = BitConverter.ToInt64(buffer, index),
		};
		// Each string's length opens its slot: name at 8, phone at 264, other at 520, with the
		// text 4 bytes later.
		int nameSize = BitConverter.ToInt32(buffer, sizeof(long) + index);
		visit.GuestName = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + index, nameSize);
		int phoneSize = BitConverter.ToInt32(buffer, sizeof(long) + 256 + index);
		visit.GuestPhoneNumber = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + 256 + index, phoneSize);
		int otherSize = BitConverter.ToInt32(buffer, sizeof(long) + 256 * 2 + index);
		visit.OtherInformation = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + 256 * 2 + index, otherSize);
		// The timestamp is at 1032 and the time value at 1040, after the three slots.
		visit.Timestamp = BitConverter.ToInt64(buffer, sizeof(long) + 512 * 2 + index);
		visit.WillStayTimeOnMin = BitConverter.ToInt32(buffer, sizeof(long) * 2 + 512 * 2 + index);

		return visit;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		// The prefix sits inside the 256-byte slot, so at most 252 bytes of text are kept, cut at
		// a character boundary.
		byte[] guestName = GuestName.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(guestName.Length));
		buffer.AddRange(guestName);
		buffer.AddRange(new byte[256 - sizeof(int) - guestName.Length]);
		byte[] phoneNumber = GuestPhoneNumber.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(phoneNumber.Length));
		buffer.AddRange(phoneNumber);
		buffer.AddRange(new byte[256 - sizeof(int) - phoneNumber.Length]);
		// The other-information slot is 512 bytes, so at most 508 bytes of text are kept.
		byte[] otherInformation = OtherInformation.ToUTF8(512 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(otherInformation.Length));
		buffer.AddRange(otherInformation);
		buffer.AddRange(new byte[512 - sizeof(int) - otherInformation.Length]);
		buffer.AddRange(BitConverter.GetBytes(Timestamp));
		buffer.AddRange(BitConverter.GetBytes(WillStayTimeOnMin));
		// Four trailing zeros bring the record to DataSize.
		buffer.AddRange(new byte[sizeof(int)]);

		return buffer.ToArray();
	}
}
