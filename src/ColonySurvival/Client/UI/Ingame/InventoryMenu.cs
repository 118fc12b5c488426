/*
 * Runs the tabbed inventory window. The open flag and the chosen tab decide which tab parent is
 * shown, and tab 0 also switches between two layouts depending on whether the world has an active
 * colony. Closing stores tab -1, which hides every tab. Opening turns -1 back into 0, but a tab
 * chosen through SetTabIndex while the window was hidden is kept.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryMenu : Popup
    {
        [SerializeField]
        List<RectTransform> tabParents;

        [SerializeField]
        RectTransform Tab0IfActiveColony;
        [SerializeField]
        RectTransform Tab0IfNonActiveColony;

        [SerializeField]
        List<Button> activeColonyButtons;

        int activeTabIndex = 0;
        public void SetTabIndex(int i)
        {
            activeTabIndex = i;
            if (gameObject.activeInHierarchy)
            {
                UpdateTabs();
                InGameMenu.Instance.GetPopup("InventoryBar").TrySetPopupState(i == 0);
            }
        }

        public override string GetPopupIdentifier()
        {
            return "Inventory";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                // A close request while the stockpile filter field is selected on tab 0 only
                // clears the EventSystem selection and returns false, leaving the window open.
                if (!state && activeTabIndex == 0 && InventoryStockpileMenu.SelectedFilterField)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                    return false;
                }

                gameObject.SetActive(state);

                if (state)
                {
                    if (activeTabIndex < 0)
                    {
                        activeTabIndex = 0;
                    }
                }
                else
                {
                    activeTabIndex = -1;
                }
                UpdateTabs();
            }
            return true;
        }

        void UpdateTabs()
        {
            for (int i = 0; i < tabParents.Count; i++)
            {
                tabParents[i].gameObject.SetActive(activeTabIndex == i);
            }

            bool hasActiveColony = GameManager.WorldContext.ActiveColony != null;

            if (activeTabIndex == 0)
            {
                Tab0IfActiveColony.gameObject.SetActive(hasActiveColony);
                Tab0IfNonActiveColony.gameObject.SetActive(!hasActiveColony);
            }

            // activeColonyButtons lines up with the tab indices. The current tab's button is
            // selected, and every button becomes non-interactable when there is no active colony.
            for (int i = 0; i < activeColonyButtons.Count; i++)
            {
                if (i == activeTabIndex)
                {
                    activeColonyButtons[i].Select();
                }
                activeColonyButtons[i].interactable = hasActiveColony;
            }
        }
    }
}
