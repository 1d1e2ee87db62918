/*
 * Keeps user IDs with lowercased names in a list ordered by character codes, so prefix searches
 * can use a binary search instead of a full scan. Add places each entry through
 * GetIndexForSortedAdding, and Update is Remove followed by Add. FindUsers uses BinarySearch to
 * land inside the block of names that share a prefix, walks back to that block's start, then
 * collects IDs forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class SortedList
{
    private List<Data> listSortedByUserNickNames = new List<Data>();

    public void Add(Data data)
    {
        // Data is a struct, so this lowercases only the copy that gets stored; FindUsers
        // lowercases its query too, which makes matching case-insensitive.
        data.UserName = data.UserName.ToLower();
        listSortedByUserNickNames.Insert(GetIndexForSortedAdding(data), data);
    }
    public void Update(long id, string name)
    {
        Remove(id);
        name = name.ToLower();
        Add(new Data(id, name));
    }
    /// <summary>
    /// Linear scan by ID that removes only the first match; an unknown ID changes nothing.
    /// </summary>
    public void Remove(long id)
    {
        for (int i = 0; i < listSortedByUserNickNames.Count; i++)
        {
            if (listSortedByUserNickNames[i].UserID == id)
            {
                listSortedByUserNickNames.RemoveAt(i);
                break;
            }
        }
    }
    public List<long> FindUsers(string name, int count, params long[] ignoreIDs)
    {
        List<long> users = new List<long>(count);
        name = name.ToLower();
        // An empty query returns the first count IDs in name order, skipping ignored ones.
        if (name == "")
        {
            for (int i = 0; count > 0 && i < listSortedByUserNickNames.Count; i++)
            {
                if (!ignoreIDs.Contains(listSortedByUserNickNames[i].UserID))
                {
                    users.Add(listSortedByUserNickNames[i].UserID);
                    count--;
                }
            }
            return users;
        }
        // BinarySearch returns some entry with the prefix, not necessarily the first. When nothing
        // matches it returns 0, so the scan starts at 0 and stops at the first name without the
        // prefix.
        int index = BinarySearch(name);
        if (index < 0)
            index = 0;
        while (--index >= 0 && listSortedByUserNickNames[index].UserName.StartsWith(name));
        // The while loop above stops one step before the first entry with the prefix, and ++index
        // moves onto it. Example: with [an, bob, bold, cat] and query bo, the search returns 1,
        // the step back to 0 (an) fails, and collecting starts at 1.
        for (int i = ++index; i < listSortedByUserNickNames.Count; i++)
        {
            if (count <= 0 || !listSortedByUserNickNames[i].UserName.StartsWith(name))
                break;
            if (!ignoreIDs.Contains(listSortedByUserNickNames[i].UserID))
            {
                users.Add(listSortedByUserNickNames[i].UserID);
                count--;
            }
        }
        return users;
    }

    private int BinarySearch(string name)
    {
        int left = 0;
        int right = listSortedByUserNickNames.Count - 1;
        while (left <= right)
        {
            int middle = (left + right) / 2;
            if (listSortedByUserNickNames[middle].UserName.StartsWith(name))
                return middle;
            // Picks a half by comparing characters; a name that matches so far but is shorter than
            // the query counts as smaller.
            for (int i = 0; i < name.Length; i++)
            {
                if (i >= listSortedByUserNickNames[middle].UserName.Length || name[i] > listSortedByUserNickNames[middle].UserName[i])
                {
                    left = middle + 1;
                    break;
                }
                else if (name[i] < listSortedByUserNickNames[middle].UserName[i])
                {
                    right = middle - 1;
                    break;
                }
            }
        }
        return 0;
    }
    private int GetIndexForSortedAdding(Data user)
    {
        int left = 0;
        int right = listSortedByUserNickNames.Count - 1;
        if (listSortedByUserNickNames.Count < 1 || listSortedByUserNickNames[0].CompareTo(user) == 1)
            return 0;
        while (left <= right)
        {
            int middle = (left + right) / 2;
            if (user.CompareTo(listSortedByUserNickNames[middle]) == 0)
                return middle;
            else if(user.CompareTo(listSortedByUserNickNames[middle]) == -1)
                right = middle - 1;
            else
                left = middle + 1;
        }
        // After the loop left equals right + 1, so this gives left. Example: [b, d] with c
        // inserted ends with left 1 and right 0, giving slot 1.
        return (left + right) / 2 + 1;
    }

    public struct Data : IComparable<Data>
    {
        public long UserID;
        public string UserName;

        public Data(long userId, string userName)
        {
            UserID = userId;
            UserName = userName;
        }

        /// <summary>
        /// Compares character codes over the shared length, then puts the shorter name first, and
        /// returns only -1, 0 or 1, which the insertion search tests directly. Example: ab against
        /// abc gives -1.
        /// </summary>
        public int CompareTo(Data other)
        {
            bool otherLonger = (UserName.Length > other.UserName.Length);
            for (int i = 0; i < (otherLonger ? other.UserName.Length : UserName.Length); i++)
            {
                if (UserName[i] > other.UserName[i])
                    return 1;
                else if (UserName[i] < other.UserName[i])
                    return -1;
            }
            if (UserName.Length > other.UserName.Length)
                return 1;
            else if (UserName.Length < other.UserName.Length)
                return -1;
            else
                return 0;
        }
    }
}
