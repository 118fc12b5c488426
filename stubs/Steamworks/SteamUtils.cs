// Stand-in for Steamworks.NET's SteamUtils: the overlay is never available.
namespace Steamworks
{
    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => false;
    }
}
