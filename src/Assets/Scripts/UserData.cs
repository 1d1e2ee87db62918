/*
 * Models a user and its fixed 1552-byte record: an 8-byte ID, three length-prefixed UTF-8 strings,
 * a card ID list and a privilege byte. Each string and the card count get 256-byte blocks, with
 * 252 bytes for card IDs between them. Serialize and Deserialize share these offsets, and
 * UsersDatabase uses DataSize as the record stride.
 */
using System;
using System.Collections.Generic;

public class UserData
{
	/// <summary>
	/// 8 for the ID, three slots of 4+256, a 256-byte count block, 252 card bytes and a 256-byte
	/// privilege block: 1552 bytes.
	/// </summary>
	public static int DataSize { get { return sizeof(long) + sizeof(int) + 256 + sizeof(int) + 256 + sizeof(int) + 256 + 256 + 256 - sizeof(int) + 256; } }

	public long ID { get; set; }
	public string Email { get; set; }
	public string U_Name { get; set; }
	public string Password { get; set; }
	public ushort[] CardsID { get; set; }
	public byte Privilege { get; set; }

	public UserData Init(long id, string email, string u_name, string password, ushort[] cardsid, byte privilege)
	{
		ID = id;
		Email = email;
		U_Name = u_name;
		Password = password;
		CardsID = cardsid;
		Privilege = privilege;
		return this;
	}

	public static UserData Deserialize(byte[] buffer, int index = 0)
	{
		UserData user = new UserData
		{
			ID = BitConverter.ToInt64(buffer, index),
		};
		// Each string's length precedes its 256-byte slot: email at 8/12, name at 268/272,
		// password at 528/532.
		int length = BitConverter.ToInt32(buffer, sizeof(long) + index);
		user.Email = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) + index, length);
		length = BitConverter.ToInt32(buffer, sizeof(long) + sizeof(int) + 256 + index);
		user.U_Name = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) * 2 + 256 + index, length);
		length = BitConverter.ToInt32(buffer, sizeof(long) + sizeof(int) * 2 + 256 * 2 + index);
		user.Password = System.Text.Encoding.UTF8.GetString(buffer, sizeof(long) + sizeof(int) * 3 + 256 * 2 + index, length);

		// The card count is the first int of the block at 788.
		user.CardsID = new ushort[BitConverter.ToInt32(buffer, sizeof(long) + sizeof(int) * 3 + 256 * 3 + index)];
		// Card IDs are 2 bytes each starting at 1044, so card i sits at 1044 + 2i.
		for (int i = 0; i < user.CardsID.Length; i++) user.CardsID[i] = BitConverter.ToUInt16(buffer, sizeof(long) + sizeof(int) * 3 + 256 * 4 + i * sizeof(ushort) + index);

		// The privilege byte is at 1296, the first byte of the last 256-byte block.
		user.Privilege = buffer[sizeof(long) + sizeof(int) * 2 + 256 * 5 + index];

		return user;
	}

	public byte[] Serialize()
	{
		List<byte> buffer = new List<byte>(DataSize);
		buffer.AddRange(BitConverter.GetBytes(ID));
		byte[] email = System.Text.Encoding.UTF8.GetBytes(Email);
		buffer.AddRange(BitConverter.GetBytes(email.Length));
		buffer.AddRange(email);
		// Each string must encode to at most 256 bytes, because the padding is found by
		// subtraction.
		buffer.AddRange(new byte[256 - email.Length]);
		byte[] u_name = System.Text.Encoding.UTF8.GetBytes(U_Name);
		buffer.AddRange(BitConverter.GetBytes(u_name.Length));
		buffer.AddRange(u_name);
		buffer.AddRange(new byte[256 - u_name.Length]);
		byte[] password = System.Text.Encoding.UTF8.GetBytes(Password);
		buffer.AddRange(BitConverter.GetBytes(password.Length));
		buffer.AddRange(password);
		buffer.AddRange(new byte[256 - password.Length]);
		// Only the first 4 bytes hold CardsID.Length; the other 252 stay zero.
		byte[] count = new byte[256];
		Buffer.BlockCopy(BitConverter.GetBytes(CardsID.Length), 0, count, 0, sizeof(int));
		buffer.AddRange(count);
		// 252 bytes hold at most 126 two-byte card IDs.
		byte[] cards = new byte[256 - sizeof(int)];
		for (int i = 0; i < CardsID.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(CardsID[i]), 0, cards, i * sizeof(ushort), sizeof(ushort));
		buffer.AddRange(cards);
		byte[] privilege = new byte[256];
		// Any nonzero Privilege is stored as 1, so a round trip yields only 0 or 1.
		privilege[0] = (byte)(Privilege != 0 ? 1 : 0);
		buffer.AddRange(privilege);

		return buffer.ToArray();
	}
}
