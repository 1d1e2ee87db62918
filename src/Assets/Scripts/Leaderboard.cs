/*
 * Ranks users by accumulated rating through two views over the same Node objects. A List kept in
 * ascending user ID serves binary-search lookup, and a private doubly linked list keeps ascending
 * rating order. AddRatting finds or creates a user's node, adds to its rating, then moves it to
 * its place in the linked list. Enumeration walks that list from Last back to First, so callers
 * get the highest rating first. Remove and Clear change both views so they keep holding the same
 * nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Leaderboard : IEnumerable<Leaderboard.Node>
{
	public int Count { get { return listSortedByRatting.Count; } }


	private List<Node> listSortedByUserIDs;
	private LinkedList listSortedByRatting;

	public Leaderboard()
	{
		listSortedByUserIDs = new List<Node>();
		listSortedByRatting = new LinkedList();
	}

	/// <summary>
	/// A new node starts at rating 0 at the linked list's tail, and AddRatting re-sorts it right
	/// after.
	/// </summary>
	private Node Add(long userid)
	{
		Node node = new Node(userid);

		// Keeps the ID list ascending, which FindByUserID's binary search requires.
		listSortedByUserIDs.Insert(GetIndexForSortedAdding(userid), node);
		listSortedByRatting.Add(node);

		return node;
	}

	public void AddRatting(long userid, int value)
	{
		// Creates a node only when none exists, so each user ID has one node.
		Node node = FindByUserID(userid) ?? Add(userid);

		// The rating changes before SortWhere so the move uses the new value.
		node.ratting += value;
		listSortedByRatting.SortWhere(userid);
	}
	public void Remove(long userid)
	{
		Node node = FindByUserID(userid);
		if (node == null) return;

		listSortedByUserIDs.Remove(node);
		// The linked list finds its entry by scanning user IDs.
		listSortedByRatting.Remove(userid);
	}
	public int GetRatting(long userid)
	{
		// Unknown users read as 0.
		return FindByUserID(userid)?.ratting ?? 0;
	}

	public void Clear()
	{
		listSortedByUserIDs.Clear();
		listSortedByRatting.Clear();
	}

	public class Node
	{
		public long UserID { get; }
		/// <summary>
		/// Changing this field directly skips the re-sort that AddRatting performs.
		/// </summary>
		public int ratting;

		public Node(long userid)
		{
			UserID = userid;
		}

		public override string ToString()
		{
			return $"{UserID}-{ratting}";
		}
	}

	private Node FindByUserID(long userid)
	{
		int left = 0;
		int right = listSortedByUserIDs.Count - 1;

		while (left <= right)
		{
			int mid = (left + right) / 2;

			if (userid == listSortedByUserIDs[mid].UserID) return listSortedByUserIDs[mid];

			if (userid < listSortedByUserIDs[mid].UserID) right = mid - 1;
			else left = mid + 1;
		}

		return null;
	}
	/// <summary>
	/// Returns where userid belongs in the ascending ID list, or the index of an equal ID.
	/// </summary>
	private int GetIndexForSortedAdding(long userid)
	{
		int left = 0;
		int right = listSortedByUserIDs.Count - 1;

		// Covers an empty list or an ID below the first one. The formula at the end would give 1
		// there, because C# integer division turns (0 + -1)/2 into 0.
		if (listSortedByUserIDs.Count < 1 || listSortedByUserIDs[0].UserID > userid) return 0;

		while (left <= right)
		{
			int mid = (left + right) / 2;

			if (userid == listSortedByUserIDs[mid].UserID) return mid;

			if (userid < listSortedByUserIDs[mid].UserID) right = mid - 1;
			else left = mid + 1;
		}

		// After the loop left equals right+1, so this is left. For IDs [2,5,9] and 7, the loop
		// ends at left 2 and right 1, giving 2, just before 9.
		return (left + right) / 2 + 1;
	}

	IEnumerator<Node> IEnumerable<Node>.GetEnumerator()
	{
		return ((IEnumerable<Node>)listSortedByRatting).GetEnumerator();
	}
	public IEnumerator GetEnumerator()
	{
		return listSortedByRatting.GetEnumerator();
	}

	/// <summary>
	/// Rating order runs ascending from First to Last.
	/// </summary>
	private class LinkedList : IEnumerable<Leaderboard.Node>
	{
		public Node First { get; private set; }
		public Node Last { get; private set; }
		public int Count { get; private set; }

		public Node Add(Leaderboard.Node value)
		{
			Count++;

			if (First == null) return First = Last = new Node(value, null, null);

			Node node = new Node(value, Last, null);
			Last.next = node;
			Last = node;

			return node;
		}

		/// <summary>
		/// Moves the item just before the first other node whose rating is at least its own. Take
		/// ratings A1, B4, C6 with B raised to 7: no node stops the scan, cur becomes C, and B is
		/// relinked after C as the new Last. Among equal ratings the moved node lands lowest, so it
		/// is enumerated after those already tied.
		/// </summary>
		public void SortWhere(long userid)
		{
			if (Count < 2) return;

			Node item = FindByUserID(userid);
			if (item == null) return;

			Node cur = First;
			while (cur != null && (cur == item || cur.value.ratting < item.value.ratting)) cur = cur.next;
			// cur becomes the node the item should follow; null means the front.
			cur = cur == null ? Last : cur.previous;

			// The item already follows cur, so nothing moves.
			if (item == cur) return;

			if (item.previous != null) item.previous.next = item.next;
			else First = item.next;
			if (item.next != null) item.next.previous = item.previous;
			else Last = item.previous;

			if (cur == null)
			{
				item.next = First;
				// At least one other node remains after unlinking, so First is not null.
				First.previous = item;
				item.previous = null;

				First = item;

				if (item.next == null) Last = item;

				return;
			}

			// Splices the item after cur and moves Last when cur was the tail.
			item.next = cur.next;
			item.previous = cur;
			cur.next = item;
			if (item.next == null) Last = item;
			else item.next.previous = item;
		}

		/// <summary>
		/// Unlinks only from this list; the Leaderboard drops its ID-list entry itself.
		/// </summary>
		public void Remove(long userid)
		{
			Node item = FindByUserID(userid);
			if (item == null) return;

			if (item.previous != null) item.previous.next = item.next;
			else First = item.next;
			if (item.next != null) item.next.previous = item.previous;
			else Last = item.previous;
			Count--;
		}

		/// <summary>
		/// A linear scan, so SortWhere and Remove each cost O(n).
		/// </summary>
		private Node FindByUserID(long userid)
		{
			for (Node cur = First; cur != null; cur = cur.next) if (cur.value.UserID == userid) return cur;

			return null;
		}

		public void Clear()
		{
			First = Last = null;
			Count = 0;
		}

		/// <summary>
		/// Both enumerators start at Last and move backward, giving the highest rating first.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new Enumerator(Last);
		}
		IEnumerator<Leaderboard.Node> IEnumerable<Leaderboard.Node>.GetEnumerator()
		{
			return new Enumerator(Last);
		}

		public class Node
		{
			public Node previous;
			public Leaderboard.Node value;
			public Node next;

			public Node(Leaderboard.Node value, Node previous, Node next)
			{
				this.value = value;
				this.previous = previous;
				this.next = next;
			}

			public override string ToString()
			{
				return value?.ToString();
			}
		}

		private class Enumerator : IEnumerator<Leaderboard.Node>
		{
			Node _last;
			Node _current;
			bool atBegin;

			/// <summary>
			/// atBegin makes the first MoveNext land on Last, and later calls step to previous
			/// until null, so an empty list yields nothing.
			/// </summary>
			public Enumerator(Node last) { _last = last; _current = null; atBegin = true; }

			public void Dispose() { }
			public bool MoveNext()
			{
				if (atBegin)
				{
					atBegin = false;
					_current = _last;
				}
				else
				{
					_current = _current.previous;
				}
				return _current != null;
			}
			public void Reset() { atBegin = true; _current = null; }
			/// <summary>
			/// Before the first MoveNext, or after it returns false, _current is null and this
			/// dereference throws.
			/// </summary>
			public Leaderboard.Node Current => _current.value;
			object IEnumerator.Current => Current;
		}
	}
}
