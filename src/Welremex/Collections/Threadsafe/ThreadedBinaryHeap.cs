/*
 * Wraps a BinaryHeap so each call runs while holding a lock on the inner heap, letting several
 * threads add, peek and extract entries.
 */
using System;

namespace Welremex.Collections.Threadsafe
{
	/// <summary>
	/// A BinaryHeap behind a lock.
	/// </summary>
	public class ThreadedBinaryHeap<K, V>
	{
		private readonly BinaryHeap<K, V> heap;

		public ThreadedBinaryHeap(int capacity, Comparison<K> comparison)
		{
			heap = new BinaryHeap<K, V>(capacity, comparison);
		}

		public void Add(K key, V value)
		{
			lock (heap)
			{
				heap.Add(key, value);
			}
		}

		public bool TryPeekMinKey(out K key)
		{
			lock (heap)
			{
				// The count check and the peek share one lock, so another thread cannot empty the
				// heap between them.
				if (heap.Count == 0)
				{
					key = default;
					return false;
				}
				key = heap.PeekMinKey();
				return true;
			}
		}

		public V ExtractValueMin()
		{
			lock (heap)
			{
				return heap.ExtractValueMin();
			}
		}

		public void Clear()
		{
			lock (heap)
			{
				heap.Clear();
			}
		}
	}
}
