/*
 * Keeps a fixed-size ring buffer of chunks around the viewer and sends chunk and block events to
 * the registered receivers. Chunk origins in block coordinates are divided by the chunk size and
 * masked with wrap, so slots are reused as the box slides. UpdatePosition converts the camera
 * position and calls MoveCenter, which shifts the box one chunk per axis through MoveX, MoveY and
 * MoveZ, or re-targets every newly covered slot on a larger jump. Pending block changes are queued
 * per chunk under a spin lock until they are extracted.
 */
using System;
using Welremex;
using Welremex.Threading;
using Welremex.Collections;
using Meshing;
using Lighting;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using Math = Welremex.Math;

public class World
{
    public interface IWorldUpdateReceiver
    {
        void OnBlockChange(Vector3Int blockPosition, ushort oldType, ushort newType, bool willRemeshChunk);
        void OnChunkDataLoaded(Chunk chunk);
        void OnChunkMeshed(Chunk chunk);
        void OnChunkUnloaded(Chunk chunk);
    }

    public IMeshTracker MeshTracker { get; }
    public ILightingManager LightingManager { get; }
    public IWorldUpdateReceiver[] UpdateReceivers = new IWorldUpdateReceiver[0];

    SpinLock perChunkBlockLock;
    /// <summary>
    /// Holds chunks.x * chunks.y * chunks.z slots, indexed by ChunkToIndex; a slot's chunk is
    /// current only if its ChunkPosition matches.
    /// </summary>
    readonly Chunk[] worldArray;

    /// <summary>
    /// vision is the box half-extent in blocks, center its middle, chunks the slot count per axis
    /// and wrap the mask chunks - 1.
    /// </summary>
    Vector3Int vision, center, chunks, wrap;
    Vector3Int minimumCorner, maximumCorner;

    SortedList<Vector3Int, SortedList<Vector3Byte, ushort>> perChunkBlockUpdates;

    public World(Vector3 position, int drawDistance)
    {
        if (GameManager.Instance.ClientSettings.AdvancedVideo.UseMeshMerging)
            MeshTracker = new MeshTrackerMerger();
        else
            MeshTracker = new MeshTrackerSimple();

        var lightingManager = new LightingManager();
        LightingManager = lightingManager;
        UpdateReceivers = UpdateReceivers.Append(lightingManager);

        perChunkBlockUpdates = new SortedList<Vector3Int, SortedList<Vector3Byte, ushort>>(50);

        // A power of two here makes chunks a power of two for a power-of-two chunk size, so wrap
        // works as a bit mask: 100 becomes 128, and with size 16 that gives 16 chunks per axis and
        // a wrap of 15.
        drawDistance = Mathf.ClosestPowerOfTwo(drawDistance);

        vision = new Vector3Int(drawDistance, drawDistance, drawDistance);
        chunks = (vision / Chunk.xSize) * 2;
        wrap = chunks - Vector3Int.one;

        SetCenter(new Vector3Int(position).ToChunk());

        worldArray = new Chunk[chunks.x * chunks.y * chunks.z];

        for (int x = minimumCorner.x; x < maximumCorner.x; x += Chunk.xSize)
        {
            for (int y = minimumCorner.y; y < maximumCorner.y; y += Chunk.ySize)
            {
                for (int z = minimumCorner.z; z < maximumCorner.z; z += Chunk.zSize)
                {
                    Chunk chunk = new Chunk(x, y, z);
                    worldArray[ChunkToIndex(new Vector3Int(x, y, z))] = chunk;
                }
            }
        }

        ChunkRequests.QueueChunkBox(minimumCorner, maximumCorner);
        // Slots the box never reached, such as y layers cut off by clamping at zero, get an empty
        // Chunk so that no slot is null.
        for (int i = 0; i < worldArray.Length; i++)
            if (worldArray[i] == null)
                worldArray[i] = new Chunk();
    }

    public void TriggerOnChunkDataLoaded(Chunk chunk)
    {
        for (int i = 0; i < UpdateReceivers.Length; i++)
            UpdateReceivers[i].OnChunkDataLoaded(chunk);
    }

    public void TriggerOnChunkMeshed(Chunk chunk)
    {
        for (int i = 0; i < UpdateReceivers.Length; i++)
            UpdateReceivers[i].OnChunkMeshed(chunk);
    }

    public void TriggerOnChunkUnloaded(Chunk chunk)
    {
        perChunkBlockLock.Enter();
        // Pending updates for the chunk are dropped before receivers hear of the unload.
        try { perChunkBlockUpdates.Remove(chunk.ChunkPosition); }
        finally { perChunkBlockLock.Exit(); }

        for (int i = 0; i < UpdateReceivers.Length; i++)
            UpdateReceivers[i].OnChunkUnloaded(chunk);
    }

    public void TriggerOnBlockChange(Vector3Int position, ushort oldType, ushort newType, bool willUpdateMesh)
    {
        for (int i = 0; i < UpdateReceivers.Length; i++)
            UpdateReceivers[i].OnBlockChange(position, oldType, newType, willUpdateMesh);
    }

