// Stand-in state of a local Steam client: one signed-in user with no friends and no listed servers; kept in memory (the workshop's installed items are folders, see SteamUGC).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    internal sealed class Session
    {
        public readonly Queue<Action> Pending = new Queue<Action>();
        public readonly CSteamID User = new CSteamID(76561197960265729);
        public readonly string PersonaName = "Player";

        public bool StatsLoaded;
        public readonly Dictionary<string, int> IntStats = new Dictionary<string, int>();
        public readonly Dictionary<string, float> FloatStats = new Dictionary<string, float>();
        public readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();
        public uint LastTicket;

        public int LastServerQuery;
        public readonly HashSet<HServerQuery> ServerQueries = new HashSet<HServerQuery>();
        public long LastServerList;
        public readonly Dictionary<HServerListRequest, (ISteamMatchmakingServerListResponse Response, List<gameserveritem_t> Servers)> ServerLists = new Dictionary<HServerListRequest, (ISteamMatchmakingServerListResponse, List<gameserveritem_t>)>();
        /// <summary>Servers added by AddFavoriteGame, with their favorite/history flags.</summary>
        public readonly List<(servernetadr_t Address, uint Flags)> Favorites = new List<(servernetadr_t, uint)>();

        /// <summary>Workshop items the user created, oldest first.</summary>
        public readonly List<SteamUGCDetails_t> Items = new List<SteamUGCDetails_t>();
        public ulong LastHandle;
        public readonly Dictionary<UGCUpdateHandle_t, ItemUpdate> Updates = new Dictionary<UGCUpdateHandle_t, ItemUpdate>();
        public readonly Dictionary<UGCQueryHandle_t, SteamUGCDetails_t[]> UGCQueries = new Dictionary<UGCQueryHandle_t, SteamUGCDetails_t[]>();

        public sealed class ItemUpdate
        {
            public PublishedFileId_t Item;
            public string Content;
            public string Preview;
            public string Tags;
        }
    }
}
