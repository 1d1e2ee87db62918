using System;
using System.Collections.Generic;

public class VisitData
{
	public static int DataSize { get { return sizeof(long) * 2 + sizeof(int)*2 + 256 * 2 + 512; } }

	public long ID { get; set; }
	public string GuestName { get; set; }
	public string GuestPhoneNumber { get; set; }
	public string OtherInformation { get; set; }
	public long Timestamp { get; set; }
	public int WillStayTimeOnMin { get; set; }

	public VisitData Init(long id, string ownerName, string phone, string other, long timestamp, int time)
	{
		ID = id;
		GuestName = ownerName;
		GuestPhoneNumber = phone;
		OtherInformation = other;
		Timestamp = timestamp;
		WillStayTimeOnMin = time;
		return this;
	}
	public VisitData Init(long id, string ownerName, string phone, string other, DateTime time, int minSec)
	{
		ID = id;
		GuestName = ownerName;
		GuestPhoneNumber = phone;
		OtherInformation = other;
		Timestamp = time.Ticks;
		WillStayTimeOnMin = minSec;
		return this;
	}

	public static VisitData Deserialize(byte[] buffer, int index = 0)
	{
		VisitData visit = new VisitData
		{
			ID = BitConverter.ToInt64(buffer, index),
		};
		int size = BitConverter.ToInt32(buffer, sizeof(long) + index);
		visit.GuestName = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + index, size);
		int size2 = BitConverter.ToInt32(buffer, sizeof(long) + 256 + index);
		visit.GuestPhoneNumber = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + 256 + index, size2);
		int size3 = BitConverter.ToInt32(buffer, sizeof(long) + 256 * 2 + index);
		visit.OtherInformation = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + 256 * 2 + index, size3);
		visit.Timestamp = BitConverter.ToInt64(buffer, sizeof(long) + 512 * 2 + index);
		visit.WillStayTimeOnMin = BitConverter.ToInt32(buffer, sizeof(long) * 2 + 512 * 2 + index);

		return visit;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		byte[] email = GuestName.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(email.Length));
		buffer.AddRange(email);
		buffer.AddRange(new byte[256 - sizeof(int) - email.Length]);
		byte[] u_name = GuestPhoneNumber.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(u_name.Length));
		buffer.AddRange(u_name);
		buffer.AddRange(new byte[256 - sizeof(int) - u_name.Length]);
		byte[] password = OtherInformation.ToUTF8(512 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(password.Length));
		buffer.AddRange(password);
		buffer.AddRange(new byte[512 - sizeof(int) - password.Length]);
		buffer.AddRange(BitConverter.GetBytes(Timestamp));
		buffer.AddRange(BitConverter.GetBytes(WillStayTimeOnMin));
		buffer.AddRange(new byte[sizeof(int)]);

		return buffer.ToArray();
	}
}
