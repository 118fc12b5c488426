// Stand-in for Steamworks.NET's callback and call result structs: the fields the client reads and this stand-in fills.
namespace Steamworks
{
    public struct SteamServersConnected_t
    {
    }

    public struct SteamServerConnectFailure_t
    {
        public EResult m_eResult;
    }

    public struct SteamServersDisconnected_t
    {
        public EResult m_eResult;
    }

    public struct GSPolicyResponse_t
    {
        public byte m_bSecure;
    }

    /// <summary>
    /// Steamworks.NET's struct carries the ticket owner's id and the auth session response; this
    /// stub has no fields.
    /// </summary>
    public struct ValidateAuthTicketResponse_t
    {
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
        public byte m_eP2PSessionError;
    }

    public struct GameRichPresenceJoinRequested_t
    {
        public string m_rgchConnect;
    }

    public struct GameServerChangeRequested_t
    {
        public string m_rgchServer;
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public struct UserStatsReceived_t
    {
    }

    public struct UserStatsStored_t
    {
    }

    public struct UserAchievementStored_t
    {
    }

    public struct ItemInstalled_t
    {
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public uint m_unNumResultsReturned;
    }

    public struct SteamUGCDetails_t
    {
        public PublishedFileId_t m_nPublishedFileId;
        public string m_rgchTitle;
        public string m_rgchTags;
    }

    public struct MatchMakingKeyValuePair_t
    {
        public string m_szKey;
        public string m_szValue;
    }
}
