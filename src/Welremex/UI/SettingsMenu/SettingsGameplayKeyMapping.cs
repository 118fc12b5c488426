/*
 * Builds the key-binding list by cloning a prototype row for each action in the default bindings,
 * and saves the variables when the panel is hidden or disabled. Reload always destroys the
 * previous rows first, so rebuilding after a reset or on reopening never duplicates entries.
 */
using System.Collections.Generic;
using UnityEngine;
using Shared;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayKeyMapping : MonoBehaviour
    {
        [SerializeField] RectTransform uiListParent;
        [SerializeField] SettingsGameplayKey uiPrototypeKey;
        List<SettingsGameplayKey> MadeKeys;

        void OnDisable()
        {
            SavedVariables.Get.Serialize();
        }

        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }
            if (state)
            {
                Reload();
            }
            else
            {
                SavedVariables.Get.Serialize();
            }
        }

        /// <summary>
        /// Restores every binding, then rebuilds the rows to show the defaults.
        /// </summary>
        public void OnResetButton()
        {
            SavedVariables.Get.ResetAllKeys();
            Reload();
        }

        void Clear()
        {
            if (MadeKeys != null)
            { 
                foreach (SettingsGameplayKey x in MadeKeys)
                {
                    Destroy(x.gameObject);
                }
                MadeKeys.Clear();
            }
        }

        void Reload()
        {
            Clear();

            if (MadeKeys == null)
            {
                MadeKeys = new List<SettingsGameplayKey>();
            }
            // The prototype is shown only while cloning so that each copy starts active, and it is
            // hidden again afterwards so it never appears as a row itself.
            uiPrototypeKey.gameObject.SetActive(true);

            // Actions come from the default binding table, and each row then looks up the
            // currently saved key through SetKey.
            foreach (KeyValuePair<EInputKey, KeyCode> x in SavedVariables.Variables.DefaultKeyBindings)
            {
                switch (x.Key)
                {
                    // Check for the advanced function keys
                    case EInputKey.SelectTabular1:
                    case EInputKey.SelectTabular2:
                    case EInputKey.SelectTabular3:
                    case EInputKey.SelectTabular4:
                    case EInputKey.SelectTabular5:
                    case EInputKey.SelectTabular6:
                    case EInputKey.SelectTabular7:
                    case EInputKey.SelectTabular8:
                        // The eight tabular selection actions get rows only when advanced function
                        // keys are enabled; continue moves on to the next binding without creating
                        // a row.
                        if (!SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
                        {
                            continue;
                        }
                        break;
                }
                var g = Instantiate(uiPrototypeKey.gameObject, uiListParent).GetComponent<SettingsGameplayKey>();
                g.SetKey(x.Key);
                MadeKeys.Add(g);
            }

            uiPrototypeKey.gameObject.SetActive(false);
        }
    }
}
