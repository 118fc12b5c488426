/*
 * Routes work between threads: any thread can queue actions to run on the main thread, either on
 * the next ExecuteMainThread call or after a delay in seconds, and can push work to the thread
 * pool with exceptions logged. SetMainThread records the thread that IsMainThread compares
 * against; until it is called IsMainThread is false on every thread. ExecuteMainThread drains both
 * queues and is meant to be called regularly from the main thread.
 */
using Welremex;
using Welremex.Collections.Threadsafe;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

public static class ThreadManager
{
    [Conditional("UNITY_ASSERTIONS")]
    public static void BeginSampleMainThread(string sample) {
        // The result is discarded, and the whole call is removed unless UNITY_ASSERTIONS is
        // defined.
        bool isMainThread = ThreadManager.IsMainThread;
    }

    [Conditional("UNITY_ASSERTIONS")]
    public static void EndSampleMainThread() {
        bool isMainThread = ThreadManager.IsMainThread;
    }

    public static bool IsMainThread {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get {
            return (object)Thread.CurrentThread == (object)mainThread;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("UNITY_ASSERTIONS")]
    public static void AssertIsMainThread() {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InvokeOnMainThread(Action action, double secondsTillInvoke) {
        if (!(action == null)) {
            // The key is an absolute time: a 2.0 s delay requested at 10.0 s gets key 12.0 and
            // runs on the first ExecuteMainThread call whose time is past 12.0. Null actions are
            // dropped.
            actionsFuture.Add(Time.SecondsSinceStartDouble + secondsTillInvoke, action);
        }
    }

    public static void QueueUserWorkItem(Action action) {
        // The exception is caught and logged inside the work item, so a failing action never
        // escapes onto a thread-pool thread.
        ThreadPool.QueueUserWorkItem(obj => {
            try {
                action.Invoke();
            } catch (System.Exception e) {
                Log.WriteException("Error in ThreadPool item:", e);
            }
        });
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InvokeOnMainThread(Action action) {
        if (!(action == null)) {
            actionsThisFrame.Enqueue(action);
        }
    }

    public static void SetMainThread()
    {
        mainThread = Thread.CurrentThread;
    }

    public static void Clear()
    {
        actionsFuture.Clear();
        // Dequeues and discards every pending action.
        while (actionsThisFrame.TryDequeue(out Action action)) { }
    }

    public static void ExecuteMainThread()
    {
        double now = Time.SecondsSinceStartDouble;
        // Due actions run in order of their time keys. A key equal to now waits for a later call,
        // because the comparison is strict.
        while (actionsFuture.TryPeekMinKey(out double time) && time < now)
        {
            actionsFuture.ExtractValueMin()();
        }
        // Nothing catches exceptions here, so an action that throws stops the drain and the
        // remaining actions wait for the next call.
        while (actionsThisFrame.TryDequeue(out Action action))
        {
            action();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Sleep(int ms) {
        Thread.Sleep(ms);
    }

    private static Thread mainThread;

    private static ThreadedBinaryHeap<double, Action> actionsFuture = new ThreadedBinaryHeap<double, Action>(32, null);
    private static ThreadedQueue<Action> actionsThisFrame = new ThreadedQueue<Action>(4);
}
