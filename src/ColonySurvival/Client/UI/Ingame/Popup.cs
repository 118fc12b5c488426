/*
 * Base for in-game popups: a string identifier used for lookup, and a state setter that by default
 * just shows or hides the GameObject and reports success.
 */
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
    public abstract class Popup : MonoBehaviour
    {
        public virtual bool IsActive => gameObject.activeSelf;

        public abstract string GetPopupIdentifier();

        public virtual bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }
            return true;
        }
    }
}
