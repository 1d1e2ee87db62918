/*
 * Holds a static copy of FeedbackData's encode and decode using the same 280-byte layout, so a
 * change to either copy must be made in both.
 */
using System;
using System.Collections.Generic;

public static class Serialization_Deserialization
{
	public static FeedbackData DeserializeFeedback(byte[] buffer, int index = 0)
	{
		FeedbackData feedback = new FeedbackData
		{
			ID = BitConverter.ToInt64(buffer, index),
			UserID = BitConverter.ToInt64(buffer, sizeof(long) + index),
			Star = BitConverter.ToInt32(buffer, sizeof(long) * 2 + index)
		};
		// The message length is at 20 and the text at 24; the date is at 276 after the 256-byte
		// slot.
		int length = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) + index);
		feedback.Message = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) * 2 + sizeof(int) * 2 + index, length);
		feedback.Date = BitConverter.ToInt32(buffer, sizeof(long) * 2 + sizeof(int) + 256 + index).UnixToTime();
		return feedback;
	}

	public static byte[] SerializeFeedback(FeedbackData feedback)
	{
		List<byte> buffer = new List<byte>(FeedbackData.DataSize);
		buffer.AddRange(BitConverter.GetBytes(feedback.ID));
		buffer.AddRange(BitConverter.GetBytes(feedback.UserID));
		buffer.AddRange(BitConverter.GetBytes(feedback.Star));
		// Cut to 252 bytes at a character boundary so the prefix and the text fit the 256-byte
		// slot.
		byte[] message = feedback.Message.ToUTF8(256 - sizeof(int));
		buffer.AddRange(BitConverter.GetBytes(message.Length));
		buffer.AddRange(message);
		// Zero padding keeps the record at 280 bytes whatever the message length.
		buffer.AddRange(new byte[256 - sizeof(int) - message.Length]);
		buffer.AddRange(BitConverter.GetBytes(feedback.Date.TimeToUnix()));
		return buffer.ToArray();
	}
}
