/*
 * Kinds of connection, with Invalid as the zero default.
 */
namespace Scenes.ConnectionScreen
{
    public enum EConnectionType
    {
        Invalid,
        Singleplayer,
        LocalHost,
        Steam,
        SteamListen
    }
}
