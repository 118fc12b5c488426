// Stand-in for Unity's UnityEngine.SceneManagement.SceneManager: scenes load by name as empty scenes, on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        internal sealed class Data
        {
            internal int handle;
            internal string name;
            internal bool loaded;
        }

        static readonly List<Data> scenes = new List<Data>();
        static int lastHandle;

        static SceneManager()
        {
            Reset();
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static int ActiveHandle { get; private set; }

        internal static Data Find(int handle) => scenes.Find(s => s.handle == handle);

        public static Scene GetSceneByName(string name)
        {
            Data d = scenes.Find(s => s.name == name);
            return new Scene(d?.handle ?? 0);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // Any name is accepted and registered at once, not loaded until the next Step; Unity
            // refuses a scene that is missing from the build settings.
            Data d = new Data { handle = ++lastHandle, name = sceneName };
            scenes.Add(d);
            return Loop.NextFrame(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (Data other in scenes.ToArray())
                    {
                        if (other != d)
                        {
                            Unload(other);
                        }
                    }
                    ActiveHandle = d.handle;
                }
                d.loaded = true;
                sceneLoaded?.Invoke(new Scene(d.handle), mode);
            });
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Data d = scenes.Find(s => s.name == sceneName);
            if (d == null)
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            if (scenes.Count == 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + sceneName + ", is not supported.");
                return null;
            }
            return Loop.NextFrame(() => Unload(d));
        }

        static void Unload(Data d)
        {
            if (!scenes.Remove(d))
            {
                return;
            }
            foreach (GameObject go in new Scene(d.handle).GetRootGameObjects())
            {
                Loop.DestroyNow(go);
            }
            if (ActiveHandle == d.handle)
            {
                ActiveHandle = scenes.Count > 0 ? scenes[0].handle : 0;
            }
            d.loaded = false;
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }

        internal static void Reset()
        {
            scenes.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            scenes.Add(new Data { handle = ++lastHandle, name = "", loaded = true });
            ActiveHandle = lastHandle;
        }
    }
}
