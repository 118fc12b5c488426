// Stand-in for Steamworks.NET's gameserveritem_t and servernetadr_t: a server entry as the server browser reports it.
namespace Steamworks
{
    public class gameserveritem_t
    {
        public servernetadr_t m_NetAdr;
        public int m_nPing;
        public bool m_bHadSuccessfulResponse;
        public int m_nPlayers;
        public int m_nMaxPlayers;
        public int m_nServerVersion;
        public bool m_bPassword;
        public CSteamID m_steamID;

        /// <summary>A server that never answered is named by its address.</summary>
        public string GetServerName() => m_NetAdr.GetQueryAddressString();

        public string GetGameTags() => "";
    }

    public struct servernetadr_t
    {
        private ushort m_usConnectionPort;
        private ushort m_usQueryPort;
        private uint m_unIP;

        internal servernetadr_t(uint ip, ushort queryPort, ushort connectionPort)
        {
            m_unIP = ip;
            m_usQueryPort = queryPort;
            m_usConnectionPort = connectionPort;
        }

        public uint GetIP() => m_unIP;

        public ushort GetConnectionPort() => m_usConnectionPort;

        public string GetQueryAddressString() => $"{m_unIP >> 24}.{(m_unIP >> 16) & 255}.{(m_unIP >> 8) & 255}.{m_unIP & 255}:{m_usQueryPort}";
    }
}
