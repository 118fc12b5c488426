using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// Unique items in one array, kept sorted and found by binary search, with access by index.
	/// String items sort ordinally unless a comparer is given.
	/// </summary>
	public class SortedSet<T>
	{
		private static readonly IComparer<T> DefaultComparer = typeof(T) == typeof(string) ? (IComparer<T>)(object)StringComparer.Ordinal : Comparer<T>.Default;

		private readonly IComparer<T> comparer;
		private T[] items;
		private int count;

		public SortedSet(int capacity, IComparer<T> comparer = null)
		{
			this.comparer = comparer ?? DefaultComparer;
			items = new T[capacity];
		}

		public int Count
		{
			get { return count; }
		}

		public T this[int index]
		{
			get { return items[index]; }
		}

		public bool Contains(T item)
		{
			return Array.BinarySearch(items, 0, count, item, comparer) >= 0;
		}

		/// <summary>
		/// Adds the item unless it is present; returns whether it was added.
		/// </summary>
		public bool AddIfUnique(T item)
		{
			int index = Array.BinarySearch(items, 0, count, item, comparer);
			if (index >= 0)
			{
				return false;
			}
			index = ~index;
			if (count == items.Length)
			{
				Array.Resize(ref items, System.Math.Max(4, count * 2));
			}
			Array.Copy(items, index, items, index + 1, count - index);
			items[index] = item;
			count++;
			return true;
		}

		/// <summary>
		/// clearArray false keeps the old references in the array, which is cheaper when the set is
		/// refilled right away.
		/// </summary>
		public void Clear(bool clearArray = true)
		{
			if (clearArray)
			{
				Array.Clear(items, 0, count);
			}
			count = 0;
		}
	}
}
