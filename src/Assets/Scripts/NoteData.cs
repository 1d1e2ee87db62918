/*
 * Models a note and its fixed 2325-byte binary record: ID, name, description, an ownership flag, a
 * count and a 1024-byte picture. Strings are stored as UTF-8 with a 4-byte length before
 * zero-padded slots. Serialize and Deserialize follow one layout, and NotesDatabase uses DataSize
 * as the stride between records.
 */
using System;
using System.Collections.Generic;

public class NoteData
{
	/// <summary>
	/// 2+2 for ID and Count, 4+4 for the two length prefixes, 256 for the name, 1024 for the
	/// description, 1 for the flag, 8 reserved and 1024 for the picture: 2325 bytes.
	/// </summary>
	public static int DataSize { get { return sizeof(ushort) * 2 + sizeof(int) * 2 + 256 + 1024 + sizeof(bool) + sizeof(int) * 2 + 1024; } }

	public ushort ID { get; set; }
	public string Name { get; set; }
	public string Description { get; set; }
	public byte[] Picture { get; set; }
	public bool AlreadyHas { get; set; }
	public ushort Count { get; set; }

	public NoteData Init(ushort id, string name, string description, byte[] picture, bool alreadyHas, ushort count)
	{
		ID = id;
		Name = name;
		Description = description;
		Picture = picture;
		AlreadyHas = alreadyHas;
		Count = count;
		return this;
	}
	/// <summary>
	/// An empty note carrying only its ID; the picture serializes as zeros.
	/// </summary>
	public NoteData Init(ushort id)
	{
		ID = id;
		Name = "";
		Description = "";
		Picture = null;
		AlreadyHas = false;
		Count = 0;
		return this;
	}

	public static NoteData Deserialize(byte[] buffer, int index = 0)
	{
		NoteData note = new NoteData
		{
			ID = BitConverter.ToUInt16(buffer, index),
		};
		// The name length is at offset 2 and the text at 6; the description length follows the
		// 256-byte name slot at 262.
		int nameLength = BitConverter.ToInt32(buffer, sizeof(ushort) + index);
		note.Name = System.Text.Encoding.UTF8.GetString(buffer, sizeof(ushort) + sizeof(int) + index, nameLength);
		int descrLength = BitConverter.ToInt32(buffer, sizeof(ushort) + sizeof(int) + 256 + index);
		note.Description = System.Text.Encoding.UTF8.GetString(buffer, sizeof(ushort) + sizeof(int) * 2 + 256 + index, descrLength);
		// The flag is at 1290 and Count at 1291, right after the 1024-byte description slot.
		note.AlreadyHas = BitConverter.ToBoolean(buffer, sizeof(ushort) + sizeof(int) * 2 + 256 + 1024 + index);
		note.Count = BitConverter.ToUInt16(buffer, sizeof(ushort) + sizeof(int) * 2 + 256 + 1024 + sizeof(bool) + index);

		// A freshly created note has a null Picture, so a new 1024-byte array is made each time.
		if (note.Picture == null || note.Picture.Length < 1024) note.Picture = new byte[1024]; 
		Buffer.BlockCopy(buffer, sizeof(ushort) * 2 + sizeof(int) * 2 + 256 + 1024 + sizeof(bool) + sizeof(int) * 2 + index, note.Picture, 0, sizeof(byte) * 1024);
		return note;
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
		byte[] description = System.Text.Encoding.UTF8.GetBytes(Description);
		buffer.AddRange(BitConverter.GetBytes(description.Length));
		buffer.AddRange(description);
		// Likewise, the description must encode to at most 1024 bytes.
		buffer.AddRange(new byte[1024 - description.Length]);
		// BitConverter writes a bool as a single byte.
		buffer.AddRange(BitConverter.GetBytes(AlreadyHas));
		buffer.AddRange(BitConverter.GetBytes(Count));
		// Eight zero bytes between Count and the picture, counted in DataSize as sizeof(int)*2.
		buffer.AddRange(new byte[sizeof(int) * 2]);
		// A null picture becomes 1024 zeros; a given picture must be exactly 1024 bytes to keep
		// the record at 2325.
		buffer.AddRange(Picture ?? new byte[1024]);
		
		return buffer.ToArray();
	}
}
