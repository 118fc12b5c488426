using System.Threading;

namespace Welremex.Threading
{
	/// <summary>
	/// A plain, non-reentrant spin lock for short sections; the default value is unlocked. Keep it
	/// in a field, never a copy.
	/// </summary>
	public struct SpinLock
	{
		private int locked;

		public void Enter()
		{
			var spinWait = new SpinWait();
			while (Interlocked.CompareExchange(ref locked, 1, 0) != 0)
			{
				spinWait.SpinOnce();
			}
		}

		public void Exit()
		{
			Volatile.Write(ref locked, 0);
		}
	}
}
