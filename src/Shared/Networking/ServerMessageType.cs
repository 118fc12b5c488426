namespace Shared.Networking
{
    /// <summary>
    /// Message types the client sends, written as a ushort at the start of each message. The
    /// fixed values are those NetworkSteam and ChunkRequests write by number.
    /// </summary>
    public enum ServerMessageType : ushort
    {
        /// <summary>
        /// Compressed: chunk position of the 128-block area, variable index deltas, -1.
        /// </summary>
        RequestChunks = 0,
        ClientHeartBeat,
        RequestLoadingData,
        Password,
        SetLocale,
        SetDrawDistance,
        PlayerName,
        RequestSelectedLocale,
        ClientTerminated = 8,
        BlockChange,
        RequestProjectHit,
        ChatMessageRegular,
        RequestNetworkMenu,
        RequestGUILayout,
        RequestRespawn,
        UpdateHappinessWeight,
        HoverRequest,
        RecipeSetLimit,
        /// <summary>
        /// No payload; sent over Steam P2P after buffered sends.
        /// </summary>
        BufferFlush = 18,
        RecipeSetPriority,
        StatRequest,
        ClientToServerActionQueue,
        /// <summary>
        /// First message of NetworkSteam: int major, minor, build, ulong Steam ID, string password.
        /// </summary>
        ConnectionRequest = 22,
        /// <summary>
        /// Int ticket length and the ticket, or -1 when no ticket is required.
        /// </summary>
        AuthTicket = 23,
        ModLoaderCallbacks,
        NetworkUI_Callback,
        NetworkUI_StorageUpdate,
        PlayerDeath,
        PlayerTakeDamage,
        PlayerUpdate,
        TriggerLongPressClick,
        BlockDialogueTrigger,
        /// <summary>
        /// No payload; answered with ReceiveNPCTypes.
        /// </summary>
        RequestNPCTypes,
    }
}
