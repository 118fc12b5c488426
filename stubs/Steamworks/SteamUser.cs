// Stand-in for Steamworks.NET's SteamUser: the one signed-in local user.
using System;

namespace Steamworks
{
    public static class SteamUser
    {
        public static bool BLoggedOn() => true;

        public static CSteamID GetSteamID() => SteamAPI.Local.User;

        /// <summary>The ticket is the user's id followed by 16 random bytes.</summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            pcbTicket = 0;
            if (cbMaxTicket < 24)
                return default;
            BitConverter.TryWriteBytes(pTicket.AsSpan(0, 8), SteamAPI.Local.User.m_SteamID);
            Random.Shared.NextBytes(pTicket.AsSpan(8, 16));
            pcbTicket = 24;
            return new HAuthTicket(++SteamAPI.Local.LastTicket);
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
        }

        public static void AdvertiseGame(CSteamID steamIDGameServer, uint unIPServer, ushort usPortServer)
        {
        }
    }
}
