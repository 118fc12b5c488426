// Stand-in for Steamworks.NET's SteamFriends: the local user's name and rich presence; the friends list is empty.
namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamAPI.Local.PersonaName;

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchValue))
                SteamAPI.Local.RichPresence.Remove(pchKey);
            else
                SteamAPI.Local.RichPresence[pchKey] = pchValue;
            return true;
        }

        public static void ClearRichPresence() => SteamAPI.Local.RichPresence.Clear();

        public static int GetFriendCount(EFriendFlags iFriendFlags) => 0;

        /// <summary>With no friends every index is out of range, which gives the nil id.</summary>
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => default;

        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey)
        {
            return steamIDFriend == SteamAPI.Local.User && SteamAPI.Local.RichPresence.TryGetValue(pchKey, out string value) ? value : "";
        }

        public static string GetPlayerNickname(CSteamID steamIDPlayer) => null;

        public static string GetFriendPersonaName(CSteamID steamIDFriend) => steamIDFriend == SteamAPI.Local.User ? SteamAPI.Local.PersonaName : "";
    }
}
