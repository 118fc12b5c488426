// Stand-in for Steamworks.NET's SteamNetworking (P2P): sends are accepted and no peer ever answers.
namespace Steamworks
{
    /// <summary>
    /// Sends succeed for any valid peer id but the data goes nowhere, where Steam sends it to the
    /// peer.
    /// </summary>
    public static class SteamNetworking
    {
        public static bool IsP2PPacketAvailable(out uint pcubMsgSize)
        {
            pcubMsgSize = 0;
            return false;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote)
        {
            pcubMsgSize = 0;
            psteamIDRemote = default;
            return false;
        }

        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType) => steamIDRemote.IsValid();

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) => true;
    }
}
