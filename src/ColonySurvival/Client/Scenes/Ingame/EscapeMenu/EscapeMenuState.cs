/*
 * Screens the in-game escape menu can be in, with Unloaded at zero.
 */
namespace ColonySurvival.Client.Scenes.Ingame.EscapeMenu
{
    public enum EscapeMenuState
    {
        Unloaded,
        Base,
        Settings,
        Info
    }
}
