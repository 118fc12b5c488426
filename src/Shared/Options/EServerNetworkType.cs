namespace Shared.Options
{
    /// <summary>
    /// How a server started by the client is reached.
    /// </summary>
    public enum EServerNetworkType
    {
        Singleplayer,
        SteamListen
    }
}
