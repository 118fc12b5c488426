// Stand-in for Steamworks.NET's ISteamMatchmaking*Response classes: the handlers a server browser request reports to.
using System;

namespace Steamworks
{
    public class ISteamMatchmakingServerListResponse
    {
        public delegate void ServerResponded(HServerListRequest hRequest, int iServer);
        public delegate void ServerFailedToRespond(HServerListRequest hRequest, int iServer);
        public delegate void RefreshComplete(HServerListRequest hRequest, EMatchMakingServerResponse response);

        internal readonly ServerFailedToRespond Failed;
        internal readonly RefreshComplete Complete;

        /// <summary>
        /// Unlike Steamworks.NET, this stub drops the server-responded handler, so this response
        /// can report only failures and refresh completion.
        /// </summary>
        public ISteamMatchmakingServerListResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond, RefreshComplete onRefreshComplete)
        {
            Failed = onServerFailedToRespond;
            Complete = onRefreshComplete;
        }
    }

    public class ISteamMatchmakingPingResponse
    {
        public delegate void ServerResponded(gameserveritem_t server);
        public delegate void ServerFailedToRespond();

        internal readonly Action Failed;

        public ISteamMatchmakingPingResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond)
        {
            Failed = new Action(onServerFailedToRespond);
        }
    }

    public class ISteamMatchmakingPlayersResponse
    {
        public delegate void AddPlayerToList(string pchName, int nScore, float flTimePlayed);
        public delegate void PlayersFailedToRespond();
        public delegate void PlayersRefreshComplete();

        internal readonly Action Failed;

        /// <summary>
        /// Only the failure handler is kept, as in the ping and rules responses; Steamworks.NET
        /// keeps and calls each one.
        /// </summary>
        public ISteamMatchmakingPlayersResponse(AddPlayerToList onAddPlayerToList, PlayersFailedToRespond onPlayersFailedToRespond, PlayersRefreshComplete onPlayersRefreshComplete)
        {
            Failed = new Action(onPlayersFailedToRespond);
        }
    }

    public class ISteamMatchmakingRulesResponse
    {
        public delegate void RulesResponded(string pchRule, string pchValue);
        public delegate void RulesFailedToRespond();
        public delegate void RulesRefreshComplete();

        internal readonly Action Failed;

        public ISteamMatchmakingRulesResponse(RulesResponded onRulesResponded, RulesFailedToRespond onRulesFailedToRespond, RulesRefreshComplete onRulesRefreshComplete)
        {
            Failed = new Action(onRulesFailedToRespond);
        }
    }
}
