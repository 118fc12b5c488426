using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	/// <summary>
	/// A first-in first-out queue behind a lock, for handing items from one thread to another.
	/// </summary>
	public class ThreadedQueue<T>
	{
		private readonly Queue<T> queue;

		public ThreadedQueue(int capacity)
		{
			queue = new Queue<T>(capacity);
		}

		public int Count
		{
			get { lock (queue) { return queue.Count; } }
		}

		public void Enqueue(T item)
		{
			lock (queue)
			{
				queue.Enqueue(item);
			}
		}

		public bool TryDequeue(out T item)
		{
			lock (queue)
			{
				return queue.TryDequeue(out item);
			}
		}

		public void Clear()
		{
			lock (queue)
			{
				queue.Clear();
			}
		}
	}
}
