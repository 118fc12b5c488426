// Stand-in for Steamworks.NET's SteamMatchmakingServers: the master server lists nothing and no server is queried; the history list holds the servers AddFavoriteGame recorded, none answering.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Each list request gets a fresh handle and keeps its servers and response under it, and is
    /// answered through SteamAPI.Post: every listed server gets a failure call, then the list
    /// completes. Ping, player and rules queries likewise post only a failure, unless they are
    /// cancelled first.
    /// </summary>
    public static class SteamMatchmakingServers
    {
        /// <summary>
        /// The app id and filters are ignored here, unlike Steam, which uses them to choose which
        /// servers are listed.
        /// </summary>
        public static HServerListRequest RequestInternetServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
        {
            return Request(pRequestServersResponse, new List<gameserveritem_t>());
        }

        public static HServerListRequest RequestFriendsServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
        {
            return Request(pRequestServersResponse, new List<gameserveritem_t>());
        }

        public static HServerListRequest RequestHistoryServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
        {
            List<gameserveritem_t> servers = new List<gameserveritem_t>();
            foreach ((servernetadr_t address, uint flags) in SteamAPI.Local.Favorites)
                if ((flags & 2) != 0)
                    servers.Add(new gameserveritem_t { m_NetAdr = address });
            return Request(pRequestServersResponse, servers);
        }

        public static void RefreshQuery(HServerListRequest hRequest)
        {
            SteamAPI.Post(() =>
            {
                if (!SteamAPI.Local.ServerLists.TryGetValue(hRequest, out var list))
                    return;
                for (int i = 0; i < list.Servers.Count; i++)
                    list.Response.Failed(hRequest, i);
                list.Response.Complete(hRequest, list.Servers.Count == 0 ? EMatchMakingServerResponse.eNoServersListedOnMasterServer : EMatchMakingServerResponse.eServerFailedToRespond);
            });
        }

        public static void ReleaseRequest(HServerListRequest hServerListRequest) => SteamAPI.Local.ServerLists.Remove(hServerListRequest);

        public static gameserveritem_t GetServerDetails(HServerListRequest hRequest, int iServer) => SteamAPI.Local.ServerLists[hRequest].Servers[iServer];

        public static HServerQuery PingServer(uint unIP, ushort usPort, ISteamMatchmakingPingResponse pRequestServersResponse) => Query(pRequestServersResponse.Failed);

        public static HServerQuery PlayerDetails(uint unIP, ushort usPort, ISteamMatchmakingPlayersResponse pRequestServersResponse) => Query(pRequestServersResponse.Failed);

        public static HServerQuery ServerRules(uint unIP, ushort usPort, ISteamMatchmakingRulesResponse pRequestServersResponse) => Query(pRequestServersResponse.Failed);

        public static void CancelServerQuery(HServerQuery hServerQuery) => SteamAPI.Local.ServerQueries.Remove(hServerQuery);

        private static HServerListRequest Request(ISteamMatchmakingServerListResponse response, List<gameserveritem_t> servers)
        {
            HServerListRequest request = new HServerListRequest(new IntPtr(++SteamAPI.Local.LastServerList));
            SteamAPI.Local.ServerLists[request] = (response, servers);
            RefreshQuery(request);
            return request;
        }

        /// <summary>No server is reachable from the stand-in, so a query not cancelled meanwhile fails.</summary>
        private static HServerQuery Query(Action failed)
        {
            HServerQuery query = new HServerQuery(++SteamAPI.Local.LastServerQuery);
            SteamAPI.Local.ServerQueries.Add(query);
            SteamAPI.Post(() =>
            {
                if (SteamAPI.Local.ServerQueries.Remove(query))
                    failed();
            });
            return query;
        }
    }
}
