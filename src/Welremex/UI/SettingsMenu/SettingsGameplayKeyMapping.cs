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

        /// <summary>
        /// Bindings are saved both here and in SetActive(false), so they persist however the page
        /// is hidden.
        /// </summary>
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
            // The prototype is activated only while cloning so the copies start active, then
            // hidden again so it never shows as a row.
            uiPrototypeKey.gameObject.SetActive(true);

            foreach (KeyValuePair<EInputKey, KeyCode> x in SavedVariables.Variables.DefaultKeyBindings)
            {
                switch (x.Key)
                {
                    // Check for the advanced function keys
                    case EInputKey.Inventory1:
                    case EInputKey.Inventory2:
                    case EInputKey.Inventory3:
                    case EInputKey.Inventory4:
                    case EInputKey.Inventory5:
                    case EInputKey.Inventory6:
                    case EInputKey.Inventory7:
                    case EInputKey.Inventory8:
                        // Tab selection bindings are only listed when the advanced function keys
                        // are enabled.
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
