using System;
using System.Collections.Generic;
using UnityEngine;
using Welremex.Collections.Threadsafe;
using Welremex.Threading;
using Vector3Int = Welremex.Vector3Int;

namespace Lighting
{
    /// <summary>
    /// Keeps the lighting transparency of every loaded block (0 stops light, 255 lets it through)
    /// and flood-fills light volumes on its own thread. A volume is the 32x32x32 blocks around the
    /// light's block, starting 16 below it on each axis; finished volumes are handed to their
    /// lights in OnLateUpdate.
    /// </summary>
    public class LightProcessingThread : IDisposable
    {
        public const int VOLUME_SIZE = 32;

        /// <summary>
        /// Chunk loads, unloads and block changes, applied on the thread in the order they came.
        /// </summary>
        readonly ThreadedQueue<Action> worldChanges = new ThreadedQueue<Action>(16);
        readonly ThreadedQueue<(LightInstance light, Vector3Int voxel)> lightJobs = new ThreadedQueue<(LightInstance, Vector3Int)>(16);
        readonly ThreadedQueue<(LightInstance light, Color32[] volume, Vector3Int voxel)> finished = new ThreadedQueue<(LightInstance, Color32[], Vector3Int)>(16);

        /// <summary>
        /// Only the thread touches these.
        /// </summary>
        readonly Dictionary<Vector3Int, byte[]> transparencyByChunk = new Dictionary<Vector3Int, byte[]>();
        readonly byte[] transparency = new byte[VOLUME_SIZE * VOLUME_SIZE * VOLUME_SIZE];
        readonly float[] lightValues = new float[VOLUME_SIZE * VOLUME_SIZE * VOLUME_SIZE];
        readonly Queue<int> spread = new Queue<int>();

        readonly ThreadSafeQuitWrapper thread;

        public LightProcessingThread()
        {
            thread = new ThreadSafeQuitWrapper("LightProcessing", Run, ThreadSafeQuitWrapper.EQuitType.Manual, System.Threading.ThreadPriority.BelowNormal);
        }

        public void QueueBlockUpdate(Vector3Int position, ushort type)
        {
            byte value = ItemTypesClient.LightingTransparency[type];
            Enqueue(delegate
            {
                if (transparencyByChunk.TryGetValue(position.ToChunk(), out byte[] data))
                    data[Index(position)] = value;
            });
        }

        /// <summary>
        /// Copies the chunk's transparency at once, from the calling thread.
        /// </summary>
        public void QueueChunkLoad(Chunk chunk)
        {
            Vector3Int chunkPosition = chunk.ChunkPosition;
            byte[] data = new byte[4096];
            chunk.MapTypes(ItemTypesClient.LightingTransparency, data);
            Enqueue(delegate { transparencyByChunk[chunkPosition] = data; });
        }

        public void QueueChunkUnload(Vector3Int chunkPosition)
        {
            Enqueue(delegate { transparencyByChunk.Remove(chunkPosition); });
        }

        /// <summary>
        /// Computes the light's volume as if it stood at voxel.
        /// </summary>
        public void QueueLight(LightInstance light, Vector3Int voxel)
        {
            lightJobs.Enqueue((light, voxel));
            thread.AutoResetEvent.Set();
        }

        /// <summary>
        /// Main thread: gives the finished volumes to their lights.
        /// </summary>
        public void OnLateUpdate()
        {
            while (finished.TryDequeue(out var result))
                result.light.ApplyVolume(result.volume, result.voxel);
        }

        public void Dispose()
        {
            thread.Join();
        }

        void Enqueue(Action change)
        {
            worldChanges.Enqueue(change);
            thread.AutoResetEvent.Set();
        }

        static int Index(Vector3Int position)
        {
            return (position.x & 15) * 256 + (position.y & 15) * 16 + (position.z & 15);
        }

