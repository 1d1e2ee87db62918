/*
 * Holds one player's account, progress and inventory, and converts it to and from a fixed 581-byte
 * record for the file-backed user store. Init fills the defaults for a new account. Serialize
 * writes the fields in a set order with fixed-width padding, and Deserialize reads them back from
 * fixed offsets, so the two must change together and DataSize must match the total. Weapons is a
 * bit set used by HasWeapon and AddWeapon.
 */
using System;
using System.Collections.Generic;

public class UserData
{
    public long ID { get; set; }
    public ProviderType Provider { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string Nickname { get; set; }
    public int Coin { get; set; }
    public int Rubin { get; set; }
    public int Achievements { get; set; }
    public int Level { get; set; }
    public int Xp { get; set; }
    public DateTime LastActionTime { get; set; }
    public DateTime LastGetFreeCoinTime { get; set; }
    public List<long> Friends { get; set; }
    /// <summary>
    /// Sets the friends area of the record to 20 slots of 8 bytes; Serialize pads up to this count.
    /// </summary>
    public static int MaxFriendsCount { get { return 20; } }
    public DateTime[] Skins { get; set; }
    public int SelectedSkin { get; set; }
    public byte[] Weapons { get; set; }
    public int SelectedWeapon { get; set; }
    public int SelectedRangeWeapon { get; set; }
    public UserStats Stats { get; set; }
    public CountryCode CountryCode { get; set; }
    public List<RewardType> Rewards { get; set; }
    public sbyte DailyBonus { get; set; }
    public byte[] Quests { get; set; }
    public byte[] Cases { get; set; }
    public bool RequireFeedback { get; set; }
    public bool SupportUsGooglePlay { get; set; }
    public bool SupportUsYoutube { get; set; }
    public bool SupportUsAppStore { get; set; }

    /// <summary>
    /// Returns this so it can be chained after construction; ResetQuests needs Quests allocated
    /// before it runs.
    /// </summary>
    public UserData Init(long id, ProviderType provider, string login, string password, string nickname, CountryCode countryCode)
    {
        ID = id;
        Provider = provider;
        Login = login;
        Password = password;
        Nickname = nickname;
        CountryCode = countryCode;
        Coin = 100;
        Rubin = 1;
        Achievements = 0;
        Level = 1;
        Xp = 0;
        LastGetFreeCoinTime = CustomExpandedMethods.UnixToTime(0);
        LastActionTime = DateTime.Now;
        Friends = new List<long>();
        // Serialize writes Skins.Length entries but Deserialize reads exactly 32, so the array
        // must stay at 32; likewise Weapons must stay at 32 bytes, Quests at 3 and Cases at 5.
        Skins = new DateTime[32];
        Skins[0] = CustomExpandedMethods.UnixToTime(int.MaxValue);
        SelectedSkin = 0;
        // 32 bytes hold 256 weapon bits; setting byte 0 to 1 marks weapon 0 as owned.
        Weapons = new byte[32];
        Weapons[0] = 1;
        SelectedWeapon = 0;
        SelectedRangeWeapon = -1;
        Stats = new UserStats();
        Rewards = new List<RewardType>();
        DailyBonus = 1;
        Quests = new byte[3];
        ResetQuests();
        Cases = new byte[5];
        RequireFeedback = true;
        SupportUsGooglePlay = false;
        SupportUsYoutube = false;
        SupportUsAppStore = false;
        return this;
    }
    public void ResetQuests()
    {
        // The int overload of Random.Range excludes its upper bound, so each quest value is an
        // even number from 0 to 12.
        Quests[0] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
        Quests[1] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
        Quests[2] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
    }

    /// <summary>
    /// Reads a record starting at index, in the layout Serialize writes: each string is a 4-byte
    /// length followed by a 46-byte area, the friends area always takes 160 bytes after its count,
    /// and rewards take 8 bytes after theirs. Example: the Login length sits at 9 and its text at
    /// 13, so the Password length follows at 13 + 46 = 59.
    /// </summary>
    public static UserData Deserialize(byte[] buffer, int index = 0)
    {
        UserData result = new UserData();
        result.ID = BitConverter.ToInt64(buffer, index);
        result.Provider = (ProviderType)buffer[8 + index];
        int size = BitConverter.ToInt32(buffer, 9 + index);
        result.Login = System.Text.Encoding.UTF8.GetString(buffer, 13 + index, size);
        size = BitConverter.ToInt32(buffer, 59 + index);
        result.Password = System.Text.Encoding.UTF8.GetString(buffer, 63 + index, size);
        size = BitConverter.ToInt32(buffer, 109 + index);
        result.Nickname = System.Text.Encoding.UTF8.GetString(buffer, 113 + index, size);
        result.Coin = BitConverter.ToInt32(buffer, 159 + index);
        result.Rubin = BitConverter.ToInt32(buffer, 163 + index);
        result.Level = BitConverter.ToInt32(buffer, 167 + index);
        result.Xp = BitConverter.ToInt32(buffer, 171 + index);
        result.LastActionTime = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 175 + index));
        result.LastGetFreeCoinTime = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 179 + index));
        size = BitConverter.ToInt32(buffer, 183 + index);
        result.Friends = new List<long>(size);
        // Only size entries are read; the rest of the 20-slot area is padding.
        for (int i = 0; i < size; i++)
        {
            result.Friends.Add(BitConverter.ToInt64(buffer, 187 + index + i * 8));
        }
        result.Skins = new DateTime[32];
        for (int i = 0; i < 32; i++)
        {
            result.Skins[i] = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 347 + i * 4 + index));
        }
        result.SelectedSkin = BitConverter.ToInt32(buffer, 475 + index);
        result.Weapons = new byte[32];
        for (int i = 0; i < 32; i++)
        {
            result.Weapons[i] = buffer[479 + i + index];
        }
        result.SelectedWeapon = BitConverter.ToInt32(buffer, 511 + index);
        result.SelectedRangeWeapon = BitConverter.ToInt32(buffer, 515 + index);
        result.Stats = new UserStats();
        result.Stats.WoodCount = BitConverter.ToInt32(buffer, 519 + index);
        result.Stats.StoneCount = BitConverter.ToInt32(buffer, 523 + index);
        result.Stats.FoodCount = BitConverter.ToInt32(buffer, 527 + index);
        result.Stats.CoinCount = BitConverter.ToInt32(buffer, 531 + index);
        result.Stats.MobCount = BitConverter.ToInt32(buffer, 535 + index);
        result.Stats.KillCount = BitConverter.ToInt32(buffer, 539 + index);
        result.Stats.DeadCount = BitConverter.ToInt32(buffer, 543 + index);
        result.Stats.GameTime = BitConverter.ToInt32(buffer, 547 + index);
        result.CountryCode = (CountryCode)buffer[551 + index];
        size = BitConverter.ToInt32(buffer, 552 + index);
        result.Rewards = new List<RewardType>(size);
        for (int i = 0; i < size; i++)
        {
            result.Rewards.Add((RewardType)buffer[556 + index + i]);
        }
        // The sbyte cast restores negative daily-bonus values that Serialize stored as raw bytes.
        result.DailyBonus = (sbyte)buffer[564 + index];
        result.Quests = new byte[3];
        for (int i = 0; i < 3; i++)
        {
            result.Quests[i] = buffer[565 + i + index];
        }
        result.Cases = new byte[5];
        for (int i = 0; i < 5; i++)
        {
            result.Cases[i] = buffer[568 + i + index];
        }
        result.RequireFeedback = Convert.ToBoolean(buffer[573 + index]);
        result.Achievements = BitConverter.ToInt32(buffer, 574 + index);
        result.SupportUsGooglePlay = Convert.ToBoolean(buffer[578 + index]);
        result.SupportUsYoutube = Convert.ToBoolean(buffer[579 + index]);
        result.SupportUsAppStore = Convert.ToBoolean(buffer[580 + index]);
        return result;
    }
    public byte[] Serialize()
    {
        List<byte> bytes = new List<byte>(DataSize);
        bytes.AddRange(BitConverter.GetBytes(ID));
        bytes.Add((byte)Provider);
        byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(Login);
        bytes.AddRange(BitConverter.GetBytes(textBytes.Length));
        bytes.AddRange(textBytes);
        // Login must encode to at most 46 bytes, or the padding size turns negative and the
        // allocation throws; the same applies to Password.
        bytes.AddRange(new byte[46 - textBytes.Length]);
        textBytes = System.Text.Encoding.UTF8.GetBytes(Password);
        bytes.AddRange(BitConverter.GetBytes(textBytes.Length));
        bytes.AddRange(textBytes);
        bytes.AddRange(new byte[46 - textBytes.Length]);
        textBytes = Nickname.ToUTF8(46);
        bytes.AddRange(BitConverter.GetBytes(textBytes.Length));
        bytes.AddRange(textBytes);
        bytes.AddRange(new byte[46 - textBytes.Length]);
        bytes.AddRange(BitConverter.GetBytes(Coin));
        bytes.AddRange(BitConverter.GetBytes(Rubin));
        bytes.AddRange(BitConverter.GetBytes(Level));
        bytes.AddRange(BitConverter.GetBytes(Xp));
        bytes.AddRange(BitConverter.GetBytes(LastActionTime.TimeToUnix()));
        bytes.AddRange(BitConverter.GetBytes(LastGetFreeCoinTime.TimeToUnix()));
        bytes.AddRange(BitConverter.GetBytes(Friends.Count));
        for (int i = 0; i < Friends.Count; i++)
        {
            bytes.AddRange(BitConverter.GetBytes(Friends[i]));
        }
        // Pads the friends area to MaxFriendsCount entries; more than 20 friends would make this
        // size negative.
        bytes.AddRange(new byte[MaxFriendsCount * 8 - Friends.Count * 8]);
        for (int i = 0; i < Skins.Length; i++)
        {
            bytes.AddRange(BitConverter.GetBytes(Skins[i].TimeToUnix()));
        }
        bytes.AddRange(BitConverter.GetBytes(SelectedSkin));
        bytes.AddRange(Weapons);
        bytes.AddRange(BitConverter.GetBytes(SelectedWeapon));
        bytes.AddRange(BitConverter.GetBytes(SelectedRangeWeapon));
        bytes.AddRange(BitConverter.GetBytes(Stats.WoodCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.StoneCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.FoodCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.CoinCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.MobCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.KillCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.DeadCount));
        bytes.AddRange(BitConverter.GetBytes(Stats.GameTime));
        bytes.Add((byte)CountryCode);
        // At most 8 rewards are stored, so any after the first 8 are lost once the record is
        // written and read back.
        int rewardsCount = Math.Min(Rewards.Count, 8);
        bytes.AddRange(BitConverter.GetBytes(rewardsCount));
        for (int i = 0; i < rewardsCount; i++)
        {
            bytes.Add((byte)Rewards[i]);
        }
        bytes.AddRange(new byte[8 - rewardsCount]);
        bytes.Add((byte)DailyBonus);
        bytes.AddRange(Quests);
        bytes.AddRange(Cases);
        bytes.Add(Convert.ToByte(RequireFeedback));
        bytes.AddRange(BitConverter.GetBytes(Achievements));
        bytes.Add(Convert.ToByte(SupportUsGooglePlay));
        bytes.Add(Convert.ToByte(SupportUsYoutube));
        bytes.Add(Convert.ToByte(SupportUsAppStore));
        return bytes.ToArray();
    }

    public bool HasWeapon(int index)
    {
        // The weapon index selects byte index / 8 and bit index % 8. Example: weapon 10 is bit 2
        // (mask 4) of byte 1.
        return ((Weapons[index / 8] & (1 << (index % 8))) > 0);
    }
    public void AddWeapon(int index)
    {
        Weapons[index / 8] = (byte)(Weapons[index / 8] | (1 << (index % 8)));
    }

    /// <summary>
    /// The total is 9 bytes of ID and provider, three 50-byte strings, 24 bytes of counters and
    /// times, 164 for friends, 128 for skins, 44 for selections and weapons, 32 for stats, 13 for
    /// country and rewards, and 17 trailing bytes, which sums to 581.
    /// </summary>
    public static int DataSize { get { return 581; } }
    public static int[] LevelUpExperiences { get; } = { 0, 40, 100, 320, 780, 1750, 4000 };

    public override string ToString()
    {
        return string.Format("{{\"ID\":{0}, \"Provider\":\"{1}\", \"Login\":\"{2}\", \"Password\":\"{3}\", \"Nickname\":\"{4}\", \"Coin\":{5}, \"Rubin\":{6}, \"Level\":{7}, \"Xp\":{8}, \"LastActionTime\": \"{9}\", \"LastGetFreeCoinTime\": \"{10}\", \"Achievements\": \"{11}\"}}",
            ID,
            Provider,
            Login,
            Password,
            Nickname,
            Coin,
            Rubin,
            Level,
            Xp,
            LastActionTime,
            LastGetFreeCoinTime,
            Achievements);
    }
}
