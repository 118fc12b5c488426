using System;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using BlockTypes;
using Shared.Networking;
using Meshing;

/// <summary>
/// One 16x16x16 slot of the world. Blocks are kept as type indices at x*256 + y*16 + z, or as one
/// type for the whole chunk while it is uniform (air included). State and blocks change under the
/// write lock; the meshing and lighting threads read under the read lock.
/// </summary>
public class Chunk
{
    public const int xSize = 16;
    public const int ySize = 16;
    public const int zSize = 16;

    /// <summary>
    /// Offsets of the six neighbours, in the side order of the meshing buffers: XP, XN, YP, YN,
    /// ZP, ZN.
    /// </summary>
    static readonly Vector3Int[] NeighbourOffsets = new Vector3Int[]
    {
        new Vector3Int(16, 0, 0), new Vector3Int(-16, 0, 0),
        new Vector3Int(0, 16, 0), new Vector3Int(0, -16, 0),
        new Vector3Int(0, 0, 16), new Vector3Int(0, 0, -16),
    };

    public Vector3Int ChunkPosition { get; private set; }
    public ChunkType ChunkType { get; set; }

    ReadWriteSpinLock dataLock;
    /// <summary>
    /// Null while every block is uniformType.
    /// </summary>
    ushort[] blocks;
    ushort uniformType;

    /// <summary>
    /// An unused slot; no position matches it until Clean gives it one.
    /// </summary>
    public Chunk()
    {
        ChunkPosition = Vector3Int.invalidPos;
        ChunkType = ChunkType.None;
    }

    /// <summary>
    /// A slot for the chunk at this corner whose data is being requested.
    /// </summary>
    public Chunk(int x, int y, int z)
    {
        ChunkPosition = new Vector3Int(x, y, z);
        ChunkType = ChunkType.RequestedData;
    }

    public void LockRead() { dataLock.EnterReader(); }
    public void UnlockRead() { dataLock.ExitReader(); }
    public void LockWrite() { dataLock.EnterWriter(); }
    public void UnlockWrite() { dataLock.ExitWriter(); }

    ushort TypeAt(int index)
    {
        return blocks == null ? uniformType : blocks[index];
    }

    /// <summary>
    /// Fails while the chunk holds no blocks yet.
    /// </summary>
    public bool TryGetTypeAt(World world, Vector3Byte position, out ushort type)
    {
        LockRead();
        try
        {
            if (ChunkType < ChunkType.Data)
            {
                type = 0;
                return false;
            }
            type = TypeAt(position.x * 256 + position.y * 16 + position.z);
            return true;
        }
        finally
        {
            UnlockRead();
        }
    }

    /// <summary>
    /// Writes table[type] of every block into values, at x*256 + y*16 + z; values stay as they are
    /// while the chunk holds no blocks.
    /// </summary>
    public void MapTypes(byte[] table, byte[] values)
    {
        LockRead();
        try
        {
            if (ChunkType < ChunkType.Data)
                return;
            for (int i = 0; i < 4096; i++)
                values[i] = table[TypeAt(i)];
        }
        finally
        {
            UnlockRead();
        }
    }

    /// <summary>
    /// Sets the block without events or remeshing; the caller holds the write lock.
    /// </summary>
    public void SetTypeAtSilently(Vector3Byte position, ushort type, out ushort oldType, out bool changed)
    {
        int index = position.x * 256 + position.y * 16 + position.z;
        oldType = TypeAt(index);
        changed = oldType != type;
        if (!changed)
            return;

        if (blocks == null)
        {
            blocks = new ushort[4096];
            Array.Fill(blocks, uniformType);
        }
        blocks[index] = type;
    }

    /// <summary>
    /// A local change: raises OnBlockChange and remeshes this chunk and the neighbours whose face
    /// touches the block.
    /// </summary>
    public void SetTypeAt(World world, Vector3Byte position, ushort type)
    {
        ushort oldType;
        bool changed;
        LockWrite();
        try
        {
            SetTypeAtSilently(position, type, out oldType, out changed);
        }
        finally
        {
            UnlockWrite();
        }

        if (!changed)
            return;

        world.TriggerOnBlockChange(position.ToWorld(ChunkPosition), oldType, type, true);
        RefreshMeshIfNeeded(world);
        for (int side = 0; side < 6; side++)
        {
            int value = side < 2 ? position.x : (side < 4 ? position.y : position.z);
            // Even sides look toward +, so a block at 15 touches that neighbour; odd sides at 0.
            if (value == ((side & 1) == 0 ? 15 : 0))
                world.GetChunk(ChunkPosition + NeighbourOffsets[side])?.RefreshMeshIfNeeded(world);
        }
    }

