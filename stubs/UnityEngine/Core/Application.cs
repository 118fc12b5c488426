// Stand-in for Unity's UnityEngine.Application: a Linux player with log callbacks and Quit ending the frame loop.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Logs print to the console and reach logMessageReceivedThreaded at once. They reach
    /// logMessageReceived directly on the main thread, and from any other thread they are queued
    /// for DispatchQueuedLogs. Quit only sets the loop's flag, and OpenURL opens nothing, unlike
    /// Unity.
    /// </summary>
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static readonly ConcurrentQueue<(string, string, LogType)> queued = new ConcurrentQueue<(string, string, LogType)>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string unityVersion => "2019.4.40f1";
        public static bool isFocused => true;

        public static void Quit() => Loop.quitRequested = true;

        public static void OpenURL(string url)
        {
        }

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : type == LogType.Exception ? type + ": " + condition + "\n" + stackTrace : type + ": " + condition);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Loop.mainThread == null || Loop.mainThread == Thread.CurrentThread)
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            else
            {
                queued.Enqueue((condition, stackTrace, type));
            }
        }

        internal static void DispatchQueuedLogs()
        {
            while (queued.TryDequeue(out (string condition, string stackTrace, LogType type) e))
            {
                logMessageReceived?.Invoke(e.condition, e.stackTrace, e.type);
            }
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            queued.Clear();
            Loop.quitRequested = false;
        }
    }
}
