using System;
using System.Collections.Generic;

namespace Welremex
{
	/// <summary>
	/// Keeps up to a maximum of returned objects for reuse, from any thread. Get makes a new object
	/// when the pool is empty (with the default constructor when no create function is given);
	/// Return runs onReturn first, and onDiscard for objects the full pool does not keep; null is
	/// ignored (TCPWrapper returns its write buffer after it was flushed).
	/// </summary>
	public class ThreadedObjectPool<T>
	{
		private readonly Stack<T> pool = new Stack<T>();
		private readonly Func<T> create;
		private readonly int maximum;
		private readonly Action<T> onReturn;
		private readonly Action<T> onDiscard;

		public ThreadedObjectPool(Func<T> create, int maximum, Action<T> onReturn, Action<T> onDiscard = null)
		{
			this.create = create;
			this.maximum = maximum;
			this.onReturn = onReturn;
			this.onDiscard = onDiscard;
		}

		public T Get()
		{
			lock (pool)
			{
				if (pool.TryPop(out T item))
				{
					return item;
				}
			}
			return create != null ? create() : Activator.CreateInstance<T>();
		}

		public void Return(T item)
		{
			if (item == null)
			{
				return;
			}
			onReturn?.Invoke(item);
			lock (pool)
			{
				if (pool.Count < maximum)
				{
					pool.Push(item);
					return;
				}
			}
			onDiscard?.Invoke(item);
		}
	}
}
