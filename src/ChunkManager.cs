/*
 * Turns chunk messages from the network into filled chunks, and turns chunks marked for meshing
 * into terrain and water meshes, on one below-normal-priority background thread. Any thread can
 * hand in raw messages through AddNetworkChunk. Each late update, the main thread drains a
 * buffered set of chunk positions, switches ready chunks to MakingMesh and queues them by distance
 * to the player. The worker first applies up to 100 messages, then meshes up to 100 queued chunks
 * with one shared scratch collection, and posts the results back to the main thread.
 * AddNetworkChunk and FlushMakingBuffer both wake the worker through the same auto-reset event.
 */
using Welremex;
using MelroRia;
using Shared.Networking;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Profiling;
using Collections = Welremex.Collections;
using Threading = Welremex.Threading;

[ModLoader.ModManager]
public static class ChunkManager
{
    /// <summary>
    /// Counts the work waiting on the worker: undecoded network messages plus positions in both
    /// mesh queues. Positions still sitting in chunksToMakeBuffer are not counted.
    /// </summary>
    public static int ChunksQueued
    {
        get { return meshJobs.Count + meshJobsPriority.Count + chunksToFill.Count; }
    }

    #region Incoming Chunks

    /// <summary>
    /// Holds raw chunk messages, each a separate byte copy made by AddNetworkChunk, until the
    /// worker's first loop drains them. Release swaps in a new queue when the main menu loads.
    /// </summary>
    private static Collections.Threadsafe.ThreadedQueue<byte[]> chunksToFill = new Collections.Threadsafe.ThreadedQueue<byte[]>(4);
    /// <summary>
    /// FlushMakingBuffer puts chunks near the player here. On every iteration the worker tries this
    /// queue before meshJobs, so nearby chunks are meshed first.
    /// </summary>
    private static Collections.Threadsafe.ThreadedQueue<Vector3Int> meshJobsPriority = new Collections.Threadsafe.ThreadedQueue<Vector3Int>(4);
    private static Collections.Threadsafe.ThreadedQueue<Vector3Int> meshJobs = new Collections.Threadsafe.ThreadedQueue<Vector3Int>(4);

    /// <summary>
    /// Scratch buffer passed by ref to Chunk.SetData for every decoded message; only the worker
    /// thread uses it.
    /// </summary>
    private static Collections.StructList<ushort> chunkSetDataBuffer = new Collections.StructList<ushort>(4096);

    //called from any thread
    public static void AddNetworkChunk(ByteReader data)
    {
        // The message is copied into its own array before it is queued. The worker is then woken
        // so it can decode without waiting out its sleep.
        byte[] bytes = new byte[data.Length];
        Buffer.BlockCopy(data.Buffer, 0, bytes, 0, data.LengthInt);
        chunksToFill.Enqueue(bytes);
        ProcessingThread.AutoResetEvent.Set();
    }

    #endregion

    #region Constants

    /// <summary>
    /// Offset limit for the priority queue, compared against MaxPartAbs of a chunk position minus
    /// the player position.
    /// </summary>
    private static int PriorityUpdateDistance = 25;

    /// <summary>
    /// Positions waiting to become mesh jobs. Any thread may add to it under its lock, and
    /// FlushMakingBuffer drains it on the main thread.
    /// </summary>
    private static readonly List<Vector3Int> chunksToMakeBuffer = new List<Vector3Int>(16);
    /// <summary>
    /// One scratch collection reused by every MeshChunk call; because it is shared, meshing has to
    /// stay on the single worker thread.
    /// </summary>
    private static readonly Meshing.BufferDataCollection makeBufferData = new Meshing.BufferDataCollection();

    public static void AddToMakingBuffered(Chunk c)
    {
        Vector3Int position = c.ChunkPosition;
        lock (chunksToMakeBuffer)
        {
            // Duplicates are ignored, so a chunk added several times before the next flush is
            // queued only once.
            if (!chunksToMakeBuffer.Contains(position))
            {
                chunksToMakeBuffer.Add(position);
            }
        }
    }

    #endregion

    #region Processing

    private static Threading.ThreadSafeQuitWrapper ProcessingThread;

