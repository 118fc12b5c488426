// Stand-in for Unity's UnityEngine.Font: a named font; the OS font list is read from this machine's font folders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The size is ignored.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);

        public static string[] GetPathsToOSFonts()
        {
            List<string> paths = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only these Linux folders are searched, so other systems get an empty list, unlike
            // Unity.
            foreach (string dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts") })
            {
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext == ".ttf" || ext == ".otf" || ext == ".ttc")
                        {
                            paths.Add(file);
                        }
                    }
                }
            }
            return paths.ToArray();
        }
    }
}
