/*
 * Main menu states with explicit numbering: Singleplayer 3, Coop 4, Multiplayer 5, Settings 7,
 * Info 9, ContentManager 11.
 */
namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
    public enum SceneStateMainMenu
    {
        Unloaded,
        Base,
        Singleplayer = 3,
        Coop,
        Multiplayer,
        Settings = 7,
        Info = 9,
        ContentManager = 11
    }
}