    private static CustomSampler samplerDequeueLoop;
    private static CustomSampler samplerFillProcessSimple;
    private static CustomSampler samplerFillProcessCompressed;
    private static CustomSampler samplerBlocksLoop;
    private static CustomSampler samplerBlocksDequeue;
    private static CustomSampler samplerBlocksMake;

    /// <summary>
    /// Must run before AddNetworkChunk or FlushMakingBuffer is called, because both set the event
    /// on ProcessingThread, which is created here.
    /// </summary>
    public static void Initialize()
    {
        samplerDequeueLoop = CustomSampler.Create("fillDequeueLoop");
        samplerFillProcessSimple = CustomSampler.Create("fillProcessSimple");
        samplerFillProcessCompressed = CustomSampler.Create("fillProcessCompressed");
        samplerBlocksLoop = CustomSampler.Create("blocksLoop");
        samplerBlocksDequeue = CustomSampler.Create("blocksDequeue");
        samplerBlocksMake = CustomSampler.Create("blocksMake");

        ProcessingThread = new Threading.ThreadSafeQuitWrapper("ChunkManager", ThreadFunction, Threading.ThreadSafeQuitWrapper.EQuitType.Automatic, ThreadPriority.BelowNormal);
    }

    /// <summary>
    /// Runs one pass of the worker. It returns true while work should continue and false once
    /// KeepAlive has dropped.
    /// </summary>
    private static bool ThreadFunction(Threading.ThreadSafeQuitWrapper threadWrapper)
    {
        DebugStats.StartGraph(GraphType.ChunkManager);

        byte[] data;
        bool receivedChunk = false;

        // Caps a pass at 100 decoded messages, so the meshing loop below still gets a turn when
        // many chunks arrive at once.
        int maximumChunkLoops = 100;
        World world = GameManager.WorldContext.World;
        while (maximumChunkLoops-- > 0 && chunksToFill.TryDequeue(out data) && threadWrapper.KeepAlive)
        {
            using (ByteReader chunkData = ByteReader.Get(data))
            {
                ClientMessageType type = chunkData.ReadClientMessageType();

                switch (type)
                {
                    case ClientMessageType.ReceiveChunkAir:
                    case ClientMessageType.ReceiveChunkUniform:
                    case ClientMessageType.ReceiveChunkSimple:
                        {
                            Vector3Int chunk = chunkData.ReadChunkPosition();

                            // Reported before the chunk lookup, so the request stops counting as
                            // in flight even when the chunk no longer exists locally.
                            ChunkRequests.ReceiveChunk(chunk);

                            var c = world?.GetChunk(chunk);
                            if (c != null)
                            {
                                receivedChunk = true;
                                // The message type is passed on so SetData can decode air, uniform
                                // or simple data. Setting receivedChunk keeps the thread from
                                // sleeping at the end of this pass.
                                c.SetData(world, type, chunkData, ref chunkSetDataBuffer);
                            }
                        }

                        break;

                    // Follows the same path as the three types above; only the type handed to
                    // SetData differs.
                    case ClientMessageType.ReceiveChunkCompressed:
                        {
                            Vector3Int chunk = chunkData.ReadChunkPosition();

                            ChunkRequests.ReceiveChunk(chunk);

                            var c = world?.GetChunk(chunk);
                            if (c != null)
                            {
                                receivedChunk = true;
                                c.SetData(world, type, chunkData, ref chunkSetDataBuffer);
                            }
                        }
                        break;
                }
            }
        }

        if (!threadWrapper.KeepAlive)
        {
            return false;
        }

        maximumChunkLoops = 100;
        DebugStats.StopGraph(GraphType.ChunkManager);
        DebugStats.StartGraph(GraphType.ChunkManager);
        bool madeChunk = false;
        // Meshes up to 100 chunks per pass. Positions whose chunk is gone or no longer MakingMesh
        // are dropped and do not use up the count.
        while (maximumChunkLoops > 0)
        {
            if (!threadWrapper.KeepAlive)
            {
                return false;
            }

            Vector3Int chunk;
            if (meshJobsPriority.TryDequeue(out chunk) || meshJobs.TryDequeue(out chunk))
            {
                Chunk c = world?.GetChunk(chunk);
                if (c != null && c.ChunkType == ChunkType.MakingMesh)
                {
                    madeChunk = true;
                    MeshChunk(c, world);
                    maximumChunkLoops--;
                }
                continue;
            }

            break;
        }

        DebugStats.SetStat(NumberType.ChunkUpdatesQueued, meshJobsPriority.Count + meshJobs.Count + chunksToFill.Count);
        //try to sleep if there is no work to do
        if (!receivedChunk &&
            !madeChunk &&
            !Application.IsQuitQueued)
        {
            DebugStats.StopGraph(GraphType.ChunkManager);
            // Waits up to 500 ms only when the pass did nothing. AddNetworkChunk and
            // FlushMakingBuffer set the event to cut the wait short, and the graph is stopped so
            // the wait is not recorded.
            threadWrapper.AutoResetEvent.WaitOne(500);
            DebugStats.StartGraph(GraphType.ChunkManager);
        }

        DebugStats.StopGraph(GraphType.ChunkManager);
        //always return true, this is an infinite loop
        return true;
    }

