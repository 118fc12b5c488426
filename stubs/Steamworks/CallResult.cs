// Stand-in for Steamworks.NET's CallResult<T>: waits on one SteamAPICall_t and gets its result from SteamAPI.RunCallbacks.
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
        private static ulong lastCall;
        private SteamAPICall_t call = SteamAPICall_t.Invalid;
        private APIDispatchDelegate func;

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T> { func = func };
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
                this.func = func;
            call = hAPICall;
            lock (waiting)
                if (!waiting.Contains(this))
                    waiting.Add(this);
        }

        public bool IsActive() => call != SteamAPICall_t.Invalid;

        public void Cancel()
        {
            call = SteamAPICall_t.Invalid;
            lock (waiting)
                waiting.Remove(this);
        }

        public void Dispose() => Cancel();

        /// <summary>Starts a call whose result is handed to the CallResults set on it at the next RunCallbacks.</summary>
        internal static SteamAPICall_t Post(T result)
        {
            SteamAPICall_t handle = new SteamAPICall_t(++lastCall);
            SteamAPI.Post(() =>
            {
                List<CallResult<T>> done;
                lock (waiting)
                    done = waiting.FindAll(c => c.call == handle);
                foreach (CallResult<T> c in done)
                {
                    c.Cancel();
                    // This stub always passes false for bIOFailure, while Steamworks.NET passes
                    // true when Steam reports that the call failed.
                    c.func?.Invoke(result, false);
                }
            });
            return handle;
        }
    }
}
