// Stand-in for Steamworks.NET's SteamUserStats: stats kept per name in memory, readable once requested.
namespace Steamworks
{
    public static class SteamUserStats
    {
        public static bool RequestCurrentStats()
        {
            SteamAPI.Post(() => SteamAPI.Local.StatsLoaded = true);
            Callback<UserStatsReceived_t>.Post(default(UserStatsReceived_t));
            return true;
        }

        /// <summary>
        /// Once stats are loaded, any name reads true (zero if never set) and any name can be set,
        /// where Steam returns false for a stat the app doesn't define.
        /// </summary>
        public static bool GetStat(string pchName, out int pData)
        {
            SteamAPI.Local.IntStats.TryGetValue(pchName, out pData);
            return SteamAPI.Local.StatsLoaded;
        }

        public static bool GetStat(string pchName, out float pData)
        {
            SteamAPI.Local.FloatStats.TryGetValue(pchName, out pData);
            return SteamAPI.Local.StatsLoaded;
        }

        public static bool SetStat(string pchName, int nData)
        {
            if (SteamAPI.Local.StatsLoaded)
                SteamAPI.Local.IntStats[pchName] = nData;
            return SteamAPI.Local.StatsLoaded;
        }

        public static bool SetStat(string pchName, float fData)
        {
            if (SteamAPI.Local.StatsLoaded)
                SteamAPI.Local.FloatStats[pchName] = fData;
            return SteamAPI.Local.StatsLoaded;
        }

        public static bool StoreStats()
        {
            if (SteamAPI.Local.StatsLoaded)
                Callback<UserStatsStored_t>.Post(default(UserStatsStored_t));
            return SteamAPI.Local.StatsLoaded;
        }

        public static bool IndicateAchievementProgress(string pchName, uint nCurProgress, uint nMaxProgress)
        {
            Callback<UserAchievementStored_t>.Post(default);
            return true;
        }
    }
}
