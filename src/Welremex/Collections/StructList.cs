using System;

namespace Welremex.Collections
{
	/// <summary>
	/// A growable list kept in a struct over a plain array. The default value holds no array yet;
	/// it counts as empty, so Count and Clear work on it, and the first Add allocates.
	/// </summary>
	public struct StructList<T>
	{
		private T[] items;
		private int count;

		public StructList(int capacity)
		{
			items = new T[capacity];
			count = 0;
		}

		public bool IsAllocated
		{
			get { return items != null; }
		}

		public int Count
		{
			get { return count; }
		}

		public T this[int index]
		{
			get { return items[index]; }
			set { items[index] = value; }
		}

		public ref T GetAt(int index)
		{
			return ref items[index];
		}

		public void Add(T item)
		{
			if (items == null || count == items.Length)
			{
				Array.Resize(ref items, System.Math.Max(4, count * 2));
			}
			items[count++] = item;
		}

		public void Clear()
		{
			if (items != null)
			{
				Array.Clear(items, 0, count);
			}
			count = 0;
		}

		public void Sort(Comparison<T> comparison)
		{
			if (count > 1)
			{
				items.AsSpan(0, count).Sort(comparison);
			}
		}

		/// <summary>
		/// The backing array itself; only the first Count entries are in use.
		/// </summary>
		public T[] GetArrayUnsafe()
		{
			return items;
		}
	}
}