    /// <summary>
    /// Creates the chunk's list on first use, under the same lock that TryExtractChunkBlockUpdates
    /// uses to remove lists.
    /// </summary>
    public void QueueBlockUpdate(Vector3Int chunkPosition, Vector3Byte localPosition, ushort type)
    {
        perChunkBlockLock.Enter();
        try
        {
            SortedList<Vector3Byte, ushort> updates;
            if (perChunkBlockUpdates.Contains(chunkPosition, out int index))
                updates = perChunkBlockUpdates.GetValueAtIndex(index);
            else
            {
                updates = new SortedList<Vector3Byte, ushort>(10);
                perChunkBlockUpdates.AddOverride(chunkPosition, updates);
            }
            updates.AddOverride(localPosition, type);
        }
        finally { perChunkBlockLock.Exit(); }
    }

    /// <summary>
    /// On success the whole list leaves the world and the caller owns it; updates queued later
    /// start a new list.
    /// </summary>
    public bool TryExtractChunkBlockUpdates(Vector3Int chunkPosition, out SortedList<Vector3Byte, ushort> data)
    {
        perChunkBlockLock.Enter();
        try
        {
            if (perChunkBlockUpdates.Contains(chunkPosition, out int index))
            {
                data = perChunkBlockUpdates.GetValueAtIndex(index);
                perChunkBlockUpdates.RemoveAt(index);
                return true;
            }
            data = null;
            return false;
        }
        finally { perChunkBlockLock.Exit(); }
    }

    public void Dispose()
    {
        MeshTracker.Dispose();
        LightingManager.Dispose();
    }

    public Chunk GetChunk(Vector3Int chunkPosition)
    {
        // Slots alias positions that differ by a whole box span, so the position check rejects a
        // slot that holds another chunk.
        Chunk chunk = worldArray[ChunkToIndex(chunkPosition)];
        if (chunk == null || chunk.ChunkPosition != chunkPosition)
            return null;
        return chunk;
    }

    public bool IsChunkLoadedAndReady(Vector3Int chunkPosition)
    {
        Chunk chunk = GetChunk(chunkPosition);
        return chunk != null && chunk.ChunkType >= ChunkType.LightMapped;
    }

    public bool TryGetTypeAt(Vector3Int position, out ushort type)
    {
        // Anything below y = 0 reads as type 1 with success; for a missing chunk the result is
        // false and type stays 1.
        type = 1;

        if (position.y < 0)
        {
            return true;
        }

        Chunk chunk = GetChunk(position.ToChunk());
        return chunk != null && chunk.TryGetTypeAt(this, position.ToChunkLocal(), out type);
    }

    public bool TryIsSolid(Vector3Int position, out bool result)
    {
        result = true;
        if (!TryGetTypeAt(position, out ushort type))
            return false;
        result = ItemTypes.Solids[type];
        return true;
    }

    public bool TryRefreshBlockSilent(Vector3Int position)
    {
        if (position.y < 0)
            return false;

        Chunk chunk = GetChunk(position.ToChunk());

        if (chunk != null)
        {
            // Queues the whole chunk for rebuilding without calling TriggerOnBlockChange.
            ChunkManager.AddToMakingBuffered(chunk);
            return true;
        }
        return false;
    }

    public void SetTypeAt(Vector3Int position, ushort type)
    {
        if (position.y < 0)
            return;

        // The chunk must be in the buffer at this position, because a null from GetChunk is used
        // here directly.
        GetChunk(position.ToChunk()).SetTypeAt(this, position.ToChunkLocal(), type);
    }

    public void UpdatePosition(Vector3 p)
    {
        Vector3Int diff = FloatingOrigin.FakeToReal(new Vector3Int(p)) - center;

        MoveCenter(diff.ToChunk());

        Vector3Int pReal = new Vector3Int(p);
        // mod is the grid-aligned part of the fake position; once any axis leaves the range
        // -MinimalGridSize to 0, the origin shifts by it. MoveCenter has already run on the
        // converted position from before the shift.
        Vector3Int mod = pReal - (pReal % FloatingOrigin.MinimalGridSize);
        if (mod.x > 0 || mod.y > 0 || mod.z > 0 || mod.x < -FloatingOrigin.MinimalGridSize || mod.y < -FloatingOrigin.MinimalGridSize || mod.z < -FloatingOrigin.MinimalGridSize)
        {
            FloatingOrigin.ShiftOrigin(mod);
            MeshTracker.OnNewOrigin();
        }
    }

    public bool ContainsRoughly(Vector3Int chunk)
    {
        return chunk >= minimumCorner && chunk < maximumCorner;
    }

    void SetCenter(Vector3Int position)
    {
        center = position;

        minimumCorner = center - vision;
        maximumCorner = center + vision;

        // Both y bounds are clamped, so a centre far below zero gives an empty y range.
        minimumCorner.y = Math.Max(0, minimumCorner.y);
        maximumCorner.y = Math.Max(0, maximumCorner.y);
    }

