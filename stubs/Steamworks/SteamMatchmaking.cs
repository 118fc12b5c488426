// Stand-in for Steamworks.NET's SteamMatchmaking: favorite and history servers kept in memory.
namespace Steamworks
{
    public static class SteamMatchmaking
    {
        /// <summary>Records the server under the flags (1 favorite, 2 history); the history list is built from these.</summary>
        public static int AddFavoriteGame(AppId_t nAppID, uint nIP, ushort nConnPort, ushort nQueryPort, uint unFlags, uint rTime32LastPlayedOnServer)
        {
            var entry = (new servernetadr_t(nIP, nQueryPort, nConnPort), unFlags);
            int index = SteamAPI.Local.Favorites.IndexOf(entry);
            if (index < 0)
            {
                SteamAPI.Local.Favorites.Add(entry);
                index = SteamAPI.Local.Favorites.Count - 1;
            }
            return index;
        }
    }
}
