using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welremex.Collections
{
	/// <summary>
	/// Keys and values in two arrays, kept sorted by key and found by binary search, with direct
	/// access by index. String keys sort ordinally unless a comparer is given.
	/// </summary>
	public class SortedList<K, V> : IEnumerable<KeyValuePair<K, V>>
	{
		private static readonly IComparer<K> DefaultComparer = typeof(K) == typeof(string) ? (IComparer<K>)(object)StringComparer.Ordinal : Comparer<K>.Default;

		private readonly IComparer<K> comparer;
		private K[] keys;
		private V[] values;
		private int count;

		public SortedList(int capacity) : this(capacity, (IComparer<K>)null)
		{
		}

		/// <summary>
		/// A null comparer means the default order. Callers pass a bare null as well as typed ones,
		/// so this overload is the one a bare null picks.
		/// </summary>
		[OverloadResolutionPriority(1)]
		public SortedList(int capacity, IComparer<K> comparer)
		{
			this.comparer = comparer ?? DefaultComparer;
			keys = new K[capacity];
			values = new V[capacity];
		}

		public SortedList(int capacity, Comparison<K> comparison) : this(capacity, comparison == null ? null : Comparer<K>.Create(comparison))
		{
		}

		public int Count
		{
			get { return count; }
		}

		/// <summary>
		/// The backing key array; only the first Count entries are in use.
		/// </summary>
		public K[] KeysRaw
		{
			get { return keys; }
		}

		public V this[K key]
		{
			get
			{
				if (!Contains(key, out int index))
				{
					throw new KeyNotFoundException("Key not found: " + key);
				}
				return values[index];
			}
			set { AddOverride(key, value); }
		}

		public bool Contains(K key)
		{
			return Contains(key, out _);
		}

		public bool ContainsKey(K key)
		{
			return Contains(key, out _);
		}

		/// <summary>
		/// Gives the index of the key, or when it is absent the index where it would be inserted.
		/// </summary>
		public bool Contains(K key, out int index)
		{
			index = Array.BinarySearch(keys, 0, count, key, comparer);
			if (index >= 0)
			{
				return true;
			}
			index = ~index;
			return false;
		}

		public bool TryGetValue(K key, out V value)
		{
			if (Contains(key, out int index))
			{
				value = values[index];
				return true;
			}
			value = default;
			return false;
		}

		public void Add(K key, V value)
		{
			if (Contains(key, out int index))
			{
				throw new ArgumentException("Key already present: " + key);
			}
			Add(key, value, index);
		}

		/// <summary>
		/// Inserts at an index that Contains gave for this key.
		/// </summary>
		public void Add(K key, V value, int index)
		{
			if (count == keys.Length)
			{
				int capacity = System.Math.Max(4, count * 2);
				Array.Resize(ref keys, capacity);
				Array.Resize(ref values, capacity);
			}
			if (index < count)
			{
				Array.Copy(keys, index, keys, index + 1, count - index);
				Array.Copy(values, index, values, index + 1, count - index);
			}
			keys[index] = key;
			values[index] = value;
			count++;
		}

		/// <summary>
		/// Adds the pair, or replaces the value if the key is present.
		/// </summary>
		public void AddOverride(K key, V value)
		{
			if (Contains(key, out int index))
			{
				values[index] = value;
			}
			else
			{
				Add(key, value, index);
			}
		}

		/// <summary>
		/// Adds the pair unless the key is present; returns whether it was added.
		/// </summary>
		public bool AddIfUnique(K key, V value)
		{
			if (Contains(key, out int index))
			{
				return false;
			}
			Add(key, value, index);
			return true;
		}

		public bool Remove(K key)
		{
			if (Contains(key, out int index))
			{
				RemoveAt(index, 1);
				return true;
			}
			return false;
		}

		public void RemoveAt(int index, int amount = 1)
		{
			Array.Copy(keys, index + amount, keys, index, count - index - amount);
			Array.Copy(values, index + amount, values, index, count - index - amount);
			count -= amount;
			Array.Clear(keys, count, amount);
			Array.Clear(values, count, amount);
		}

		public K GetKeyAtIndex(int index)
		{
			return keys[index];
		}

		public V GetValueAtIndex(int index)
		{
			return values[index];
		}

		public void SetValueAtIndex(int index, V value)
		{
			values[index] = value;
		}

		public (K, V) GetAtIndex(int index)
		{
			return (keys[index], values[index]);
		}

		public List<V> CloneValues()
		{
			List<V> list = new List<V>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(values[i]);
			}
			return list;
		}

		/// <summary>
		/// clearArrays false keeps the old references in the arrays, which is cheaper when the list
		/// is refilled right away.
		/// </summary>
		public void Clear(bool clearArrays = true)
		{
			if (clearArrays)
			{
				Array.Clear(keys, 0, count);
				Array.Clear(values, 0, count);
			}
			count = 0;
		}

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
		{
			for (int i = 0; i < count; i++)
			{
				yield return new KeyValuePair<K, V>(keys[i], values[i]);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
