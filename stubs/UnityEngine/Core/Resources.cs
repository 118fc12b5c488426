// Stand-in for Unity's UnityEngine.Resources: there are no packed assets; Load gives a blank placeholder named after the path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Load never reads assets, and LoadAll always gives an empty array. Load makes a placeholder
    /// named after the last path segment and caches it per path and type, where Unity returns null
    /// for a missing asset.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out Object found) && found)
            {
                return (T)found;
            }
            string name = path.Substring(path.LastIndexOf('/') + 1);
            Object placeholder;
            if (typeof(T) == typeof(GameObject))
            {
                placeholder = new GameObject(name, true, typeof(Transform));
            }
            else if (typeof(T) == typeof(Texture2D))
            {
                placeholder = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            }
            else if (typeof(T) == typeof(Material))
            {
                placeholder = new Material(Shader.Find("Standard"));
            }
            else
            {
                placeholder = (Object)Activator.CreateInstance(typeof(T), true);
            }
            placeholder.name = name;
            loaded[(path, typeof(T))] = placeholder;
            return (T)placeholder;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (KeyValuePair<Object, object> entry in Object.all)
            {
                if (entry.Key is T t && !t.destroyed)
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        internal static void Reset() => loaded.Clear();
    }
}
