// Stand-in for Steamworks.NET's Callback<T>: a registered handler that SteamAPI.RunCallbacks calls for each posted T.
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();
        private DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> callback = new Callback<T> { func = func };
            lock (registered)
                registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            lock (registered)
                registered.Remove(this);
        }

        /// <summary>Queues param for every handler registered when RunCallbacks reaches it.</summary>
        internal static void Post(T param)
        {
            SteamAPI.Post(() =>
            {
                Callback<T>[] now;
                lock (registered)
                    now = registered.ToArray();
                foreach (Callback<T> callback in now)
                    callback.func(param);
            });
        }
    }
}
