using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	/// <summary>
	/// A last-in first-out stack behind a lock.
	/// </summary>
	public class ThreadedStack<T>
	{
		private readonly Stack<T> stack;

		public ThreadedStack(int capacity)
		{
			stack = new Stack<T>(capacity);
		}

		public void Push(T item)
		{
			lock (stack)
			{
				stack.Push(item);
			}
		}

		public bool TryPop(out T item)
		{
			lock (stack)
			{
				return stack.TryPop(out item);
			}
		}
	}
}
