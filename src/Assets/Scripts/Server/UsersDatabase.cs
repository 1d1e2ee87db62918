/*
 * Stores users in one file: an 8-byte record count, then an 8-byte next-ID counter, then
 * fixed-size UserData records from offset 16 in ascending ID order. Lookups by ID use a binary
 * search on the file, while login checks scan record by record. A SortedList of nicknames is
 * rebuilt in Awake and kept in step by AddUser, UpdateUser and RemoveUser for name searches. Every
 * read and write seeks the one shared FileStream, so calls must not interleave.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

public class UsersDatabase : MonoBehaviour
{
    private static SortedList sortedList = new SortedList();

    public static FileStream DatabaseFile { get; private set; }
    
    void Awake()
    {
        if (File.Exists("UsersDatabase.mdl"))
        {
            DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }
        else
        {
            DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            // A new file starts with 0 records and next ID 1.
            Write(BitConverter.GetBytes((long)0), 0);
            Write(BitConverter.GetBytes((long)1), 8);
        }
        // Foreach also writes every record back after reading it.
        Foreach((user) =>
        {
            sortedList.Add(new SortedList.Data(user.ID, user.Nickname));
        });
    }

    void OnDestroy()
    {
        DatabaseFile.Close();
    }

    public static void AddUser(UserData user)
    {
        // Appends after the last record. GetUserIndex depends on ascending IDs, so the new ID must
        // be larger than every stored one, as GenerateID provides.
        long index = Count;
        Write(user.Serialize(), 16 + index * UserData.DataSize);
        Write(BitConverter.GetBytes(index + 1), 0);
        sortedList.Add(new SortedList.Data(user.ID, user.Nickname));
    }
    public static void UpdateUser(UserData user)
    {
        // GetUserIndex returns a byte offset, not a slot number, so the result goes straight to
        // Write; an unknown ID writes nothing.
        long index = GetUserIndex(user.ID);
        if (index != -1)
        {
            UserData oldUser = GetUser(index);
            if(user.Nickname != oldUser.Nickname)
            {
                sortedList.Update(user.ID, user.Nickname);
            }
            Write(user.Serialize(), index);
        }
    }
    public static void RemoveUser(long id)
    {
        long count = Count;
        long index = GetUserIndex(id);
        if (index != -1)
        {
            // Moves every later record down one slot so the file stays contiguous and sorted, then
            // cuts off the last slot. Example: with 3 records, removing the first copies slot 1 to
            // 0 and slot 2 to 1, then truncates at 16 + 2 × 581.
            long last = 16 + (count - 1) * UserData.DataSize;
            for (; index < last; index += UserData.DataSize)
            {
                Write(Read(index + UserData.DataSize, UserData.DataSize), index);
            }
            DatabaseFile.SetLength(last);
            Write(BitConverter.GetBytes(count - 1), 0);
        }
        // These removals run even when the ID is not in the file.
        sortedList.Remove(id);
        LeaderboardsDatabase.DailyLeaderboard.Remove(id);
        LeaderboardsDatabase.WeeklyLeaderboard.Remove(id);
        LeaderboardsDatabase.SeasonlyLeaderboard.Remove(id);
        LeaderboardsDatabase.AllTimeLeaderboard.Remove(id);
    }
    public static List<UserData> FindUsersByName(string name, params long[] ignoreIDs)
    {
        List<long> ids = sortedList.FindUsers(name, 10, ignoreIDs);
        List<UserData> users = new List<UserData>(ids.Count);
        foreach (long id in ids)
        {
            users.Add(FindUser(id));
        }
        return users;
    }
    public static UserData FindUser(long id)
    {
        long index = GetUserIndex(id);
        if (index != -1)
        {
            return UserData.Deserialize(Read(index, UserData.DataSize), 0);
        }
        return null;
    }
    public static UserData GetUser(int i)
    {
        return UserData.Deserialize(Read(16 + i * UserData.DataSize, UserData.DataSize));
    }
    /// <summary>
    /// Takes a byte offset, unlike the int overload, which takes a slot number; passing a slot
    /// number typed as long selects this overload.
    /// </summary>
    public static UserData GetUser(long index)
    {
        return UserData.Deserialize(Read(index, UserData.DataSize));
    }
    public static UserData Login(string login, string password)
    {
        long max = 16 + Count * UserData.DataSize;
        for (long index = 16; index < max; index += UserData.DataSize)
        {
            byte[] buffer = Read(index + 9, 4);
            int size = BitConverter.ToInt32(buffer, 0);
            buffer = Read(index + 13, size);
            if (Encoding.UTF8.GetString(buffer) == login)
            {
                buffer = Read(index + 59, 4);
                size = BitConverter.ToInt32(buffer, 0);
                buffer = Read(index + 63, size);
                if (Encoding.UTF8.GetString(buffer) == password)
                {
                    return UserData.Deserialize(Read(index, UserData.DataSize));
                }
                // Stops at the first record with this login, so a wrong password there returns
                // null without checking later records.
                break;
            }
        }
        return null;
    }
    public static UserData AlternateLogin(string login)
    {
        long max = 16 + Count * UserData.DataSize;
        for (long index = 16; index < max; index += UserData.DataSize)
        {
            byte[] buffer = Read(index + 9, 4);
            int size = BitConverter.ToInt32(buffer, 0);
            buffer = Read(index + 13, size);
            if (Equals(Encoding.UTF8.GetString(buffer), login))
            {
                return UserData.Deserialize(Read(index, UserData.DataSize));
            }
        }
        return null;
    }
    /// <summary>
    /// Returns true when no record has this login.
    /// </summary>
    public static bool CheckLogin(string login)
    {
        long max = 16 + Count * UserData.DataSize;
        for (long index = 16; index < max; index += UserData.DataSize)
        {
            byte[] buffer = Read(index + 9, 4);
            int size = BitConverter.ToInt32(buffer, 0);
            buffer = Read(index + 13, size);
            if (Encoding.UTF8.GetString(buffer) == login)
            {
                return false;
            }
        }
        return true;
    }
    public static UserData Login(long id, string password)
    {
        UserData user = FindUser(id);
        if (user != null && user.Password == password)
        {
            return user;
        }
        return null;
    }


    public static long GetUserIndex(long id)
    {
        long count = Count;
        long left = 0;
        long right = count - 1;
        while (left <= right)
        {
            long middle = (left + right) / 2;
            // Reads only the 8-byte ID at the start of each probed record.
            long currentId = BitConverter.ToInt64(Read(16 + middle * UserData.DataSize, 8), 0);
            if (id == currentId) return 16 + middle * UserData.DataSize;
            if (id < currentId) right = middle - 1;
            else left = middle + 1;
        }
        return -1;
    }
    /// <summary>
    /// The count is read once, so the action must not add or remove users; its changes to the
    /// passed user are written back.
    /// </summary>
    public static void Foreach(Action<UserData> action)
    {
        long count = Count;
        for (int i = 0; i < count; i++)
        {
            long index = 16 + i * UserData.DataSize;
            UserData user = UserData.Deserialize(Read(index, UserData.DataSize));
            action(user);
            Write(user.Serialize(), index);
        }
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

    public static long Count { get { return BitConverter.ToInt64(Read(0, 8), 0); } }
    /// <summary>
    /// Returns the stored counter and writes it back plus one, so IDs are issued in increasing
    /// order.
    /// </summary>
    public static long GenerateID
    {
        get
        {
            long id = BitConverter.ToInt64(Read(8, 8), 0);
            Write(BitConverter.GetBytes(id + 1), 8);
            return id;
        }
    }
    public static string GenerateCode(int length)
    {
        string result = "";
        byte[] randomByte = new byte[1];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            for (int i = 0; i < length; i++)
            {
                // Bytes 250 to 255 are rejected, so the 250 kept values split evenly over the
                // digits 0 to 9, 25 values each.
                do
                    random.GetBytes(randomByte);
                while (randomByte[0] >= 250);
                result += randomByte[0] % 10;
            }
        }
        return result;
    }
}
