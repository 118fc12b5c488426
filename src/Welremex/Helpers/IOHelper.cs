using System;
using System.IO;

namespace Welremex.Helpers
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// Creates the folder that the file path lies in ("a/b/c.txt" and "a/b/" both create a/b).
        /// </summary>
        public static void CreateDirectoryFromFile(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Moves newFile over targetFile, keeping the old target as backupFile; logs and returns
        /// false on failure.
        /// </summary>
        public static bool TrySafeReplaceFile(string newFile, string targetFile, string backupFile)
        {
            try
            {
                if (File.Exists(targetFile))
                {
                    File.Replace(newFile, targetFile, backupFile);
                }
                else
                {
                    File.Move(newFile, targetFile);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException("Error replacing file " + targetFile + ":", e);
                return false;
            }
        }

        /// <summary>
        /// Copies the files of source into target (created if missing), overwriting; with recursive
        /// also every subfolder.
        /// </summary>
        public static void CopyDirectory(DirectoryInfo source, DirectoryInfo target, bool recursive)
        {
            target.Create();
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
            }
            if (recursive)
            {
                foreach (DirectoryInfo directory in source.GetDirectories())
                {
                    CopyDirectory(directory, target.CreateSubdirectory(directory.Name), true);
                }
            }
        }

        /// <summary>
        /// The path relative to baseDirectory, e.g. "/x/mods/a/modInfo.json" from "/x/mods/" gives
        /// "a/modInfo.json".
        /// </summary>
        public static string SimplifyRelativeDirectory(string path, string baseDirectory)
        {
            return Path.GetRelativePath(baseDirectory, path);
        }
    }
}
