/*
 * Two plain enums numbered from zero: GraphType names series that can be drawn as graphs, and
 * NumberType names single values that can be shown.
 */
using TMPro;
using UnityEngine;

namespace MelroRia
{
    public enum GraphType
    {
        FrameTime,
        UnityThread,
        Scripts,
        ChunkManager,
        ChunkRequests,
        NetworkTCPSending
    }

    /// <summary>
    /// Position is split into PositionX, PositionY and PositionZ, so each axis is a separate
    /// reading.
    /// </summary>
    public enum NumberType
    {
        ReceivedBytes,
        SendBytes,
        PositionX,
        PositionY,
        PositionZ,
        QueuedChunks,
        ChunksInTransfer,
        ChunkUpdatesQueued,
        ChunkTransferWindow,
        DayTime,
        MonoMemoryUsedMB,
        TimeSinceHeartBeat,
        RTTLastMS,
        RTTMinMS,
        AmbientLightSun,
        AmbientLightSky
    }
}