    int ChunkToIndex(Vector3Int chunkPosition)
    {
        // Every axis is divided by Chunk.xSize, masked and flattened with z fastest: with 16 per
        // axis and size 16, (272, 0, -16) becomes (17, 0, -1), which masks to (1, 0, 15) and gives
        // index 256 + 15 = 271.
        Vector3Int p = Vector3Int.AndBitwise(chunkPosition / Chunk.xSize, wrap);
        return (p.x * chunks.y * chunks.z) + (p.y * chunks.z) + p.z;
    }

    void MoveCenter(Vector3Int movement)
    {
        if (movement == Vector3Int.zero)
            return;

        // For steps up to one chunk, each axis moves at most one slab: a component from 0 up to
        // below the size moves nothing, and any negative one moves one chunk back.
        if (movement.MaxPartAbs <= Chunk.xSize)
        {
            if (movement.x >= Chunk.xSize)
                MoveX(Chunk.xSize);
            else if (movement.x < 0)
                MoveX(-Chunk.xSize);

            if (movement.y >= Chunk.ySize)
                MoveY(Chunk.ySize);
            else if (movement.y < 0)
                MoveY(-Chunk.ySize);

            if (movement.z >= Chunk.zSize)
                MoveZ(Chunk.zSize);
            else if (movement.z < 0)
                MoveZ(-Chunk.zSize);

            return;
        }

        // A larger jump recenters at once and cleans only the slots inside the new box but outside
        // the old one.
        Vector3Int oldMinimumCorner = minimumCorner, oldMaximumCorner = maximumCorner;

        SetCenter(center + movement);

        for (int x = minimumCorner.x; x < maximumCorner.x; x += Chunk.xSize)
        {
            for (int y = minimumCorner.y; y < maximumCorner.y; y += Chunk.ySize)
            {
                for (int z = minimumCorner.z; z < maximumCorner.z; z += Chunk.zSize)
                {
                    Vector3Int position = new Vector3Int(x, y, z);
                    if (position >= oldMinimumCorner && position < oldMaximumCorner)
                        continue;

                    worldArray[ChunkToIndex(position)].Clean(this, position, true);
                }
            }
        }
    }

    void MoveX(int movement)
    {
        SetCenter(center.Add(x: movement));

        // The entering slab reuses the slots of the slab that left: with a 256-block span and a
        // +16 step, the new max - 16 equals the old max, which is the old min + 256 and so the
        // same slot.
        int xMovingSide = movement > 0 ? maximumCorner.x - Chunk.xSize : minimumCorner.x;
        for (int y = minimumCorner.y; y < maximumCorner.y; y += Chunk.ySize)
        {
            for (int z = minimumCorner.z; z < maximumCorner.z; z += Chunk.zSize)
            {
                Vector3Int pos = new Vector3Int(xMovingSide, y, z);
                worldArray[ChunkToIndex(pos)].Clean(this, pos, false);
            }
        }

        ChunkRequests.QueueChunkBox(new Vector3Int(xMovingSide, minimumCorner.y, minimumCorner.z),
                                    new Vector3Int(xMovingSide + Chunk.xSize, maximumCorner.y, maximumCorner.z));
    }

    void MoveY(int movement)
    {
        int oldY = minimumCorner.y;

        SetCenter(center.Add(y: movement));

        int yMovingSide;
        // If the box was already clamped at y = 0 and moves down, the slab is the unclamped new
        // minimum, which can be negative; a negative slab is cleaned but not requested.
        if (movement < 0 && oldY == 0)
            yMovingSide = center.y - vision.y;
        else
            yMovingSide = movement > 0 ? maximumCorner.y - Chunk.ySize : minimumCorner.y;

        for (int x = minimumCorner.x; x < maximumCorner.x; x += Chunk.xSize)
        {
            for (int z = minimumCorner.z; z < maximumCorner.z; z += Chunk.zSize)
            {
                Vector3Int pos = new Vector3Int(x, yMovingSide, z);
                worldArray[ChunkToIndex(pos)].Clean(this, pos, false);
            }
        }

        if (yMovingSide >= 0)
        {
            ChunkRequests.QueueChunkBox(new Vector3Int(minimumCorner.x, yMovingSide, minimumCorner.z),
                                        new Vector3Int(maximumCorner.x, yMovingSide + Chunk.ySize, maximumCorner.z));
        }
    }

    void MoveZ(int movement)
    {
        SetCenter(center.Add(z: movement));

        // Uses the same slab reuse as MoveX, along z.
        int zMovingSide = movement > 0 ? maximumCorner.z - Chunk.zSize : minimumCorner.z;
        for (int x = minimumCorner.x; x < maximumCorner.x; x += Chunk.xSize)
        {
            for (int y = minimumCorner.y; y < maximumCorner.y; y += Chunk.ySize)
            {
                Vector3Int pos = new Vector3Int(x, y, zMovingSide);
                worldArray[ChunkToIndex(pos)].Clean(this, pos, false);
            }
        }

        ChunkRequests.QueueChunkBox(new Vector3Int(minimumCorner.x, minimumCorner.y, zMovingSide),
                                    new Vector3Int(maximumCorner.x, maximumCorner.y, zMovingSide + Chunk.zSize));
    }
}