    private static void MeshChunk(Chunk c, World world)
    {
        //it's okay to read from chunk 'position' without a lock as long as it's type is only 
        //changed from the mainthread

        makeBufferData.bitsSelf.SetAll(0);

        // The type is checked again inside the read lock, because it can change after the worker's
        // unlocked check.
        c.LockRead();
        try
        {
            if (c.ChunkType != ChunkType.MakingMesh)
            {
                return;//chunk was unloaded from under us
            }
            c.FillMeshingBuffers(makeBufferData);//fill our own stuff
        }
        finally
        {
            c.UnlockRead();
        }

        if(!makeBufferData.HasMeshables)
        {
            //sweet we're done without needing our neighbours at all
            ThreadManager.InvokeOnMainThread(c.CompleteMakeBlocksNull);
            return;
        }

        // Fills each of the six side buffers from the neighbour 16 blocks away on one axis, with
        // side indices 0 to 5 in the order X+, X-, Y+, Y-, Z+, Z-. The results are OR-ed rather
        // than short-circuited, so every side is fetched even after one fails.
        Vector3Int cp = c.ChunkPosition;
        int fail = 0;
        fail |= FetchNeighbour(world, cp.Add(16, 0, 0), 0, makeBufferData.bitsXP) ? 0 : 1;
        fail |= FetchNeighbour(world, cp.Add(-16, 0, 0), 1, makeBufferData.bitsXN) ? 0 : 1;
        fail |= FetchNeighbour(world, cp.Add(0, 16, 0), 2, makeBufferData.bitsYP) ? 0 : 1;
        fail |= FetchNeighbour(world, cp.Add(0, -16, 0), 3, makeBufferData.bitsYN) ? 0 : 1;
        fail |= FetchNeighbour(world, cp.Add(0, 0, 16), 4, makeBufferData.bitsZP) ? 0 : 1;
        fail |= FetchNeighbour(world, cp.Add(0, 0, -16), 5, makeBufferData.bitsZN) ? 0 : 1;

        if(fail != 0)
        {
            //buffer the chunk, if it has any neighbours
            if (c.HasNeighbours(world))
            {
                // The chunk stays MakingMesh and goes back into the buffer. FlushMakingBuffer
                // carries MakingMesh entries over to later flushes instead of queuing them again.
                AddToMakingBuffered(c);
            }
            return;
        }

        //thread-safe and only uses data gathered
        Meshing.MeshBuffersNative meshesTerrain = null;
        // Terrain is gathered first. A successful gather is copied out and the scratch results are
        // cleared, so the water pass starts empty.
        if(Meshing.Meshing.GatherMesh(makeBufferData, false))
        {
            meshesTerrain = makeBufferData.GetResultsCopyAndClear();
        }

        Meshing.MeshBuffersNative meshesWater = null;
        if (makeBufferData.HasWater)
        {
            if(Meshing.Meshing.GatherMesh(makeBufferData, true))
            {
                meshesWater = makeBufferData.GetResultsCopyAndClear();
            }
        }

        // When neither pass produced geometry, the chunk is completed the same way as one with
        // nothing meshable.
        if(meshesTerrain == null && meshesWater == null)
        {
            ThreadManager.InvokeOnMainThread(c.CompleteMakeBlocksNull);
            return;
        }

        //thread-safe and uses mesh
        ThreadManager.InvokeOnMainThread(() => c.CompleteMakeBlocks(meshesTerrain, meshesWater));
    }
    
