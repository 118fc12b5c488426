using System;
using System.Threading;

namespace Welremex.Threading
{
	/// <summary>
	/// A named thread that calls its body again and again until the body returns false or Join is
	/// called. Bodies rest on AutoResetEvent, which Join sets so they wake up and see KeepAlive go
	/// false. Automatic wrappers are joined when the application quits; Manual ones by their owner.
	/// </summary>
	public class ThreadSafeQuitWrapper
	{
		public enum EQuitType
		{
			Manual,
			Automatic
		}

		public readonly AutoResetEvent AutoResetEvent = new AutoResetEvent(false);

		private readonly Func<ThreadSafeQuitWrapper, bool> body;
		private readonly Thread thread;
		private volatile bool keepAlive = true;

		public ThreadSafeQuitWrapper(string name, Func<ThreadSafeQuitWrapper, bool> body, EQuitType quitType, ThreadPriority priority)
		{
			this.body = body;
			thread = new Thread(Run) { Name = name, Priority = priority, IsBackground = true };
			if (quitType == EQuitType.Automatic)
			{
				Application.OnQuit(QUIT_PRIORITY, Join, "Joining thread " + name);
			}
			thread.Start();
		}

		/// <summary>
		/// Joined before the log thread (500_000), so their last messages are still written.
		/// </summary>
		private const int QUIT_PRIORITY = 400_000;

		public bool KeepAlive
		{
			get { return keepAlive; }
		}

		private void Run()
		{
			// KeepAlive is read before each pass, so a pass that was running when Join came
			// still gets one more pass to finish its work (the log thread writes what was
			// queued last). A pass that throws is logged and the next one runs: the chunk thread
			// outlives a world disposed under its pass.
			bool alive;
			do
			{
				alive = keepAlive;
				try
				{
					if (!body(this))
						return;
				}
				catch (Exception e)
				{
					Log.WriteException("Exception in thread " + thread.Name + ":", e);
				}
			}
			while (alive);
		}

		/// <summary>
		/// Stops the loop and waits for the thread to end, setting the event until it has.
		/// </summary>
		public void Join()
		{
			keepAlive = false;
			do
			{
				AutoResetEvent.Set();
			}
			while (!thread.Join(10));
		}
	}
}
