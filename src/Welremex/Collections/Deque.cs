using System;

namespace Welremex.Collections
{
	/// <summary>
	/// A ring buffer list: adding at the back and removing at the front are cheap, and every entry
	/// can be reached by index and by reference.
	/// </summary>
	public class Deque<T>
	{
		private T[] items = Array.Empty<T>();
		private int head;
		private int count;

		public int Count
		{
			get { return count; }
		}

		public T this[int index]
		{
			get { return GetAt(index); }
		}

		public ref T GetAt(int index)
		{
			return ref items[(head + index) % items.Length];
		}

		public void EnsureCapacity(int capacity)
		{
			if (capacity > items.Length)
			{
				T[] newItems = new T[capacity];
				for (int i = 0; i < count; i++)
				{
					newItems[i] = GetAt(i);
				}
				items = newItems;
				head = 0;
			}
		}

		public void Enqueue(T item)
		{
			if (count == items.Length)
			{
				EnsureCapacity(System.Math.Max(4, count * 2));
			}
			count++;
			GetAt(count - 1) = item;
		}

		/// <summary>
		/// Removes the entry and closes the gap from the nearer end, so later entries move down one
		/// index.
		/// </summary>
		public void RemoveAt(int index)
		{
			if (index < count / 2)
			{
				for (int i = index; i > 0; i--)
				{
					GetAt(i) = GetAt(i - 1);
				}
				GetAt(0) = default;
				head = (head + 1) % items.Length;
			}
			else
			{
				for (int i = index; i < count - 1; i++)
				{
					GetAt(i) = GetAt(i + 1);
				}
				GetAt(count - 1) = default;
			}
			count--;
		}

		/// <summary>
		/// clearArray false keeps the old references in the array.
		/// </summary>
		public void Clear(bool clearArray)
		{
			if (clearArray)
			{
				Array.Clear(items);
			}
			head = 0;
			count = 0;
		}
	}
}
