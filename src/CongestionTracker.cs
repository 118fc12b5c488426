using Welremex;
using Shared.Networking;

using UnityEngine;

using static ModLoader;
using MelroRia;
using SharedNetworking = Shared.Networking;

[ModManager]   
public static class CongestionTracker
{
    const float HEARTBEAT_INTERVAL = 0.5f; // RealTime seconds

    const int TRANSFER_WINDOW_INITIAL = 3000;
    const int TRANSFER_WINDOW_MINIMUM = 300;
    const int TRANSFER_WINDOW_MAXIMUM = 50000;
    const float MAX_PING_CONST = 2f;     // seconds
    const float MAX_PING_MULTI = 3f;     // ping scaling factor

    // size adjustments (all RealTime seconds)
    const float TRANSFER_WINDOW_COOLDOWN_CONST = 0.6f;
    const float TRANSFER_WINDOW_COOLDOWN_MULTI = 3f;
    const float TRANSFER_WINDOW_GROWTH_MULTI = 1.1f;      // multiplies
    const float TRANSFER_WINDOW_SHRINK_MULTI = 0.7f;      // multiplies

    static int ChunkMakingInFlightMax;
    static float pingMinimum; // Calculate from heartbeat packets
    static float minChunkPing;
    static double lastSentHeartbeat, timeNow;
    static double lastWindowChange;

    /// <summary>
    /// With pingMinimum 0.05 s: 2 + 0.05 * 3 = 2.15 s. Until the first heartbeat, pingMinimum is
    /// float.MaxValue, so this and the cooldown are infinite and the window never changes.
    /// </summary>
    static float MaxChunkPing {
        get {
            return MAX_PING_CONST + pingMinimum * MAX_PING_MULTI;
        }
    }

    /// <summary>
    /// With pingMinimum 0.05 s: 0.6 + 0.05 * 3 = 0.75 s.
    /// </summary>
    static float MinWindowChangeCooldown {
        get {
            return TRANSFER_WINDOW_COOLDOWN_CONST + pingMinimum * TRANSFER_WINDOW_COOLDOWN_MULTI;
        }
    }

    public static void ReceivedChunk(double timeSent) {
        // minChunkPing grows by deltaTime every frame, so without fresh low samples it drifts up
        // until it passes MaxChunkPing.
        minChunkPing = Math.Min(minChunkPing, (float)(timeNow - timeSent));
        if (minChunkPing > MaxChunkPing && (timeNow - lastWindowChange > 0.5f * MinWindowChangeCooldown)) {
            // slow drop into decrease window
            ChunkMakingInFlightMax = Math.Clamp((int)(ChunkMakingInFlightMax * TRANSFER_WINDOW_SHRINK_MULTI), TRANSFER_WINDOW_MINIMUM, TRANSFER_WINDOW_MAXIMUM);
            lastWindowChange = timeNow;
        }
    }

    public static void ReceivedHeartbeat(double packageSentTime) {
        float ping = (float)(timeNow - packageSentTime);

        if (ping > MaxChunkPing
        && (timeNow - lastWindowChange > 0.5f * MinWindowChangeCooldown)) {
            // slow drop into decrease window
            ChunkMakingInFlightMax = Math.Clamp((int)(ChunkMakingInFlightMax * TRANSFER_WINDOW_SHRINK_MULTI), TRANSFER_WINDOW_MINIMUM, TRANSFER_WINDOW_MAXIMUM);
            lastWindowChange = timeNow;
        }
        DebugStats.SetStat(NumberType.RTTLastMS, 1000 * ping);
        DebugStats.SetStat(NumberType.ChunkTransferWindow, ChunkMakingInFlightMax);
        // pingMinimum only ever falls; Reset is the only thing that raises it.
        if (ping < pingMinimum) {
            pingMinimum = ping;
            DebugStats.SetStat(NumberType.RTTMinMS, 1000 * pingMinimum);
        }
    }

    /// <summary>
    /// Determined via pingMinimum and current pings whether to generate new chunk requests,
    /// and possibly change the sending window for new chunks.
    /// </summary>
    /// <param name="queuedNetwork">number of chunks queued on local network to be sent to server (should be at most 1 ever). Used to simulate server response.</param>
    /// <returns>integer number of new chunk requests to make (between negative or zero and several dozens)</returns>
    public static int RequestsToAdd(int queuedNetwork) {
        int queuedLocal = ChunkManager.ChunksQueued; // other mods might queue more (updates for example), it's ok
        // With nothing queued on the network, growth may happen every 3 * pingMinimum. Otherwise
        // it waits the full cooldown.
        float waitPeriodForRequest = queuedNetwork == 0 ? pingMinimum * 3.0f : MinWindowChangeCooldown;

        // increase the transfer window only if limited by ping
        if (queuedLocal < 500
        && (timeNow - lastWindowChange > waitPeriodForRequest)
        && (minChunkPing < MaxChunkPing) // limited by ping
        && (ChunkRequests.TotalRequests > 3 * ChunkMakingInFlightMax) // though really we want latency*bandwidth, we do have this condition
        ) {
            // For example, 3000 becomes 3300.
            ChunkMakingInFlightMax = Math.Clamp((int)(ChunkMakingInFlightMax * TRANSFER_WINDOW_GROWTH_MULTI), TRANSFER_WINDOW_MINIMUM, TRANSFER_WINDOW_MAXIMUM);
            lastWindowChange = timeNow;
        }
        // The result is negative when queued chunks already exceed the window.
        return ChunkMakingInFlightMax - queuedLocal - queuedNetwork;
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.congestionreset")]
    static void Reset() {
        // Runs on main menu load, so each session starts at 3000 with an unknown minimum ping.
        ChunkMakingInFlightMax = TRANSFER_WINDOW_INITIAL;
        pingMinimum = float.MaxValue;
    }

    [ModCallback(EModCallbackType.OnUpdate, "welremex.client.congestionupdate")]
    static void Update() {
        if (!ClientWrapper.IsAlive)
            return;

        timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame;
        minChunkPing += UnityEngine.Time.deltaTime;

        // send heartbeat packets back to server to gauge our current RTT & bandwidth
        if (timeNow - lastSentHeartbeat >= HEARTBEAT_INTERVAL) {
            lastSentHeartbeat = timeNow;
            using (var heartbeatPacket = ByteBuilder.Get()) {
                heartbeatPacket.Write(ServerMessageType.ClientHeartBeat);
                heartbeatPacket.Write(timeNow);
                ClientWrapper.Send(heartbeatPacket);
            }
        }
    }
}
