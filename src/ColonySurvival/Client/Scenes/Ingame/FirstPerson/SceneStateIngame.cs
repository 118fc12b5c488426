/*
 * Flag set for the in-game scene state, so FirstPerson and EscapeMenu can be set together as value
 * 3.
 */
using System;

namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
    [Flags]
    public enum SceneStateIngame
    {
        None = 0,
        FirstPerson = 1,
        EscapeMenu = 2
    }
}
