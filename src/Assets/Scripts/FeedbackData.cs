/*
 * Models one feedback entry and its fixed 280-byte binary form. The record holds two 8-byte IDs
 * and a 4-byte star value. Next comes a 256-byte slot with a 4-byte length and up to 252 bytes of
 * UTF-8 message, then the date as 32-bit seconds since 1970. Serialize and Deserialize use the
 * same offsets, and FeedbacksDatabase uses DataSize as the stride between records.
 */
using System;
using System.Collections.Generic;

public class FeedbackData
{
	/// <summary>
	/// 8 + 8 + 4 + 256 + 4 = 280 bytes; the 256 covers the message length prefix plus text and
	/// padding.
	/// </summary>
	public static int DataSize { get { return sizeof(long) * 2 + sizeof(int) + 256 + sizeof(int); } }

	/// <summary>
	/// Looks the author up in the users file on every access and yields null when no user has that
	/// ID.
	/// </summary>
	public UserData User { get { return UsersDatabase.FindUser(UserID); } }

	public long ID { get; set; }
	public long UserID { get; set; }
	public int Star { get; set; }
	public string Message { get; set; }
	public DateTime Date { get; set; }

	public FeedbackData Init(long id, long userID, int star, string message)
	{
		ID = id;
		UserID = userID;
		Star = star;
		Message = message;
		// Serialize keeps only whole seconds of this value, through TimeToUnix.
		Date = DateTime.Now;
		return this;
	}

	public static FeedbackData Deserialize(byte[] buffer, int index = 0)
	{
		FeedbackData feedback = new FeedbackData
		{
			ID = BitConverter.ToInt64(buffer, index),
			UserID = BitConverter.ToInt64(buffer, sizeof(long) + index),
			Star = BitConverter.ToInt32(buffer, sizeof(long) * 2 + index)
		};
		// The message length is read at offset 20 and the text starts at 24.
		int length = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) + index);
		feedback.Message = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) * 2 + sizeof(int) * 2 + index, length);
		// The date sits at offset 276, right after the 256-byte message slot that starts at 20.
		feedback.Date = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) + 256 + index).UnixToTime();
		return feedback;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		buffer.AddRange(BitConverter.GetBytes(UserID));
		buffer.AddRange(BitConverter.GetBytes(Star));
		// Cut to at most 252 bytes at a character boundary, so the prefix and the text fit the
		// slot.
		byte[] message = Message.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(message.Length));
		buffer.AddRange(message);
		// Zero padding fills the slot: a 10-byte message gets 242 zeros, which keeps every record
		// at 280 bytes.
		buffer.AddRange(new byte[256 - sizeof(int) - message.Length]);
		buffer.AddRange(BitConverter.GetBytes(Date.TimeToUnix()));
		return buffer.ToArray();
	}

	public override string ToString()
	{
		return $"{{\"ID\":{ID}, \"UserID\":\"{UserID}\", \"Star\":\"{Star}\", \"Message\":\"{Message}\", \"Date\": \"{Date}\"}}";
	}
}
