using Client.NPCs;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    /// <summary>
    /// The table of known NPCs, by identifier and by the chunk of their last network position.
    /// </summary>
    public static class NPCManagerInternal
    {
        /// <summary>
        /// An NPC whose last network update is older than this is discarded, as the server sends
        /// no updates for NPCs out of the player's range.
        /// </summary>
        private const float UpdateTimeout = 10f;

        private struct Entry
        {
            public NPCBase NPC;
            public Vector3Int Chunk;
        }

        private static SortedList<NPCIdentifier, Entry> NPCs = new SortedList<NPCIdentifier, Entry>(256);

        private static SortedList<Vector3Int, SortedList<NPCIdentifier, NPCBase>> NPCsByChunk = new SortedList<Vector3Int, SortedList<NPCIdentifier, NPCBase>>(64);

        private static System.Collections.Generic.List<NPCIdentifier> TimedOut = new System.Collections.Generic.List<NPCIdentifier>();

        public static void Release()
        {
            for (int i = 0; i < NPCs.Count; i++)
            {
                NPCs.GetValueAtIndex(i).NPC.OnDiscard();
            }
            NPCs.Clear();
            NPCsByChunk.Clear();
        }

        /// <summary>
        /// Reads records until the end of the message: varint id, ushort type, position (3 floats),
        /// varuint yaw in degrees, bool fully server controlled. A record of a type not yet received
        /// asks for the types and is skipped; the NPC appears with a later update.
        /// </summary>
        public static void UpdatePosition(ByteReader data)
        {
            while (!data.AtEnd)
            {
                NPCIdentifier id = data.ReadVariableInt();
                NPCType type = new NPCType(data.ReadU16());
                Vector3 position = data.ReadVector3Single();
                Quaternion rotation = Quaternion.Euler(0f, data.ReadVariableUInt(), 0f);
                bool isFullyServerControlled = data.ReadBool();

                if (!NPCType.IsReceived(type))
                {
                    NPCType.RequestTypes();
                    continue;
                }

                Vector3Int chunk = new Vector3Int(position).ToChunk();
                if (NPCs.TryGetValue(id, out Entry entry))
                {
                    entry.NPC.Update(type, position, rotation, isFullyServerControlled);
                    if (entry.Chunk != chunk)
                    {
                        RemoveFromChunk(entry.Chunk, id);
                        entry.Chunk = chunk;
                        NPCs[id] = entry;
                        AddToChunk(chunk, entry.NPC);
                    }
                }
                else
                {
                    entry = new Entry { NPC = new NPCBase(type, id, position, rotation), Chunk = chunk };
                    NPCs.Add(id, entry);
                    AddToChunk(chunk, entry.NPC);
                }
            }
        }

        /// <summary>
        /// Moves every body towards its network goal, chunk by chunk: bodies in chunks outside the
        /// main camera's view take the culled update. Bodies without a network update for
        /// <see cref="UpdateTimeout"/> seconds are discarded.
        /// </summary>
        public static void UpdateVisualPositions()
        {
            NPCBody.VisualUpdateData data = new NPCBody.VisualUpdateData
            {
                timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame,
                timeDelta = UnityEngine.Time.deltaTime,
                origin = FloatingOrigin.OriginFloats
            };
            Plane[] frustum = Welremex.Math.BorrowMainCameraFrameFrustrumPlanes();
            Vector3 player = PlayerController.LastRealPosition;

            for (int i = 0; i < NPCsByChunk.Count; i++)
            {
                Vector3 chunkCenter = NPCsByChunk.GetKeyAtIndex(i).Vector + new Vector3(Chunk.xSize / 2, Chunk.ySize / 2, Chunk.zSize / 2);
                data.chunkCenterDistance = Vector3.Distance(player, chunkCenter);
                // The chunk is grown by two blocks, as bodies stand up to that far outside it.
                bool culled = frustum != null && !Welremex.Math.TestPlanesAABB(frustum, new Bounds(chunkCenter - data.origin, new Vector3(Chunk.xSize + 4, Chunk.ySize + 4, Chunk.zSize + 4)));

                SortedList<NPCIdentifier, NPCBase> list = NPCsByChunk.GetValueAtIndex(i);
                for (int j = 0; j < list.Count; j++)
                {
                    NPCBody body = list.GetValueAtIndex(j).body;
                    float sinceUpdate = culled ? body.UpdateVisualPositionCulled(ref data) : body.UpdateVisualPosition(ref data);
                    if (sinceUpdate > UpdateTimeout)
                    {
                        TimedOut.Add(list.GetKeyAtIndex(j));
                    }
                }
            }

            for (int i = 0; i < TimedOut.Count; i++)
            {
                Remove(TimedOut[i]);
            }
            TimedOut.Clear();
        }

        public static void Remove(NPCIdentifier ID)
        {
            if (TryTake(ID, out NPCBase npc))
            {
                npc.OnDiscard();
            }
        }

        public static void Ragdoll(NPCIdentifier ID)
        {
            if (TryTake(ID, out NPCBase npc))
            {
                npc.OnRagdoll();
            }
        }

        public static bool Exists(NPCIdentifier ID)
        {
            return NPCs.ContainsKey(ID);
        }

        public static bool TryGetByChunk(Vector3Int chunk, out SortedList<NPCIdentifier, NPCBase> list)
        {
            return NPCsByChunk.TryGetValue(chunk, out list);
        }

        /// <summary>
        /// Null when the NPC is not known.
        /// </summary>
        public static NPCBase GetNPCBase(NPCIdentifier ID)
        {
            return NPCs.TryGetValue(ID, out Entry entry) ? entry.NPC : null;
        }

        /// <summary>
        /// Removes the NPC from both tables.
        /// </summary>
        private static bool TryTake(NPCIdentifier ID, out NPCBase npc)
        {
            if (!NPCs.TryGetValue(ID, out Entry entry))
            {
                npc = null;
                return false;
            }
            NPCs.Remove(ID);
            RemoveFromChunk(entry.Chunk, ID);
            npc = entry.NPC;
            return true;
        }

        private static void AddToChunk(Vector3Int chunk, NPCBase npc)
        {
            if (!NPCsByChunk.TryGetValue(chunk, out SortedList<NPCIdentifier, NPCBase> list))
            {
                list = new SortedList<NPCIdentifier, NPCBase>(4);
                NPCsByChunk.Add(chunk, list);
            }
            list.Add(npc.identifier, npc);
        }

        /// <summary>
        /// A chunk left without NPCs is dropped from the table.
        /// </summary>
        private static void RemoveFromChunk(Vector3Int chunk, NPCIdentifier ID)
        {
            SortedList<NPCIdentifier, NPCBase> list = NPCsByChunk[chunk];
            list.Remove(ID);
            if (list.Count == 0)
            {
                NPCsByChunk.Remove(chunk);
            }
        }
    }
}
