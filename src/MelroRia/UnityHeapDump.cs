using System;
using System.IO;
using System.Linq;
using System.Text;
using Welremex;
using Welremex.Helpers;
using UnityEngine;

namespace MelroRia
{
    /// <summary>
    /// Writes a snapshot of memory use to debug/: the managed heap size and, per type, how many
    /// engine objects are loaded.
    /// </summary>
    public static class UnityHeapDump
    {
        public static void Create()
        {
            string path = "debug/heapdump_" + Welremex.Time.FullTimeStamp() + ".txt";
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Managed heap bytes: " + GC.GetTotalMemory(false));
            foreach (IGrouping<Type, UnityEngine.Object> group in Resources.FindObjectsOfTypeAll<UnityEngine.Object>().GroupBy(obj => obj.GetType()).OrderByDescending(group => group.Count()))
            {
                builder.AppendLine(group.Count() + "\t" + group.Key.FullName);
            }
            IOHelper.CreateDirectoryFromFile(path);
            File.WriteAllText(path, builder.ToString());
            Log.Write("Wrote memory dump to {0}", path);
        }
    }
}
