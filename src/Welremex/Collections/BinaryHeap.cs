/*
 * Keeps keys and values in parallel arrays as a binary min-heap: entry i has its parent at (i - 1)
 * / 2 and children at 2i + 1 and 2i + 2, and no key is smaller than its parent's. Add sifts the
 * new entry up and ExtractValueMin sifts the former last entry down from the root, both moving
 * entries into a hole and writing the carried entry once where it stops.
 */
using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// A min-heap of values by key in two arrays; the smallest key is read and taken first.
	/// </summary>
	public class BinaryHeap<K, V>
	{
		private readonly Comparison<K> comparison;
		private K[] keys;
		private V[] values;
		private int count;

		/// <summary>
		/// A null comparison means the key's default order.
		/// </summary>
		public BinaryHeap(int capacity, Comparison<K> comparison)
		{
			this.comparison = comparison ?? Comparer<K>.Default.Compare;
			keys = new K[capacity];
			values = new V[capacity];
		}

		public int Count
		{
			get { return count; }
		}

		public void Add(K key, V value)
		{
			if (count == keys.Length)
			{
				// Doubling with a floor of 4 lets a heap built with capacity 0 grow.
				int capacity = System.Math.Max(4, count * 2);
				Array.Resize(ref keys, capacity);
				Array.Resize(ref values, capacity);
			}
			int index = count++;
			while (index > 0)
			{
				int parent = (index - 1) >> 1;
				// Stopping on equal keys leaves a newly added tie below the older entry.
				if (comparison(keys[parent], key) <= 0)
				{
					break;
				}
				keys[index] = keys[parent];
				values[index] = values[parent];
				index = parent;
			}
			keys[index] = key;
			values[index] = value;
		}

		public K PeekMinKey()
		{
			return keys[0];
		}

		public V ExtractValueMin()
		{
			V result = values[0];
			count--;
			K key = keys[count];
			V value = values[count];
			// The vacated slot is cleared so the heap holds no extra reference to the moved entry.
			keys[count] = default;
			values[count] = default;
			int index = 0;
			while (true)
			{
				int child = index * 2 + 1;
				if (child >= count)
				{
					break;
				}
				if (child + 1 < count && comparison(keys[child + 1], keys[child]) < 0)
				{
					child++;
				}
				if (comparison(key, keys[child]) <= 0)
				{
					break;
				}
				keys[index] = keys[child];
				values[index] = values[child];
				index = child;
			}
			// When the heap has become empty, the carried entry was the root just taken, so it is
			// not written back.
			if (count > 0)
			{
				keys[index] = key;
				values[index] = value;
			}
			return result;
		}

		public void Clear()
		{
			Array.Clear(keys, 0, count);
			Array.Clear(values, 0, count);
			count = 0;
		}
	}
}