    private static bool FetchNeighbour(World world, Vector3Int neighbourPosition, int index, Collections.BitArray buffer)
    {
        // Positions below y = 0 hold no chunk. The side buffer gets a fixed pattern and the side
        // counts as available.
        if(neighbourPosition.y < 0)
        {
            buffer.SetAll(1431655765);
            return true;
        }

        var c = world.GetChunk(neighbourPosition);
        if(c == null)
        {
            return false;
        }

        c.LockRead();
        try
        {
            // Relies on enum order: any type ordered before Full has no finished data yet, so this
            // chunk's meshing has to wait.
            if(c.ChunkType < ChunkType.Full)
            {
                return false;
            }
            c.FillMeshBufferSide(index, buffer);
        }
        finally
        {
            c.UnlockRead();
        }
        return true;
    }
    #endregion

    #region Loading Actions

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.chunkmanagerclear")]
    private static void Release()
    {
        // Fresh queues replace the old ones when the main menu loads, and buffered positions are
        // cleared under the lock.
        chunksToFill = new Collections.Threadsafe.ThreadedQueue<byte[]>(4);
        meshJobs = new Collections.Threadsafe.ThreadedQueue<Vector3Int>(4);
        meshJobsPriority = new Collections.Threadsafe.ThreadedQueue<Vector3Int>(4);
        lock (chunksToMakeBuffer)
        {
            chunksToMakeBuffer.Clear();
        }
    }

    //called from mainthread
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnLateUpdate, "welremex.client.chunkmanagerflushbuffer")]
    private static void FlushMakingBuffer()
    {
        // Only the first total entries are processed. MakingMesh entries re-added during the loop
        // go after them, so they survive the RemoveRange below.
        int total = chunksToMakeBuffer.Count;
        if (total > 0)
        {
            World w = GameManager.WorldContext.World;
            lock (chunksToMakeBuffer)
            {
                // With no world loaded nothing can be meshed, so the whole buffer is dropped.
                if (w == null)
                {
                    chunksToMakeBuffer.Clear();
                    return;
                }
                // Example: a chunk at (32, 0, 0) with the player at (10, 5, 3) gives an offset of
                // (22, -5, -3). If MaxPartAbs yields 22, that is below 25, so the job goes to the
                // priority queue.
                Vector3Int playerchunk = new Vector3Int(PlayerBody.PositionReal);
                for (int i = 0; i < total; i++)
                {
                    Vector3Int chunkpos = chunksToMakeBuffer[i];
                    Chunk c = w.GetChunk(chunkpos);
                    if (c == null)
                    {
                        continue;
                    }
                    ChunkType ct = c.ChunkType;
                    if (ct == ChunkType.Data || ct == ChunkType.Full)
                    {
                        // The type was first read without a lock, so it is read again under the
                        // write lock before it is switched to MakingMesh.
                        c.LockWrite();
                        try
                        {
                            ct = c.ChunkType;
                            if (ct == ChunkType.Data || ct == ChunkType.Full)
                            {
                                c.ChunkType = ChunkType.MakingMesh;
                                if ((chunkpos - playerchunk).MaxPartAbs < PriorityUpdateDistance)
                                {
                                    meshJobsPriority.Enqueue(chunkpos);
                                }
                                else
                                {
                                    meshJobs.Enqueue(chunkpos);
                                }
                                continue;
                            }
                            if (ct == ChunkType.MakingMesh)
                            {
                                chunksToMakeBuffer.Add(chunkpos);
                            }
                            continue;
                        }
                        finally
                        {
                            c.UnlockWrite();
                        }
                    }
                    // A chunk already being meshed is kept for a later flush rather than queued
                    // twice.
                    if (ct == ChunkType.MakingMesh)
                    {
                        chunksToMakeBuffer.Add(chunkpos);
                    }
                }
                chunksToMakeBuffer.RemoveRange(0, total);
            }

            // Wakes the worker after a non-empty buffer has been processed.
            ProcessingThread.AutoResetEvent.Set();
        }
    }

    #endregion
}
