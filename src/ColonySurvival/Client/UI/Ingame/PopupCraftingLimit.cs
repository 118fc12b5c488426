/*
 * Lists the recipe limits for one NPC type, which is chosen through the static SetDesiredType
 * before opening. Rows are PopupCraftingLimitItem objects kept in an active list and a stack of
 * hidden ones, so refreshes reuse rows instead of creating new ones. Opening rebuilds the list
 * from scratch and sets the header phrase. After that, SetDirty marks the data stale, and the next
 * Update of the visible popup refills the rows in place. Disabling clears the hover hint and
 * returns every row to the pool.
 */
using Welremex;
using Welremex.UI.Localization;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupCraftingLimit : Popup
    {
        [SerializeField]
        LocalizedText HeaderText;
        [SerializeField]
        GameObject ItemPrototype;
        [SerializeField]
        Transform ViewContentParent;
        [SerializeField]
        Scrollbar VerticalScrollBar;

        readonly List<PopupCraftingLimitItem> ActiveItems = new List<PopupCraftingLimitItem>();
        readonly Stack<PopupCraftingLimitItem> InactiveItems = new Stack<PopupCraftingLimitItem>();


        /// <summary>
        /// Static, so a SetDirty call made while the popup is hidden is consumed by the first
        /// Update after the popup is shown.
        /// </summary>
        static bool IsDirty = true;
        static string DesiredType = null;
        [SerializeField]
        void Update()
        {
            if (IsDirty)
            {
                SetItemsFromCrafting();
                IsDirty = false;
            }
        }
        void SetItemsFromCrafting()
        {
            // A type with no entry in NPCLimitRecipes leaves locks null, so the loop below pools
            // every active row.
            Welremex.Collections.SortedSet<RecipeKey> locks = Crafting.NPCLimitRecipes.GetValueOrDefault(DesiredType, null);
            int index = 0;
            if (locks != null)
            {
                for (int i = 0; i < locks.Count; i++)
                {
                    RecipeKey key = locks[i];
                    Crafting.Recipe recipe = Crafting.All[key];
                    // Only recipes that need no research or are already unlocked get a row. A
                    // recipe without its own setting shows the recipe's default.
                    if (recipe.RequiredResearchCount == 0 || Crafting.Unlocked.Contains(key))
                    {
                        if (!Crafting.Settings.TryGetValue(key, out RecipeSetting setting))
                        {
                            setting = recipe.DefaultSetting;
                        }

                        // Existing rows are reused in order. Once a row has to come from the pool,
                        // index becomes int.MaxValue, so later recipes also go through GetItem and
                        // the trimming loop below removes nothing.
                        if (index < ActiveItems.Count)
                        {
                            ActiveItems[index++].SetGUI(recipe, setting);
                        }
                        else
                        {
                            index = int.MaxValue;
                            GetItem().SetGUI(recipe, setting);
                        }
                    }
                }
            }
            // With index 3 and five active rows, rows 4 and 3 are hidden and pushed back onto the
            // stack, trailing end first.
            for (int i = ActiveItems.Count - 1; i >= index; i--)
            {
                PopupCraftingLimitItem item = ActiveItems[i];
                ActiveItems.RemoveAt(i);
                // Rows whose objects were destroyed compare equal to null in Unity, so they are
                // dropped instead of pooled.
                if (item != null)
                {
                    item.gameObject.SetActive(false);
                    InactiveItems.Push(item);
                }
            }
        }

        [SerializeField]
        void OnDisable()
        {
            InventoryHover.ResetHover();
            DisableAll();
        }

        PopupCraftingLimitItem GetItem()
        {
            PopupCraftingLimitItem item = null;
            // Destroyed rows in the pool are popped and discarded until a live one turns up. A new
            // row is instantiated under the content parent only when the stack runs dry.
            while (InactiveItems.Count > 0)
            {
                PopupCraftingLimitItem pooled = InactiveItems.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    item = pooled;
                    break;
                }
            }
            if (item == null)
            {
                GameObject gameObject = Instantiate(ItemPrototype, ViewContentParent);
                gameObject.SetActive(true);
                item = gameObject.GetComponent<PopupCraftingLimitItem>();
            }

            ActiveItems.Add(item);
            return item;
        }

        void DisableAll()
        {
            // The scroll bar returns to the top only when this object itself is inactive, as it is
            // when TrySetPopupState calls this before showing.
            if (!gameObject.activeSelf)
            {
                VerticalScrollBar.value = 1;
            }
            while (ActiveItems.Count > 0)
            {
                PopupCraftingLimitItem item = ActiveItems[ActiveItems.Count - 1];
                ActiveItems.RemoveAt(ActiveItems.Count - 1);
                if (item != null)
                {
                    item.gameObject.SetActive(false);
                    InactiveItems.Push(item);
                }
            }
        }

        public override string GetPopupIdentifier()
        {
            return "CraftingLimits";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf == state)
            {
                return true;
            }

            // Opening without a desired type throws before anything changes. Closing needs no
            // type.
            if (!gameObject.activeSelf)
            {
                if(DesiredType == null)
                {
                    throw new ArgumentNullException(nameof(DesiredType));
                }
                DisableAll();
                SetItemsFromCrafting();
                HeaderText.SetPhrase("popup.limits." + DesiredType);
            }
            gameObject.SetActive(state);

            return true;
        }

        public void ClosePopup()
        {
            ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
        }
        public static void SetDesiredType(string type)
        {
            DesiredType = type;
        }
        public static void SetDirty()
        {
            IsDirty = true;
        }
    }
}
