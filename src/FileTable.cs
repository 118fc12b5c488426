using System;
using System.Collections.Generic;
using System.IO;
using Scenes.ConnectionScreen;
using Shared;
using UnityEngine;
using Welremex;
using Welremex.Helpers;

/// <summary>
/// The server's files for this world (textures, icons, meshes), looked up by the path the server
/// lists them under. The server sends the table, then every file in parts. A file whose copy is
/// already in gamedata/cache/ (named by the file's key) is read from there at once, so loading
/// does not wait for its parts, which are then ignored; the others are stored there when
/// complete.
/// Table: [VarInt partSize][VarInt count], per file [String path][U8 ECachedFileType][String key]
/// [VarInt size]. Part: [VarInt file index in the table][VarInt offset][VarInt length][bytes];
/// a file comes in max(1, size / partSize rounded up) parts.
/// </summary>
public class FileTable : IDisposable
{
    public const string CACHE_DIRECTORY = "gamedata/cache/";

    class Entry
    {
        public ECachedFileType Type;
        public string Key;
        public byte[] Data;
        public int Received;
        public bool Done;
        public bool Cached;
    }

    readonly List<Entry> entries = new List<Entry>();
    readonly Dictionary<string, Entry> entriesByPath = new Dictionary<string, Entry>();

    /// <summary>
    /// Reads the table; each file is one connecting-screen job, completed once its data is in.
    /// </summary>
    public void Initialize(ByteReader reader)
    {
        int partSize = reader.ReadVariableInt();
        int count = reader.ReadVariableInt();
        for (int i = 0; i < count; i++)
        {
            string path = reader.ReadString();
            Entry entry = new Entry
            {
                Type = (ECachedFileType)reader.ReadU8(),
                Key = reader.ReadString(),
                Data = new byte[reader.ReadVariableInt()]
            };
            entries.Add(entry);
            entriesByPath[path] = entry;
            ConnectionScreenManager.AddJobsToDo(1);

            string cachePath = CACHE_DIRECTORY + entry.Key;
            if (File.Exists(cachePath) && new FileInfo(cachePath).Length == entry.Data.Length)
            {
                entry.Cached = true;
                Action read = delegate
                {
                    entry.Data = File.ReadAllBytes(cachePath);
                    Complete(entry);
                };
                // Without a connecting screen there is no queue to wait in.
                if (!ConnectionScreenManager.AddFileTableAction(read))
                    read();
            }
            else
            {
                ConnectionScreenManager.TotalPackets += System.Math.Max(1, (entry.Data.Length + partSize - 1) / partSize);
            }
        }
    }

    public void ReceiveFilePart(ByteReader reader)
    {
        Entry entry = entries[reader.ReadVariableInt()];
        int offset = reader.ReadVariableInt();
        int length = reader.ReadVariableInt();
        if (entry.Done || entry.Cached)
            return;

        reader.ReadBytes(entry.Data, offset, length);
        entry.Received += length;
        ConnectionScreenManager.ReceivedPackets++;
        if (entry.Received == entry.Data.Length)
        {
            string cachePath = CACHE_DIRECTORY + entry.Key;
            IOHelper.CreateDirectoryFromFile(cachePath);
            File.WriteAllBytes(cachePath, entry.Data);
            Complete(entry);
        }
    }

    static void Complete(Entry entry)
    {
        entry.Done = true;
        ConnectionScreenManager.AddJobsCompleted(1);
    }

    /// <summary>
    /// Gives the file's bytes (T = byte[]) or a new texture decoded from them (T = Texture2D,
    /// linear for the *Linear file types), which the caller owns. False for unknown or incomplete
    /// files, other types and undecodable images.
    /// </summary>
    public bool TryGetByPath<T>(string path, out T result)
    {
        result = default(T);
        if (!entriesByPath.TryGetValue(path, out Entry entry) || !entry.Done)
            return false;

        if (typeof(T) == typeof(byte[]))
        {
            result = (T)(object)entry.Data;
            return true;
        }
        if (typeof(T) == typeof(Texture2D))
        {
            bool linear = entry.Type == ECachedFileType.BlockTextureLinear || entry.Type == ECachedFileType.NPCTextureLinear;
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = path };
            if (!texture.LoadImage(entry.Data))
            {
                UnityEngine.Object.Destroy(texture);
                return false;
            }
            result = (T)(object)texture;
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        entries.Clear();
        entriesByPath.Clear();
    }
}