        bool Run(ThreadSafeQuitWrapper wrapper)
        {
            // World changes go first, so each volume sees every change queued before it.
            while (worldChanges.TryDequeue(out Action change))
                change();

            if (lightJobs.TryDequeue(out var job))
            {
                finished.Enqueue((job.light, Calculate(job.light.Settings, job.voxel), job.voxel));
                return true;
            }

            wrapper.AutoResetEvent.WaitOne(500);
            return true;
        }

        /// <summary>
        /// Light starts at the injection points (at StartValue, in opaque blocks only when allowed)
        /// and loses 1 per step, scaled by the transparency of the block it enters; opaque blocks
        /// are lit but pass nothing on. The value over the radius gives each block's brightness.
        /// </summary>
        Color32[] Calculate(IBlockTypeLightSettings settings, Vector3Int voxel)
        {
            const int half = VOLUME_SIZE / 2;
            Vector3Int corner = voxel - new Vector3Int(half, half, half);
            for (int i = 0; i < transparency.Length; i++)
            {
                Vector3Int position = corner.Add(i % VOLUME_SIZE, (i / VOLUME_SIZE) % VOLUME_SIZE, i / (VOLUME_SIZE * VOLUME_SIZE));
                transparency[i] = position.y >= 0 && transparencyByChunk.TryGetValue(position.ToChunk(), out byte[] data) ? data[Index(position)] : (byte)0;
            }
            Array.Clear(lightValues, 0, lightValues.Length);

            foreach (BlockTypeLightSettingsMerged.InjectionPoint point in GetInjectionPoints(settings))
            {
                int x = point.OffsetX + half, y = point.OffsetY + half, z = point.OffsetZ + half;
                if (x < 0 || y < 0 || z < 0 || x >= VOLUME_SIZE || y >= VOLUME_SIZE || z >= VOLUME_SIZE)
                    continue;
                int index = x + y * VOLUME_SIZE + z * VOLUME_SIZE * VOLUME_SIZE;
                if ((transparency[index] == 0 && !point.InjectEvenIfOpaque) || point.StartValue <= lightValues[index])
                    continue;
                lightValues[index] = point.StartValue;
                spread.Enqueue(index);
            }

            while (spread.Count > 0)
            {
                int index = spread.Dequeue();
                float value = lightValues[index] - 1f;
                if (value <= 0f)
                    continue;
                int x = index % VOLUME_SIZE, y = (index / VOLUME_SIZE) % VOLUME_SIZE, z = index / (VOLUME_SIZE * VOLUME_SIZE);
                for (int side = 0; side < 6; side++)
                {
                    int step = (side & 1) == 0 ? 1 : -1;
                    int axis = side >> 1;
                    int coordinate = (axis == 0 ? x : (axis == 1 ? y : z)) + step;
                    if (coordinate < 0 || coordinate >= VOLUME_SIZE)
                        continue;
                    int next = index + step * (axis == 0 ? 1 : (axis == 1 ? VOLUME_SIZE : VOLUME_SIZE * VOLUME_SIZE));
                    byte passes = transparency[next];
                    float reached = passes == 0 ? value : value * passes / 255f;
                    if (reached <= lightValues[next])
                        continue;
                    lightValues[next] = reached;
                    if (passes != 0)
                        spread.Enqueue(next);
                }
            }

            Color32[] volume = new Color32[lightValues.Length];
            float scale = 255f / Mathf.Max(1, settings.Radius);
            for (int i = 0; i < volume.Length; i++)
            {
                byte brightness = (byte)Mathf.Min(255f, lightValues[i] * scale);
                volume[i] = new Color32(brightness, brightness, brightness, 255);
            }
            return volume;
        }

        static BlockTypeLightSettingsMerged.InjectionPoint[] GetInjectionPoints(IBlockTypeLightSettings settings)
        {
            if (settings is BlockTypeLightSettingsMerged merged)
                return merged.InjectionPoints;
            if (settings is PlayerBody.BlockTypeLightSettingMovable movable)
                return movable.InjectionPoints;
            // Legacy lights shine from their own block.
            return new[] { new BlockTypeLightSettingsMerged.InjectionPoint { StartValue = settings.Radius, InjectEvenIfOpaque = true } };
        }
    }
}
