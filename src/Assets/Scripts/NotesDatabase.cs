/*
 * Stores NoteData records in one file: a 4-byte count followed by 2325-byte records. On first run
 * Awake seeds four notes with IDs 1 to 4. Lookups by ID binary-search the leading 2-byte ID of
 * each record, so records must stay in ascending ID order, and AddCheat appends without checking
 * that. RemoveNote shifts later records down and truncates, while the name lookup scans every
 * record.
 */
using System;
using System.IO;
using UnityEngine;

public class NotesDatabase : MonoBehaviour
{
	public static FileStream DatabaseFile { get; private set; }
	/// <summary>
	/// Read from bytes 0–3 of the file on every access.
	/// </summary>
	public static int Count { get { return BitConverter.ToInt32(Read(0, sizeof(int)), 0); } }

	#region MonoBehaviour's
	void Awake()
	{
		if (File.Exists("NotesDatabase.mdl"))
		{
			DatabaseFile = new FileStream("NotesDatabase.mdl", FileMode.Open);
		}
		else
		{
			DatabaseFile = new FileStream("NotesDatabase.mdl", FileMode.Create);
			// Seeded only when the file is new; the ascending IDs keep the binary search valid.
			NoteData[] notes = new NoteData[]
			{
				new NoteData().Init(1, "The Legend of Jeanne d'Arҡ", "The previous mighty power of the blades of French swordmanship. They were skilled in the art of defence and actively developed their own fencing technique. The word \"fencer\" was first attested in 1410 with a meaning similar to swordsman. The etymology of the word derives from the Old French verb escremir, meaning \"to fight, protect\" from the old Norse verb skirma. Today fencers wear white for fencing sports because the first protective clothing used in the training of swords in France was white canvas or linen. This tradition continues in the present day and many nations continue the use of white as the basic colour for their uniforms.", null, false, 2),
				new NoteData().Init(2, "The Legend of Stalin", "Successor of Lenin, now remembered as the 20th century's most villainous murderer, who presided over the 'disappearance' of up to 43 million people from 1924 to 1953.", null, false, 3),
				new NoteData().Init(3, "The Legend of Mao Tze Dong", "The Chinese equivalent of Hitler, who was responsible for the deaths of some 70 million people during his 17 year rule from 1949 to 1966, mostly through Chinese Cultural Revolution policies in which the people were encouraged to kill their landlords.", null, true, 1),
				new NoteData().Init(4, "The Speech", "Бабуин позвонил, что он сумасшедший", null, false, 5),
			};

			// Appended in array order, so the file holds IDs 1, 2, 3, 4.
			foreach (NoteData note in notes) AddCheat(note);
		}
	}

	private void OnDestroy()
	{
		DatabaseFile.Close();
	}
	#endregion

	public static void AddCheat(NoteData note)
	{
		int count = Count;

		// Record i starts at 4 + i*2325, so the fourth seeded note (count 3) goes to 6979. The
		// count is raised after the write.
		Write(note.Serialize(), sizeof(int) + count * NoteData.DataSize);
		Write(BitConverter.GetBytes(count + 1), 0);
	}
	public static void UpdateNote(NoteData note)
	{
		int index = GetNoteIndex(note.ID);

		// Overwrites in place at the found byte offset; unknown IDs are ignored.
		if (index != -1) Write(note.Serialize(), index);
	}
	public static void RemoveNote(ushort id)
	{
		int count = Count;

		int position = GetNoteIndex(id);
		if (position != -1)
		{
			// This is the start of the last record. Each later record is copied one slot down,
			// then the file is cut here to drop the duplicate tail.
			int offset = sizeof(int) + (count - 1) * NoteData.DataSize;

			while (position < offset)
			{
				Write(Read(position + NoteData.DataSize, NoteData.DataSize), position);

				position += NoteData.DataSize;
			}

			DatabaseFile.SetLength(offset);
			Write(BitConverter.GetBytes(count - 1), 0);
		}
	}
	public static NoteData FindNote(ushort id)
	{
		int index = GetNoteIndex(id);

		if (index != -1) return NoteData.Deserialize(Read(index, NoteData.DataSize));

		return null;
	}

	public static NoteData FindNoteByName(string name)
	{
		// Count is re-read from the file on each pass, and each pass decodes a full record.
		for (int i = 0; i < Count; i++)
		{
			NoteData res = NoteData.Deserialize(Read(sizeof(int) + i * NoteData.DataSize, NoteData.DataSize));
			// Ordinal, case-sensitive match; the first hit wins.
			if (string.Equals(res.Name, name)) return res;
		}

		return null;
	}

	/// <summary>
	/// Returns the byte offset of the note with this ID, or -1. For IDs 1–4 and id 3: record 0 does
	/// not match, mid 1 holds 2 so left becomes 2, and mid 2 holds 3, giving 4+2*2325 = 4654. For
	/// id 5 the window empties and -1 comes back.
	/// </summary>
	public static int GetNoteIndex(int id)
	{
		int count = Count;

		if (count == 0) return -1;
		// The first record is checked directly before the search starts.
		if (id == BitConverter.ToUInt16(Read(sizeof(int), sizeof(ushort)), 0) && count >= 1) return sizeof(int);

		int left = 0;
		int right = count - 1;
		int mid = (left + right) / 2;
		while (id != BitConverter.ToUInt16(Read(sizeof(int) + mid * NoteData.DataSize, sizeof(ushort)), 0))
		{
			// Each probe reads the ID from the file again for this comparison.
			if (id < BitConverter.ToUInt16(Read(sizeof(int) + mid * NoteData.DataSize, sizeof(ushort)), 0)) right = mid - 1;
			else left = mid + 1;

			if (left > right) return -1;

			mid = (left + right) / 2;
		}

		return sizeof(int) + mid * NoteData.DataSize;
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
