/*
 * Drives one key-binding row, showing an action's readable name and its current key. After the set
 * button is pressed, it polls every frame for the first held key and saves it as the new binding.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayKey : MonoBehaviour
    {
        [SerializeField] Text uiKeyDescription;
        [SerializeField] Text uiKeySetText;

        Shared.EInputKey usedAction;

        bool awaitingAction;
        /// <summary>
        /// Every KeyCode value, built once on first use and shared by all rows; it includes mouse
        /// and joystick buttons as well as keyboard keys.
        /// </summary>
        static KeyCode[] PossibleKeycodes;

        public void SetKey(Shared.EInputKey entry)
        {
            awaitingAction = false;
            usedAction = entry;
            uiKeyDescription.text = GetActionDescription(usedAction);
            uiKeySetText.text = SavedVariables.Get.GetKey(usedAction).ToString();
        }

        /// <summary>
        /// Inserts a space before each capital letter, so "MoveForward" becomes " Move Forward";
        /// the extra increment skips the capital just shifted right so it is not matched again.
        /// </summary>
        static string GetActionDescription(Shared.EInputKey key)
        {
            string str = key.ToString();
            for (int i = 0; i < str.Length; i++)
            {
                if (char.IsUpper(str[i]))
                {
                    str = str.Insert(i, " ");
                    i++;
                }
            }
            return str;
        }

        public void OnResetButton()
        {
            SavedVariables.Get.ResetKey(usedAction);
            SetKey(usedAction);
        }

        public void OnSetButton()
        {
            awaitingAction = true;
            uiKeySetText.text = "Push a button";
        }

        void Update()
        {
            if (awaitingAction)
            {
                if (PossibleKeycodes == null)
                {
                    PossibleKeycodes = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));
                }
                if (Input.anyKey)
                {
                    for (int i = 0; i < PossibleKeycodes.Length; i++)
                    {
                        // The first held code in enum order wins, and SetKey clears the waiting
                        // flag, so only one binding is taken.
                        if (Input.GetKey(PossibleKeycodes[i]))
                        {
                            Log.Write("Rebound action {0} from {1} to {2}", usedAction, SavedVariables.Get.GetKey(usedAction), PossibleKeycodes[i]);
                            SavedVariables.Get.SetKey(usedAction, PossibleKeycodes[i]);
                            SetKey(usedAction);
                            return;
                        }
                    }
                }
            }
        }
    }
}