    /// <summary>
    /// Queues a new mesh for a chunk that has or is making one. A mesh in the making may be stale,
    /// so the state goes back to Full; CompleteMakeBlocks then drops that result. Chunks still
    /// loading are left alone, since loading queues their mesh.
    /// </summary>
    public void RefreshMeshIfNeeded(World world)
    {
        LockWrite();
        try
        {
            if (ChunkType < ChunkType.Full)
                return;
            ChunkType = ChunkType.Full;
        }
        finally
        {
            UnlockWrite();
        }
        ChunkManager.AddToMakingBuffered(this);
    }

    /// <summary>
    /// Gives the slot to another position: the old chunk's special blocks, events and mesh are
    /// removed first, then the slot waits for data, optionally requesting it.
    /// </summary>
    public void Clean(World world, Vector3Int position, bool requestData)
    {
        LockWrite();
        try
        {
            if (ChunkType >= ChunkType.Data)
                ForEachSpecialBlock(false);
            if (ChunkType != ChunkType.None)
            {
                world.TriggerOnChunkUnloaded(this);
                world.MeshTracker.RemoveMesh(ChunkPosition);
            }
            blocks = null;
            uniformType = 0;
            ChunkPosition = position;
            ChunkType = ChunkType.RequestedData;
        }
        finally
        {
            UnlockWrite();
        }

        if (requestData)
            ChunkRequests.QueueChunk(position);
    }

    /// <summary>
    /// Reads a chunk message after its position (ChunkManager's thread). Air has no more data,
    /// Uniform one ushort, Simple 4096 ushorts in x*256 + y*16 + z order, Compressed a compressed
    /// block holding the same 4096 ushorts. Block changes queued while the data was on its way are
    /// applied, special blocks loaded, and the chunk is queued for meshing together with waiting
    /// neighbours.
    /// </summary>
    public void SetData(World world, ClientMessageType type, ByteReader reader, ref StructList<ushort> buffer)
    {
        buffer.Clear();
        switch (type)
        {
            case ClientMessageType.ReceiveChunkUniform:
                buffer.Add(reader.ReadU16());
                break;
            case ClientMessageType.ReceiveChunkSimple:
                ReadBlocks(reader, ref buffer);
                break;
            case ClientMessageType.ReceiveChunkCompressed:
                using (ByteReader compressed = reader.ReadCompressed())
                {
                    ReadBlocks(compressed, ref buffer);
                }
                break;
        }

        LockWrite();
        try
        {
            // The slot was cleaned for another position or already holds data.
            if (ChunkType != ChunkType.RequestedData)
                return;

            if (buffer.Count == 4096)
            {
                blocks = new ushort[4096];
                Array.Copy(buffer.GetArrayUnsafe(), blocks, 4096);
            }
            else
            {
                blocks = null;
                uniformType = buffer.Count == 0 ? (ushort)0 : buffer[0];
            }
            ChunkType = ChunkType.Data;

            if (world.TryExtractChunkBlockUpdates(ChunkPosition, out SortedList<Vector3Byte, ushort> updates))
            {
                for (int i = 0; i < updates.Count; i++)
                    SetTypeAtSilently(updates.GetKeyAtIndex(i), updates.GetValueAtIndex(i), out _, out _);
            }

            ChunkType = ChunkType.ItemTypes;
            ForEachSpecialBlock(true);
            ChunkType = ChunkType.Full;
        }
        finally
        {
            UnlockWrite();
        }

        world.TriggerOnChunkDataLoaded(this);
        ChunkManager.AddToMakingBuffered(this);
        // Neighbours that could not mesh without this chunk wait in MakingMesh; this queues them
        // again.
        for (int i = 0; i < 6; i++)
            world.GetChunk(ChunkPosition + NeighbourOffsets[i])?.RefreshMeshIfNeeded(world);
    }

    static void ReadBlocks(ByteReader reader, ref StructList<ushort> buffer)
    {
        for (int i = 0; i < 4096; i++)
            buffer.Add(reader.ReadU16());
    }

