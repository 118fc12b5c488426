/*
 * Tracks which chunks the client still needs, groups them into 8x8x8-chunk areas, and sends
 * request messages at a rate set by a congestion tracker and a time spreader. Main-thread callers
 * append Add and AddBox jobs to one list, and ChunkManager's worker appends Remove jobs to
 * another. Update, or a list reaching 1000 items, swaps the list for a pooled one and queues it
 * for a dedicated request thread. That thread folds the jobs into per-area bitmasks, keeps
 * in-flight requests with their send times, and serialises the nearest area into a package, which
 * Update later sends on the main thread.
 */
using Welremex;
using MelroRia;
using Shared;
using Shared.Networking;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Profiling;
using Collections = Welremex.Collections;
using Threading = Welremex.Threading;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public static class ChunkRequests
{
    /// <summary>
    /// Sum of TrueBits over all queued areas, as last computed by the request thread.
    /// </summary>
    public static int TotalRequests
    {
        get { return requestThread.TotalRequests; }
    }

    /// <summary>
    /// Two job lists, so main-thread requests and arrivals reported from ChunkManager's worker each
    /// go to their own list. Each list is swapped for a pooled one and handed off whole.
    /// </summary>
    private static List<JobItem> mainThreadBuffer = new List<JobItem>();
    private static List<JobItem> receiveThreadBuffer = new List<JobItem>();

    public static void QueueChunkBox(Vector3Int boxMinimum, Vector3Int boxMaximumExclusive)
    {
        mainThreadBuffer.Add(new JobItem() { Type = JobItemType.AddBox, PositionA = boxMinimum, PositionB = boxMaximumExclusive });
        // Hands the list off early once 1000 jobs pile up within a frame; otherwise Update does
        // it. Interlocked.Exchange installs the new list before the old one is queued.
        if (mainThreadBuffer.Count >= 1000)
        {
            List<JobItem> newBuffer = ObjectPool.Get();
            List<JobItem> oldBuffer = Interlocked.Exchange(ref mainThreadBuffer, newBuffer);
            requestThread.Queue(oldBuffer);
        }
    }

    public static void QueueChunk(Vector3Int newChunk)
    {
        mainThreadBuffer.Add(new JobItem() { Type = JobItemType.Add, PositionA = newChunk });
        if (mainThreadBuffer.Count >= 1000)
        {
            List<JobItem> newBuffer = ObjectPool.Get();
            List<JobItem> oldBuffer = Interlocked.Exchange(ref mainThreadBuffer, newBuffer);
            requestThread.Queue(oldBuffer);
        }
    }

    public static void ReceiveChunk(Vector3Int position)
    {
        // Called from ChunkManager's worker for every arrived chunk position, whether or not the
        // chunk exists locally. The request thread uses it to end that chunk's in-flight entry.
        receiveThreadBuffer.Add(new JobItem() { Type = JobItemType.Remove, PositionA = position });
        if (receiveThreadBuffer.Count >= 1000)
        {
            List<JobItem> newBuffer = ObjectPool.Get();
            List<JobItem> oldBuffer = Interlocked.Exchange(ref receiveThreadBuffer, newBuffer);
            requestThread.Queue(oldBuffer);
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerPositionReceived, "welremex.client.setplayerpos")]
    private static void OnPositionReceived(Vector3 location)
    {
        playerLocation = new Vector3Int(location);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.client.updatechunkrequests")]
    private static void Update()
    {
        if (!GameSceneManager.IsFirstPersonSceneLoaded)
        {
            return;
        }
        // Refreshed from the camera on every frame with the first-person scene loaded;
        // ExtractClosestArea reads it to pick the next area.
        playerLocation = new Vector3Int(PlayerBody.PositionRealCamera);

        if (mainThreadBuffer.Count > 0)
        {
            List<JobItem> newBuffer = ObjectPool.Get();
            List<JobItem> oldBuffer = Interlocked.Exchange(ref mainThreadBuffer, newBuffer);
            requestThread.Queue(oldBuffer);
        }

        if (receiveThreadBuffer.Count > 0)
        {
            List<JobItem> newBuffer = ObjectPool.Get();
            List<JobItem> oldBuffer = Interlocked.Exchange(ref receiveThreadBuffer, newBuffer);
            requestThread.Queue(oldBuffer);
        }

        byte[] package;
        // Sends the packages built by the request thread here on the main thread. While the client
        // is not alive they are dequeued and discarded.
        while (packages.TryDequeue(out package))
        {
            if (ClientWrapper.IsAlive)
            {
                ClientWrapper.Send(package, package.Length, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }

    /// <summary>
    /// Finished request messages, filled by SendRequests on the request thread.
    /// </summary>
    private static Collections.Threadsafe.ThreadedQueue<byte[]> packages = new Collections.Threadsafe.ThreadedQueue<byte[]>(100);
    private static Vector3Int playerLocation;

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.stopthread")]
    private static void StopThread()
    {
        // The first main-menu load creates the request thread and its worker; later loads only
        // clear its state.
        if(requestThread == null)
        {
            requestThread = new RequestThread();
            return;
        }
        requestThread.Reset();
    }

    private static RequestThread requestThread;

    /// <summary>
    /// Recycles job lists between the two buffers and the request thread, which returns each list
    /// after processing it. The lambda empties a list.
    /// </summary>
    private static ThreadedObjectPool<List<JobItem>> ObjectPool = new ThreadedObjectPool<List<JobItem>>(
        null, 
        50, 
        (list) => list.Clear()
        );

    private class RequestThread
    {
        private Threading.ThreadSafeQuitWrapper requestThread;
        private Collections.Threadsafe.ThreadedQueue<List<JobItem>> jobQueue;
        /// <summary>
        /// Areas with pending requests, keyed by area corner position.
        /// </summary>
        private Collections.SortedList<Vector3Int, QueuedArea> queuedAreas;
        /// <summary>
        /// Chunks whose request was sent but not yet answered, mapped to their send time. Used to
        /// avoid queuing them again and passed to CongestionTracker on arrival.
        /// </summary>
        private Dictionary<Vector3Int, double> currentlySentRequests;
        
        /// <summary>
        /// Sum of TrueBits over all areas. It is refreshed after each job list and during each area
        /// extraction.
        /// </summary>
        private int totalRequests;
        public int TotalRequests
        {
            get { return totalRequests; }
        }
        /// <summary>
        /// Earliest time the next area may be sent; AddSpreaderTime moves it forward after each
        /// send.
        /// </summary>
        private double chunkSpreaderTime = 0;

        private CustomSampler samplerRecalculateJob = CustomSampler.Create("RecalculateJob");
        private CustomSampler samplerJobDequeueLoop = CustomSampler.Create("JobDequeueLoop");
        private CustomSampler samplerJobRequestLoop = CustomSampler.Create("JobRequestLoop");

        public RequestThread()
        {
            queuedAreas = new Collections.SortedList<Vector3Int, QueuedArea>(1000);
            currentlySentRequests = new Dictionary<Vector3Int, double>(1000);
            jobQueue = new Collections.Threadsafe.ThreadedQueue<List<JobItem>>(4);
            requestThread = new Threading.ThreadSafeQuitWrapper("ChunkRequests", UpdateLoop, Threading.ThreadSafeQuitWrapper.EQuitType.Automatic, System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Swaps in a fresh job queue rather than clearing it, so lists still in the old queue are
        /// never processed.
        /// </summary>
        public void Reset()
        {
            queuedAreas.Clear();
            currentlySentRequests.Clear();
            jobQueue = new Collections.Threadsafe.ThreadedQueue<List<JobItem>>(4);
        }

        /// <summary>
        /// Any thread may call this. Setting the event wakes UpdateLoop from its 10 ms or 100 ms
        /// wait.
        /// </summary>
        public void Queue(List<JobItem> jobs)
        {
            jobQueue.Enqueue(jobs);
            requestThread.AutoResetEvent.Set();
        }

        /// <summary>
        /// Runs one pass: it first folds all queued job lists into area bitmasks, then sends areas
        /// while both the spreader time and the congestion budget allow.
        /// </summary>
        private bool UpdateLoop(Threading.ThreadSafeQuitWrapper wrapper)
        {
            DebugStats.StartGraph(GraphType.ChunkRequests);
            // With no world loaded, jobs stay queued and the thread checks again after up to 100
            // ms.
            if (GameManager.WorldContext.World == null)
            {
                DebugStats.StopGraph(GraphType.ChunkRequests);
                wrapper.AutoResetEvent.WaitOne(100);
                return true;
            }

            List<JobItem> itemlist;
            while (wrapper.KeepAlive && jobQueue.TryDequeue(out itemlist))
            {
                for (int i = 0; i < itemlist.Count && wrapper.KeepAlive; i++)
                {
                    JobItem item = itemlist[i];
                    switch (item.Type)
                    {
                        case JobItemType.Add:
                            // A chunk already in flight is not queued again.
                            if (!currentlySentRequests.ContainsKey(item.PositionA))
                            {
                                Vector3Int ap = QueuedArea.GetAreaPosition(item.PositionA);
                                QueuedArea qas;
                                int qasIndex;
                                if (queuedAreas.Contains(ap, out qasIndex))
                                {
                                    qas = queuedAreas.GetValueAtIndex(qasIndex);
                                }
                                else
                                {
                                    qas = new QueuedArea(ap);
                                    queuedAreas.Add(ap, qas, qasIndex);
                                }
                                qas.Queue(QueuedArea.GetAreaIndex(item.PositionA));
                            }
                            break;
                        case JobItemType.AddBox:
                            {
                                //cache range (from, to)
                                Vector3Int vF = item.PositionA;
                                // Turns the exclusive maximum into the last chunk included. For
                                // example, a box from (0,0,0) to (256,128,128) gives vT =
                                // (240,112,112), which spans the areas at x = 0 and x = 128 with y
                                // and z at 0.
                                Vector3Int vT = item.PositionB.Add(-16, -16, -16);
                                //chunk requests are sent in 8x8x8 chunks (128x128x128 blocks) areas
                                Vector3Int vFaP = QueuedArea.GetAreaPosition(vF);
                                Vector3Int vTaP = QueuedArea.GetAreaPosition(vT);
                                for (int ax = vFaP.x; ax <= vTaP.x; ax += 128)
                                {
                                    for (int ay = vFaP.y; ay <= vTaP.y; ay += 128)
                                    {
                                        for (int az = vFaP.z; az <= vTaP.z; az += 128)
                                        {
                                            Vector3Int queuePos = new Vector3Int(ax, ay, az); //position of the queued area
                                            QueuedArea qas;
                                            int qasIndex;
                                            if (queuedAreas.Contains(queuePos, out qasIndex))
                                            {
                                                qas = queuedAreas.GetValueAtIndex(qasIndex);
                                            }
                                            else
                                            {
                                                qas = new QueuedArea(queuePos);
                                                queuedAreas.Add(queuePos, qas, qasIndex);
                                            }
                                            //loop over all queued chunks in the above area
                                            Vector3Int computedFrom = Vector3Int.Max(vF, queuePos);
                                            // Clamps the box to this area, whose last chunk lies
                                            // 112 blocks from its corner. In the example both
                                            // areas are covered end to end, so QueueAll sets their
                                            // bits in one call instead of running the inner loops.
                                            Vector3Int computedTo = Vector3Int.Min(vT, queuePos.Add(7 * 16, 7 * 16, 7 * 16));
                                            if(computedFrom == queuePos &&
                                                computedTo == queuePos.Add(7 * 16, 7 * 16, 7 * 16))
                                            {
                                                qas.QueueAll(currentlySentRequests);
                                                continue;
                                            }
                                            for (int x = computedFrom.x; x <= computedTo.x; x += 16)
                                            {
                                                for (int y = computedFrom.y; y <= computedTo.y; y += 16)
                                                {
                                                    for (int z = computedFrom.z; z <= computedTo.z; z += 16)
                                                    {
                                                        Vector3Int v = new Vector3Int(x, y, z); //chunk position in world
                                                        //if it's not already sent by the last call, we can queue it now
                                                        if (!currentlySentRequests.ContainsKey(v))
                                                        {
                                                            qas.Queue(QueuedArea.GetAreaIndex(v));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        // An arrived chunk leaves the in-flight map, and its send time is passed
                        // to CongestionTracker.
                        case JobItemType.Remove:
                            double sentTime;
                            if (currentlySentRequests.TryGetValue(item.PositionA, out sentTime))
                            {
                                CongestionTracker.ReceivedChunk(sentTime);
                                currentlySentRequests.Remove(item.PositionA);
                            }
                            break;
                    }
                }
                // Returns the list to the pool, then recounts totalRequests over every area.
                ObjectPool.Return(itemlist);

                totalRequests = 0;
                for (int i = 0; i < queuedAreas.Count; i++)
                {
                    totalRequests += queuedAreas.GetValueAtIndex(i).TrueBits;
                }
            }

            DebugStats.StopGraph(GraphType.ChunkRequests);
            if(!wrapper.KeepAlive)
            {
                return false;
            }
            DebugStats.StartGraph(GraphType.ChunkRequests);
            //only do a request if we have a queue
            if (queuedAreas.Count > 0)
            {
                // Asks CongestionTracker for a request budget based on how many requests are in
                // flight. The budget is refilled only once it is spent, and the loop stops when it
                // comes back zero or less.
                int remainingRequests = 0;
                while (wrapper.KeepAlive && queuedAreas.Count > 0)
                {
                    // Stops while the current time is still before chunkSpreaderTime.
                    if (Time.SecondsSinceStartDoubleThisFrame - chunkSpreaderTime < 0)
                    {
                        break;
                    }
                    if(remainingRequests <= 0)
                    {
                        remainingRequests = CongestionTracker.RequestsToAdd(currentlySentRequests.Count);
                        if (remainingRequests <= 0)
                        {
                            break;
                        }
                    }
                    // Also refreshes totalRequests, which AddSpreaderTime reads. The extracted
                    // area is not put back, so bits for chunks that were not sendable leave the
                    // queue.
                    QueuedArea area = ExtractClosestArea(out totalRequests);
                    if (area != null)
                    {
                        int sentRequests = area.SendRequests(GameManager.WorldContext.World, currentlySentRequests, packages);
                        remainingRequests -= sentRequests;
                        AddSpreaderTime(sentRequests);
                    }
                    
                }
            }
            if (queuedAreas.Count == 0)
            {
                totalRequests = 0;
            }

            DebugStats.StopGraph(GraphType.ChunkRequests);

            DebugStats.SetStat(NumberType.QueuedChunks, totalRequests);
            DebugStats.SetStat(NumberType.ChunksInTransfer, currentlySentRequests.Count);

            if(!wrapper.KeepAlive)
            {
                return false;
            }
            // Waits up to 10 ms between passes, unless Queue sets the event first.
            wrapper.AutoResetEvent.WaitOne(10);
            return true;
        }

        private void AddSpreaderTime(int sentChunks)
        {
            // The spacing per sent chunk shrinks as the queue grows. totalRequests is scaled by 64
            // for a draw distance of 256 or less, by 8 at exactly 512, and left as is otherwise; 5
            // divided by that is capped at 0.5 ms. Example: 1000 requests at 256 gives 5 / 64000,
            // about 0.078 ms, so 20 sent chunks move the spreader about 1.56 ms ahead. With zero
            // requests the division gives infinity, and the step is 0.5 ms.
            int drawDistance = SavedVariables.Get.DrawDistance;
            double expTotalTimePerFrame = totalRequests;
            if (drawDistance <= 256)
            {
                expTotalTimePerFrame *= 8 * 8;
            }
            else if (drawDistance == 512)
            {
                expTotalTimePerFrame *= 1 * 8;
            }
            double minimumTime = Math.Min(0.0005, 5 / expTotalTimePerFrame);
            //If we're at more than 100ms away from sending, seems something is broken.
            chunkSpreaderTime = Math.Max(Time.SecondsSinceStartDoubleThisFrame - 0.1, chunkSpreaderTime + minimumTime * sentChunks);
        }

        /// <summary>
        /// Scans every area linearly and picks the one with the lowest ChunkSendPriority relative
        /// to the player, summing TrueBits along the way. The chosen area is removed from the list.
        /// Returns null when the queue was empty or the area held only chunks outside the world.
        /// </summary>
        private QueuedArea ExtractClosestArea(out int totalRequests)
        {
            Vector3Int playerPos = playerLocation;
            float closestArea = float.MaxValue;
            int closestIndex = -1;
            totalRequests = 0;
            for (int i = 0; i < queuedAreas.Count; i++)
            {
                QueuedArea area = queuedAreas.GetValueAtIndex(i);
                totalRequests += area.TrueBits;
                float dist = ChunkSendPriority.Get(area.AreaPosition, playerPos);
                if (dist < closestArea)
                {
                    closestArea = dist;
                    closestIndex = i;
                }
            }
            if (closestIndex >= 0)
            {
                var result = queuedAreas.GetValueAtIndex(closestIndex);
                queuedAreas.RemoveAt(closestIndex);
                if(result.RemoveOutOfBounds(GameManager.WorldContext.World, this))
                {
                    return null;
                }
                return result;
            }
            return null;
        }
    }

    /// <summary>
    /// Add queues one chunk, AddBox queues a box whose PositionB is its exclusive maximum, and
    /// Remove reports an arrival.
    /// </summary>
    private enum JobItemType : byte
    {
        Add,
        AddBox,
        Remove
    }

    private struct JobItem
    {
        public JobItemType Type;
        public Vector3Int PositionA;
        public Vector3Int PositionB;
    }

    /// <summary>
    /// Pending requests for one 8x8x8-chunk area, one bit per chunk. TrueBits counts the set bits
    /// and has to be kept in step with Bits on every change.
    /// </summary>
    private class QueuedArea
    {
        public readonly Vector3Int AreaPosition;
        public Collections.BitArray Bits;
        public int TrueBits;

        public QueuedArea(Vector3Int areaPosition)
        {
            Bits = new Collections.BitArray(512);
            AreaPosition = areaPosition;
        }

        public void QueueAll(Dictionary<Vector3Int, double> sentRequests)
        {
            // Covers all 512 chunks, from the corner up to but excluding corner plus 128 on each
            // axis, skipping chunks already in flight.
            Vector3Int to = AreaPosition.Add(8 * 16, 8 * 16, 8 * 16);
            for (int x = AreaPosition.x; x < to.x; x += 16)
            {
                for (int y = AreaPosition.y; y < to.y; y += 16)
                {
                    for (int z = AreaPosition.z; z < to.z; z += 16)
                    {
                        Vector3Int v = new Vector3Int(x, y, z);
                        if (!sentRequests.ContainsKey(v))
                        {
                            if (Bits.SetBitTrue(GetAreaIndex(v)))
                            {
                                TrueBits++;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds one message for this area: the corner position, then each requested chunk's area
        /// index as the difference from the previous index, ending with -1, all compressed into the
        /// outer builder. Example: indices 3, 10 and 153 are written as 3, 7, 143, -1. Only chunks
        /// that exist and are still RequestedData are sent, and each is recorded in sentRequests
        /// with the current time. The returned count feeds the spreader and the congestion budget.
        /// </summary>
        public int SendRequests(World world, Dictionary<Vector3Int, double> sentRequests, Collections.Threadsafe.ThreadedQueue<byte[]> packages)
        {
            if (TrueBits == 0)
            {
                return 0;
            }
            int sentRequestsCount = 0;

            using (ByteBuilder bb = ByteBuilder.Get())
            {
                // The leading message type is written as the enum's default value.
                bb.Write(default(ServerMessageType));
                using (ByteBuilder bbContent = ByteBuilder.Get())
                {
                    bbContent.WriteChunkPosition(AreaPosition);
                    int lastAreaIndex = 0;
                    for (int intindex = 0; intindex < 16; intindex++)
                    {
                        int val = Bits.Data[intindex];
                        if (val == 0)
                        {
                            continue;
                        }

                        for (int intsubindex = 0; intsubindex < 32; intsubindex++)
                        {
                            if ((val & (1 << (intsubindex % 32))) != 0)
                            {
                                // Decodes the bit position back into chunk offsets, the inverse of
                                // GetAreaIndex. Index 153 is word 4, bit 25, which gives x 2, y 3
                                // + 0 = 3, z 1, that is (32, 48, 16) blocks from the corner.
                                int x = intindex / 2;
                                int y = intsubindex / 8 + (intindex % 2) * 4;
                                int z = intsubindex % 8;
                                Vector3Int chunkPos = AreaPosition.Add(x * 16, y * 16, z * 16);
                                var chunk = GameManager.WorldContext.World.GetChunk(chunkPos);
                                if (chunk != null && chunk.ChunkType == ChunkType.RequestedData)
                                {
                                    sentRequests.Add(chunkPos, Time.SecondsSinceStartDoubleThisFrame);
                                    int areaIndex = intindex * 32 + intsubindex;
                                    bbContent.WriteVariable(areaIndex - lastAreaIndex);
                                    lastAreaIndex = areaIndex;
                                    sentRequestsCount++;
                                }
                            }
                        }
                    }

                    if (sentRequestsCount > 0 && ClientWrapper.IsAlive)
                    {
                        bbContent.WriteVariable(-1);
                        bb.WriteCompressed(bbContent);
                        packages.Enqueue(bb.ToArray());
                    }
                }
            }

            return sentRequestsCount;
        }

        /// <summary>
        /// Returns true only when the area has set bits and none of them lies inside the world. An
        /// area whose two opposite corners are both roughly inside the world is left untouched.
        /// Otherwise bits for chunks outside the world are cleared and TrueBits is lowered to
        /// match.
        /// </summary>
        public bool RemoveOutOfBounds(World world, RequestThread requests)
        {
            if (TrueBits == 0)
            {
                return false;
            }
            if (world.ContainsRoughly(AreaPosition))
            {
                if (world.ContainsRoughly(AreaPosition.Add(7 * 16, 7 * 16, 7 * 16)))
                {
                    return false;
                }
            }
            bool hadContent = false;
            for (int intindex = 0; intindex < 16; intindex++)
            {
                int val = Bits.Data[intindex];
                if (val == 0)
                {
                    continue;
                }
                for (int intsubindex = 0; intsubindex < 32; intsubindex++)
                {
                    if ((val & (1 << (intsubindex % 32))) != 0)
                    {
                        int x = intindex / 2;
                        int y = intsubindex / 8 + (intindex % 2) * 4;
                        int z = intsubindex % 8;
                        Vector3Int chunkpos = AreaPosition.Add(x * 16, y * 16, z * 16);
                        if (world.ContainsRoughly(chunkpos))
                        {
                            hadContent = true;
                        }
                        else
                        {
                            TrueBits--;
                            val &= ~(1 << intsubindex);
                        }
                    }
                }
                // Writes the changed word back so the cleared bits persist.
                Bits.Data[intindex] = val;
            }
            return !hadContent;
        }

        public bool Contains(int index)
        {
            return Bits[index];
        }

        public void Queue(int index)
        {
            if (Bits.SetBitTrue(index))
            {
                TrueBits++;
            }
        }

        /// <summary>
        /// Maps a chunk position to an index from 0 to 511, computed as 64 x + 8 y + z in chunk
        /// units within its area. Example: a local offset of (32, 48, 16) gives 128 + 24 + 1 = 153.
        /// </summary>
        public static int GetAreaIndex(Vector3Int chunk)
        {
            chunk &= 127; //get local area offset
            return chunk.x * 4 + chunk.y / 2 + chunk.z / 16;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static Vector3Int GetAreaPosition(Vector3Int chunk)
        {
            // Masking with -128 clears the low seven bits, rounding toward negative infinity: 200
            // becomes 128 and -16 becomes -128.
            return chunk & -128; //round down to nearest 8x8x8 chunks
        }
    }
}
