// Stand-in for Steamworks.NET's SteamAPI: a local client session (no Steam process); callbacks and call results queue until RunCallbacks.
using System;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>The running session; Init and Shutdown start a fresh one.</summary>
        internal static Session Local = new Session();

        public static bool Init()
        {
            Local = new Session();
            return true;
        }

        /// <summary>Runs what was queued before this call; what those handlers queue runs next time.</summary>
        public static void RunCallbacks()
        {
            for (int n = Local.Pending.Count; n > 0 && Local.Pending.TryDequeue(out Action action); n--)
                action();
        }

        public static void Shutdown()
        {
            Local = new Session();
        }

        internal static void Post(Action action)
        {
            Local.Pending.Enqueue(action);
        }
    }
}
