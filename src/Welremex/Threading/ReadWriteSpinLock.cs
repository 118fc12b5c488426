/*
 * Packs a reader/writer spin lock into one int: bit 30 flags a writer and the low 30 bits count
 * readers. Readers enter by CAS-incrementing the count while the writer bit is clear. A writer
 * first CAS-sets the bit, which blocks new readers, then spins until the count drains to zero.
 * Contended entries fall into spinning loops that throw a TimeoutException after about 2.5
 * seconds. The struct holds its state inline, so it must be used through a field or ref, because a
 * copy is a separate lock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Welremex.Threading
{
	public struct ReadWriteSpinLock
	{
		const uint TIMEOUT_MS = 2500;

		/// <summary>
		/// The low 30 bits count readers, up to 2^30-1. Bit 30 on its own marks a writer that holds
		/// the lock or is waiting to.
		/// </summary>
		private const int ReaderCountMask = (1 << 30) - 1;
		private const int WriterCountMask = 1 << 30;

		private int state;

		public bool IsLockedReader
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return state > 0 && state < WriterCountMask; }
		}

		public bool IsLockedWriter
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return state >= WriterCountMask; }
		}

		public bool IsLocked
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return state != 0; }
		}

		[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
		public void AssertIsLocked()
		{
		}

		[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
		public void AssertIsLockedWriter()
		{
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterReader()
		{
			var current = state;
			// Fast path: a single CAS attempt. A set writer bit or a lost race falls through to
			// the spinning loop.
			if (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current + 1, current) != current)
			{
				EnterReaderSpinning();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterWriter()
		{
			var current = state;
			if (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current | WriterCountMask, current) != current)
			{
				EnterWriterLoop();
			}

			// we have to wait until the reader count is 0
			var spinWait = new SpinWait();
			// Once the writer bit is set, no new reader can enter, so state equals the mask
			// exactly when the reader count has reached 0.
			while (state != WriterCountMask)
			{
				spinWait.SpinOnce();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitReader()
		{
			// Retries until the decrement lands on an unchanged value, so updates made by
			// concurrent readers are not lost.
			for (var current = state; Interlocked.CompareExchange(ref state, current - 1, current) != current; current = state)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitWriter()
		{
			for (var current = state; Interlocked.CompareExchange(ref state, 0, current) != current; current = state)
			{
			}
		}

		void EnterReaderSpinning()
		{
			var spinWait = new SpinWait();
			var startTime = (uint)Environment.TickCount;
			var current = state;
			while (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current + 1, current) != current)
			{
				// The clock is read only once spinning would start yielding. The uint subtraction
				// keeps the elapsed time correct across TickCount wraparound.
				if (spinWait.NextSpinWillYield && (uint)(Environment.TickCount - startTime) > TIMEOUT_MS)
				{
					throw new TimeoutException("Locking took too long; probably deadlocking!");
				}

				spinWait.SpinOnce();
				current = state;
			}
		}

		void EnterWriterLoop()
		{
			var spinWait = new SpinWait();
			var startTime = (uint)Environment.TickCount;
			var current = state;
			while (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current | WriterCountMask, current) != current)
			{
				if (spinWait.NextSpinWillYield && (uint)(Environment.TickCount - startTime) > TIMEOUT_MS)
				{
					throw new TimeoutException("Locking took too long; probably deadlocking!");
				}

				spinWait.SpinOnce();
				current = state;
			}
		}
	}
}
