// Stand-in for Unity's UnityEngine.Shader: a named shader object and stable property ids, no GPU.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            lock (shaders)
            {
                // Every name yields a shader, created on the first call or after the cached one is
                // destroyed; Unity returns null for an unknown name.
                if (!shaders.TryGetValue(name, out Shader s) || !s)
                {
                    shaders[name] = s = new Shader { name = name };
                }
                return s;
            }
        }

        internal static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public static void EnableKeyword(string keyword)
        {
            lock (globalKeywords)
            {
                globalKeywords.Add(keyword);
            }
        }

        public static void DisableKeyword(string keyword)
        {
            lock (globalKeywords)
            {
                globalKeywords.Remove(keyword);
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    ids[name] = id = ids.Count + 1;
                }
                return id;
            }
        }
    }
}