    void ForEachSpecialBlock(bool load)
    {
        var special = ItemTypesClient.RequiresSpecialAction;
        if (blocks == null && !special[uniformType])
            return;

        for (int i = 0; i < 4096; i++)
        {
            ushort type = TypeAt(i);
            if (!special[type])
                continue;
            Vector3Int position = ChunkPosition.Add(i >> 8, (i >> 4) & 15, i & 15);
            if (load)
                ItemTypesClient.SpecialLoad(position, type, false);
            else
                ItemTypesClient.SpecialRemove(position, type, true);
        }
    }

    /// <summary>
    /// True when any neighbour slot holds its chunk, so a failed mesh can still succeed later.
    /// </summary>
    public bool HasNeighbours(World world)
    {
        for (int i = 0; i < 6; i++)
        {
            if (world.GetChunk(ChunkPosition + NeighbourOffsets[i]) != null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Main thread: stores the meshes unless the chunk changed since they were made.
    /// </summary>
    public void CompleteMakeBlocks(MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater)
    {
        World world = GameManager.WorldContext.World;
        if (!TryFinishMeshing(world))
        {
            meshesTerrain?.Dispose();
            meshesWater?.Dispose();
            return;
        }
        world.MeshTracker.WriteMesh(ChunkPosition, meshesTerrain, meshesWater, true);
        world.TriggerOnChunkMeshed(this);
    }

    /// <summary>
    /// Main thread: the chunk has nothing to draw, so any older mesh goes.
    /// </summary>
    public void CompleteMakeBlocksNull()
    {
        World world = GameManager.WorldContext.World;
        if (!TryFinishMeshing(world))
            return;
        world.MeshTracker.RemoveMesh(ChunkPosition);
        world.TriggerOnChunkMeshed(this);
    }

    bool TryFinishMeshing(World world)
    {
        LockWrite();
        try
        {
            if (world == null || ChunkType != ChunkType.MakingMesh)
                return false;
            ChunkType = ChunkType.LightMapped;
            return true;
        }
        finally
        {
            UnlockWrite();
        }
    }

    /// <summary>
    /// Two meshing bits per block: 01 solid, 10 water, 00 nothing to mesh (air, other types and
    /// types drawn with their own mesh).
    /// </summary>
    static int MeshingBits(ushort type)
    {
        if (type == 0)
            return 0;
        if (type == BuiltinBlocks.Indices.water)
            return 2;
        return ItemTypes.Solids[type] && !ItemTypesClient.HasCustomMesh[type] ? 1 : 0;
    }

    /// <summary>
    /// Copies the types and the meshing bits (an int per x*16 + y, two bits per z) into the
    /// buffer, whose bitsSelf the caller cleared. The caller holds the read lock.
    /// </summary>
    public void FillMeshingBuffers(BufferDataCollection buffer)
    {
        int[] bits = buffer.bitsSelf.Data;
        bool hasWater = false, hasMeshables = false;
        for (int i = 0; i < 4096; i++)
        {
            ushort type = TypeAt(i);
            buffer.Data[i] = type;
            int kind = MeshingBits(type);
            if (kind == 0)
                continue;
            bits[i >> 4] |= kind << ((i & 15) << 1);
            hasMeshables = true;
            hasWater |= kind == 2;
        }
        buffer.HasWater = hasWater;
        buffer.HasMeshables = hasMeshables;
    }

    /// <summary>
    /// Fills the edge that the neighbour on the other side of `side` (0..5 = XP, XN, YP, YN, ZP,
    /// ZN, seen from that neighbour) meshes against: for XP/XN this chunk's x = 0 / x = 15 slice
    /// as an int per y, for YP/YN its y = 0 / y = 15 row as an int per x, for ZP/ZN its z = 0 /
    /// z = 15 blocks as two bits at 2 * (x*16 + y). The caller holds the read lock.
    /// </summary>
    public void FillMeshBufferSide(int side, BitArray buffer)
    {
        int[] data = buffer.Data;
        int edge = (side & 1) == 0 ? 0 : 15;
        if (side < 4)
        {
            for (int i = 0; i < 16; i++)
            {
                int start = side < 2 ? edge * 256 + i * 16 : i * 256 + edge * 16;
                int row = 0;
                for (int z = 0; z < 16; z++)
                    row |= MeshingBits(TypeAt(start + z)) << (z << 1);
                data[i] = row;
            }
            return;
        }

        Array.Clear(data, 0, data.Length);
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
                data[x] |= MeshingBits(TypeAt(x * 256 + y * 16 + edge)) << (y << 1);
        }
    }
}
