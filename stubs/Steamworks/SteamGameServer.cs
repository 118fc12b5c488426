// Stand-in for Steamworks.NET's SteamGameServer: no game server is logged on here, so no public address is known.
namespace Steamworks
{
    public static class SteamGameServer
    {
        public static uint GetPublicIP() => 0;
    }
}
