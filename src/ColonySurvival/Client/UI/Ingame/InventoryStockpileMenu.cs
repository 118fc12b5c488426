/*
 * Shows the active colony's stockpile as a grid of item tiles and handles clicks that move items
 * between the stockpile, the player inventory, crafting recipes and a stack held on the cursor.
 * Update compares the stockpile's DataVersion and the colony ID with the last seen values and,
 * when either differs, InstanceRefresh rebuilds or reuses tiles keyed by item type, then applies
 * the search filter and amount labels. The static click handlers change local state straight away,
 * build an ItemManagementAction, register it with ActionQueue together with a lambda that repeats
 * the same click with isRedo set, and send it. A repeat passes isRedo true, so it changes local
 * state again but neither registers nor sends. The static instance, set in Start, lets the static
 * members reach the live menu.
 */
using Welremex;
using Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryStockpileMenu : MonoBehaviour
    {
        /// <summary>
        /// Equals the count of spare tiles prebuilt in InstanceRefresh, which writes the literal
        /// 60.
        /// </summary>
        private const int MinimumItems = 60;

        [SerializeField]
        private RectTransform contentParent;

        [SerializeField]
        private GameObject prototype;

        [SerializeField]
        private RectTransform draggingTransform;

        [SerializeField]
        private RawImage draggingImage;

        [SerializeField]
        private Text draggingText;

        [SerializeField]
        private TMP_InputField searchFilterField;

        [SerializeField]
        private Scrollbar contentScrollbar;

        /// <summary>
        /// Null until the first SetFilter call; after that the same object is reused, with its
        /// Filters cleared and parsed again on each change.
        /// </summary>
        private ItemFilter lastFilterParsed;

        private string lastFilter;

        /// <summary>
        /// Type-0 tiles kept after the real tiles as empty slots and taken in order when a new item
        /// type appears; null means the pool must be rebuilt on the next refresh.
        /// </summary>
        private Queue<StockpileItem> SpareTiles;

        private static InventoryStockpileMenu instance;

        /// <summary>
        /// One tile per item type seen in this colony's stockpile; entries are removed only when
        /// the active colony changes, so a type whose amount drops to zero keeps its tile.
        /// </summary>
        private Dictionary<ushort, StockpileItem> MadeTiles = new Dictionary<ushort, StockpileItem>();

        /// <summary>
        /// Starts at -1 so the first Update always refreshes; SetFilter decrements it to force a
        /// refresh without any stockpile change.
        /// </summary>
        private int stockpileDataVersion = -1;

        /// <summary>
        /// Starts at -1 so the first refresh counts as a colony switch and builds the spare pool.
        /// </summary>
        private int lastActiveColonyID = -1;

        /// <summary>
        /// True while the search field holds UI focus; false if no menu has run Start yet.
        /// </summary>
        public static bool SelectedFilterField
        {
            get
            {
                if (instance != null)
                {
                    return instance.searchFilterField.gameObject == EventSystem.current.currentSelectedGameObject;
                }
                return false;
            }
        }

        private void Start()
        {
            instance = this;
        }

        private void Update()
        {
            UpdateDraggedPosition();
            Colony activeColony = GameManager.WorldContext.ActiveColony;
            // InstanceRefresh records the new colony ID itself, so only the version is stored
            // here.
            if (activeColony != null && (stockpileDataVersion != activeColony.Stockpile.DataVersion || lastActiveColonyID != activeColony.ColonyID))
            {
                stockpileDataVersion = activeColony.Stockpile.DataVersion;
                InstanceRefresh();
            }
        }

        private void OnDisable()
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            if (stockpile != null && stockpile.DraggedItems.Amount > 0)
            {
                // While a stack is held, a left click on the dragged-items path drops the whole
                // stack back into the stockpile; type and amount are not read on that path.
                OnClickStockpile(0, 0, PointerEventData.InputButton.Left);
            }
            if (!string.IsNullOrWhiteSpace(searchFilterField.text))
            {
                searchFilterField.text = "";
            }
        }

        private void UpdateDraggedPosition()
        {
            if (draggingTransform.gameObject.activeSelf)
            {
                Vector3 vector = Input.mousePosition;
                // The icon is offset by 5 on each axis so it sits beside the pointer instead of
                // under it.
                draggingTransform.position = vector + Vector3.one * 5f;
            }
        }

        private void InstanceSetDragging(InventoryItem spot)
        {
            if (spot.Type > 0 && spot.Amount > 0)
            {
                draggingTransform.gameObject.SetActive(value: true);
                draggingImage.texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, spot.Type);
                // A single item shows no count; null clears the label.
                draggingText.text = ((spot.Amount > 1) ? spot.Amount.ToString() : null);
                UpdateDraggedPosition();
            }
            else
            {
                draggingTransform.gameObject.SetActive(value: false);
            }
        }

        private void InstanceRefresh()
        {
            Colony activeColony = GameManager.WorldContext.ActiveColony;
            if (activeColony == null)
            {
                return;
            }
            // On a colony switch every tile and spare is destroyed and SpareTiles is set to null,
            // so the block below builds a fresh pool for the new stockpile.
            if (activeColony.ColonyID != lastActiveColonyID)
            {
                lastActiveColonyID = activeColony.ColonyID;
                foreach (StockpileItem madeTile in MadeTiles.Values)
                {
                    UnityEngine.Object.Destroy(madeTile.gameObject);
                }
                MadeTiles.Clear();
                while (SpareTiles != null && SpareTiles.Count > 0)
                {
                    UnityEngine.Object.Destroy(SpareTiles.Dequeue().gameObject);
                }
                SpareTiles = null;
            }
            if (SpareTiles == null)
            {
                // The prototype is enabled only while cloning so the copies start active, then
                // disabled again so the template itself stays hidden.
                prototype.SetActive(value: true);
                SpareTiles = new Queue<StockpileItem>();
                for (int i = 0; i < 60; i++)
                {
                    GameObject spareObject = UnityEngine.Object.Instantiate(prototype, contentParent);
                    spareObject.transform.localScale = Vector3.one;
                    StockpileItem spareTile = spareObject.GetComponent<StockpileItem>();
                    spareTile.SetType(0, StockpileItem.StockPileItemType.Stockpile);
                    SpareTiles.Enqueue(spareTile);
                }
                prototype.SetActive(value: false);
            }
            Stockpile stockpile = activeColony.Stockpile;
            // Only spot types without a tile get one here; types already in MadeTiles keep their
            // tile and place.
            for (int spotIndex = 0; spotIndex < stockpile.Spots.Count; spotIndex++)
            {
                InventoryItem spot = stockpile.GetAt(spotIndex);
                StockpileItem tile;
                if (!MadeTiles.TryGetValue(spot.Type, out tile))
                {
                    bool fromSpare;
                    if (SpareTiles.Count > 0)
                    {
                        fromSpare = true;
                        tile = SpareTiles.Dequeue();
                    }
                    else
                    {
                        fromSpare = false;
                        prototype.SetActive(value: true);
                        GameObject tileObject = UnityEngine.Object.Instantiate(prototype, contentParent);
                        tile = tileObject.GetComponent<StockpileItem>();
                        tileObject.transform.localScale = Vector3.one;
                        prototype.SetActive(value: false);
                    }
                    tile.SetType(spot.Type, StockpileItem.StockPileItemType.Stockpile);
                    tile.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, spot.Type);
                    // A spare goes just before the remaining spares: with 3 placed tiles and 60
                    // spares as the only children, dequeuing one leaves 59 and gives 63 - 59 - 1 =
                    // 3. A freshly made tile starts at childCount, the end.
                    int siblingIndex = contentParent.childCount;
                    if (fromSpare)
                    {
                        siblingIndex = siblingIndex - SpareTiles.Count - 1;
                    }
                    // Narrows the slot using SpotSorter: a type that sorts after the new one caps
                    // the index at its own position, an equal one takes its position, and one that
                    // sorts before raises the index to its position.
                    foreach (StockpileItem other in MadeTiles.Values)
                    {
                        int order = Stockpile.SpotSorter(spot.Type, other.GetItemType());
                        if (order < 0)
                        {
                            siblingIndex = Welremex.Math.Min(siblingIndex, other.transform.GetSiblingIndex());
                        }
                        else if (order == 0)
                        {
                            siblingIndex = other.transform.GetSiblingIndex();
                        }
                        else
                        {
                            siblingIndex = Welremex.Math.Max(siblingIndex, other.transform.GetSiblingIndex());
                        }
                    }
                    tile.transform.SetSiblingIndex(siblingIndex);
                    MadeTiles.Add(spot.Type, tile);
                }
            }
            // Tiles hidden by the filter skip the label update, so their stored amount can lag
            // until they are shown again; comparing it with the stockpile amount avoids rewriting
            // unchanged labels.
            foreach (StockpileItem tile in MadeTiles.Values)
            {
                ushort itemType = tile.GetItemType();
                int amount = stockpile.GetAmount(itemType);
                bool visible = SatisfiesFilter(itemType, amount);
                if (visible != tile.gameObject.activeSelf)
                {
                    tile.gameObject.SetActive(visible);
                }
                if (!visible)
                {
                    continue;
                }
                if (amount == tile.GetAmount())
                {
                    continue;
                }
                tile.SetAmount(amount);
                string text;
                // Integer division truncates: 123456 shows as "123K", while 99999 is still written
                // in full.
                if (amount >= 100000)
                {
                    text = $"{amount / 1000}K";
                }
                else
                {
                    text = amount.ToString();
                }
                tile.GetComponentInChildren<TextMeshProUGUI>().text = text;
            }
        }

        /// <summary>
        /// Only a changed string does anything: it parses into the reused ItemFilter, sets the
        /// scrollbar value to 1 and lowers stockpileDataVersion so the next Update refreshes with
        /// the new filter.
        /// </summary>
        public void SetFilter(string str)
        {
            if (str != lastFilter)
            {
                lastFilter = str;
                if (lastFilterParsed == null)
                {
                    lastFilterParsed = new ItemFilter();
                }
                else
                {
                    lastFilterParsed.Filters.Clear();
                }
                ItemFilter.TryParse(str, lastFilterParsed);
                contentScrollbar.value = 1f;
                stockpileDataVersion--;
                // A null or empty filter also clears the search field, so a reset made from code
                // shows in the UI.
                if (string.IsNullOrEmpty(str))
                {
                    searchFilterField.text = "";
                }
            }
        }

        /// <summary>
        /// With no parsed filter, or one with no entries, every type passes.
        /// </summary>
        private bool SatisfiesFilter(ushort type, int amount)
        {
            if (lastFilterParsed != null && lastFilterParsed.Filters.Count != 0)
            {
                return lastFilterParsed.PassesFilter(ItemTypes.GetType(type), amount, Welremex.UI.Localization.Locale.GetTypeTranslation);
            }
            return true;
        }

        /// <summary>
        /// Culture-aware substring test that ignores case, accents, symbols and full/half width, so
        /// "É" matches "e".
        /// </summary>
        private bool Contains(string a, string b)
        {
            return CultureInfo.CurrentUICulture.CompareInfo.IndexOf(a, b, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreSymbols | CompareOptions.IgnoreWidth) >= 0;
        }

        /// <summary>
        /// Shows the held stack on the cursor; does nothing when no menu has started or no colony
        /// is active.
        /// </summary>
        public static void UpdateDragged()
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            if (instance != null && stockpile != null)
            {
                instance.InstanceSetDragging(stockpile.DraggedItems);
            }
        }

        /// <summary>
        /// Reads the stack-crafting key here; the redo lambda passes the captured value instead, so
        /// a repeat does not depend on the keys held at that later moment.
        /// </summary>
        public static bool OnClickCrafting(Crafting.Recipe recipe, bool isRedo = false)
        {
            return OnClickCrafting(recipe, isRedo, InputManager.GetKeyState(EInputKey.StackCrafting));
        }

        /// <summary>
        /// Only the recipe's first result is used. It fails when the cursor holds a different type;
        /// with an empty hand it crafts one, or with stack crafting the count
        /// TakeRequirementsStacked returns, and a held stack of the same type gains one craft only
        /// if it fits the max stack size.
        /// </summary>
        public static bool OnClickCrafting(Crafting.Recipe recipe, bool isRedo, bool isStackCrafting)
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            if (stockpile == null)
            {
                return false;
            }
            InventoryItem result = recipe.Results[0].item;
            InventoryItem draggedItems = stockpile.DraggedItems;
            if (draggedItems.Type != 0 && draggedItems.Type != result.Type)
            {
                return false;
            }
            ItemManagementAction itemManagementAction;
            if (draggedItems.Type == 0)
            {
                if (isStackCrafting)
                {
                    int amount = recipe.TakeRequirementsStacked();
                    stockpile.SetGrabbedItems(result * amount);
                    // The action gets draggedItems as it was before SetGrabbedItems, recording
                    // what the cursor held before the craft.
                    itemManagementAction = ItemManagementAction.CreateMadeRecipe(draggedItems, recipe.Key, amount);
                }
                else
                {
                    if (!recipe.HasRequirements)
                    {
                        return false;
                    }
                    recipe.TakeRequirements(1);
                    stockpile.SetGrabbedItems(result);
                    itemManagementAction = ItemManagementAction.CreateMadeRecipe(draggedItems, recipe.Key, 1);
                }
            }
            else
            {
                int maxStackSize = ItemTypes.GetType(result.Type).MaxStackSize;
                // For example, with a max stack of 50, 48 held and a result of 3, 51 exceeds 50
                // and the craft is refused.
                if (result.Amount + draggedItems.Amount > maxStackSize || !recipe.HasRequirements)
                {
                    return false;
                }
                recipe.TakeRequirements(1);
                stockpile.SetGrabbedItems(draggedItems + result.Amount);
                itemManagementAction = ItemManagementAction.CreateMadeRecipe(draggedItems, recipe.Key, 1);
            }
            if (!isRedo)
            {
                itemManagementAction.ActionID = ItemManagementAction.ActionQueue.RegisterAction(itemManagementAction, () => OnClickCrafting(recipe, isRedo: true, isStackCrafting));
                itemManagementAction.Send();
            }
            return true;
        }

        public static bool OnClickInventory(int index, PointerEventData.InputButton input, bool isRedo = false)
        {
            return OnClickInventory(index, input, isRedo, InputManager.GetKeyState(EInputKey.InventoryQuickMove));
        }

        /// <summary>
        /// Cases in order: quick-move sends the slot to the stockpile; an empty hand picks from the
        /// slot; a held stack over an empty slot is placed; the same type tops up the slot; a
        /// different type swaps.
        /// </summary>
        public static bool OnClickInventory(int index, PointerEventData.InputButton input, bool isRedo, bool isInventoryQuickMove)
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            if (stockpile == null)
            {
                return false;
            }
            InventoryItem slot = Inventory.GetAt(index);
            InventoryItem draggedItems = stockpile.DraggedItems;
            ItemManagementAction itemManagementAction;
            if (isInventoryQuickMove)
            {
                if (slot.Amount <= 0)
                {
                    return false;
                }
                int moveAmount = slot.Amount;
                // A right click moves half, rounded down: 7 moves 3 and leaves 4; a single item
                // always moves whole.
                if (moveAmount > 1 && input == PointerEventData.InputButton.Right)
                {
                    moveAmount /= 2;
                }
                // Moving everything writes InventoryItem.Empty so the slot also loses its type,
                // not just its amount.
                Inventory.SetAt(index, (moveAmount == slot.Amount) ? InventoryItem.Empty : (slot - moveAmount));
                stockpile.Add(new InventoryItem(slot.Type, moveAmount));
                itemManagementAction = ItemManagementAction.CreateInventoryToStockpile(slot, index, moveAmount);
            }
            else if (draggedItems.Amount == 0)
            {
                if (slot.Amount <= 0)
                {
                    return false;
                }
                int moveAmount;
                if (slot.Amount == 1 || input == PointerEventData.InputButton.Left)
                {
                    moveAmount = slot.Amount;
                }
                else
                {
                    // Only left and right clicks act; any other button on a multi-item slot is
                    // rejected with no change.
                    if (input != PointerEventData.InputButton.Right)
                    {
                        return false;
                    }
                    moveAmount = slot.Amount / 2;
                }
                Inventory.SetAt(index, (moveAmount == slot.Amount) ? InventoryItem.Empty : (slot - moveAmount));
                stockpile.SetGrabbedItems(new InventoryItem(slot.Type, moveAmount));
                itemManagementAction = ItemManagementAction.CreateInventoryToDragged(slot, index, moveAmount, draggedItems);
            }
            else if (slot.Amount == 0)
            {
                int moveAmount;
                if (draggedItems.Amount == 1 || input == PointerEventData.InputButton.Left)
                {
                    moveAmount = draggedItems.Amount;
                }
                else
                {
                    if (input != PointerEventData.InputButton.Right)
                    {
                        return false;
                    }
                    // A right click with several items held places one item and keeps the rest on
                    // the cursor.
                    moveAmount = 1;
                }
                Inventory.SetAt(index, draggedItems.Type, moveAmount);
                if (draggedItems.Amount > moveAmount)
                {
                    stockpile.SetGrabbedItems(draggedItems - moveAmount);
                }
                else
                {
                    stockpile.SetGrabbedItems(InventoryItem.Empty);
                }
                itemManagementAction = ItemManagementAction.CreateDraggedToInventory(draggedItems, moveAmount, index, slot);
            }
            else if (slot.Type == draggedItems.Type)
            {
                int maxStackSize = ItemTypes.GetType(slot.Type).MaxStackSize;
                // A full slot is rejected before any state changes, so nothing is registered or
                // sent.
                if (maxStackSize <= slot.Amount)
                {
                    return false;
                }
                int moveAmount = ((input == PointerEventData.InputButton.Left) ? draggedItems.Amount : 1);
                // For example, max 100, slot 95 and 20 held with a left click: min(20, 5) moves 5
                // and leaves 15 on the cursor.
                moveAmount = Welremex.Math.Min(moveAmount, maxStackSize - slot.Amount);
                if (moveAmount < draggedItems.Amount)
                {
                    stockpile.SetGrabbedItems(draggedItems - moveAmount);
                }
                else
                {
                    stockpile.SetGrabbedItems(InventoryItem.Empty);
                }
                Inventory.SetAt(index, slot + moveAmount);
                itemManagementAction = ItemManagementAction.CreateDraggedToInventory(draggedItems, moveAmount, index, slot);
            }
            else
            {
                // Different types swap: the held stack goes into the slot and the slot's old
                // contents go onto the cursor.
                Inventory.SetAt(index, draggedItems);
                stockpile.SetGrabbedItems(slot);
                itemManagementAction = ItemManagementAction.CreateSwapInventoryDragged(draggedItems, index, slot);
            }
            if (!isRedo)
            {
                itemManagementAction.ActionID = ItemManagementAction.ActionQueue.RegisterAction(itemManagementAction, () => OnClickInventory(index, input, isRedo: true, isInventoryQuickMove));
                itemManagementAction.Send();
            }
            return true;
        }

        public static bool OnClickStockpile(ushort type, int amount, PointerEventData.InputButton input, bool isRedo = false)
        {
            return OnClickStockpile(type, amount, input, isRedo, InputManager.GetKeyState(EInputKey.InventoryQuickMove));
        }

        /// <summary>
        /// Quick-move sends stock straight to the inventory; otherwise a held stack is dropped into
        /// the stockpile, or with an empty hand the clicked type is picked up.
        /// </summary>
        public static bool OnClickStockpile(ushort type, int amount, PointerEventData.InputButton input, bool isRedo, bool isInventoryQuickMove)
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            if (stockpile == null)
            {
                return false;
            }
            ItemManagementAction itemManagementAction;
            if (isInventoryQuickMove)
            {
                int moveAmount = Inventory.CanAdd(type);
                // Limited by what the inventory accepts, the clicked amount and the max stack,
                // with the latter two halved on a right click: CanAdd 200, amount 30, max 100
                // gives min(200, 15, 50) = 15.
                moveAmount = ((input != PointerEventData.InputButton.Right || amount <= 1) ? Welremex.Math.Min(moveAmount, amount, ItemTypes.GetType(type).MaxStackSize) : Welremex.Math.Min(moveAmount, amount / 2, ItemTypes.GetType(type).MaxStackSize / 2));
                if (moveAmount <= 0)
                {
                    return false;
                }
                InventoryItem moved = new InventoryItem(type, moveAmount);
                Inventory.AddPossible(moved);
                stockpile.Remove(moved);
                itemManagementAction = ItemManagementAction.CreateStockpileToInventory(new InventoryItem(type, amount), moved.Amount);
            }
            else
            {
                InventoryItem draggedItems = stockpile.DraggedItems;
                // A held stack is dropped into the stockpile whatever tile was clicked; type and
                // amount go unread on this path.
                if (draggedItems.Amount > 0)
                {
                    int moveAmount;
                    if (input == PointerEventData.InputButton.Left || draggedItems.Amount == 1)
                    {
                        moveAmount = draggedItems.Amount;
                    }
                    else
                    {
                        if (input != PointerEventData.InputButton.Right)
                        {
                            return false;
                        }
                        moveAmount = 1;
                    }
                    if (moveAmount < draggedItems.Amount)
                    {
                        stockpile.SetGrabbedItems(draggedItems - moveAmount);
                    }
                    else
                    {
                        stockpile.SetGrabbedItems(InventoryItem.Empty);
                    }
                    stockpile.Add(new InventoryItem(draggedItems.Type, moveAmount));
                    itemManagementAction = ItemManagementAction.CreateDraggedItemToStockpile(draggedItems, moveAmount);
                }
                else
                {
                    if (amount <= 0 || type == 0)
                    {
                        return false;
                    }
                    // At most one max stack is picked up; a right click halves that but never
                    // below 1, so a right click on 1 item still takes it.
                    int moveAmount = Welremex.Math.Min(ItemTypes.GetType(type).MaxStackSize, amount);
                    if (input == PointerEventData.InputButton.Right)
                    {
                        moveAmount = Welremex.Math.Max(1, moveAmount / 2);
                    }
                    InventoryItem grabbed = new InventoryItem(type, moveAmount);
                    stockpile.Remove(grabbed);
                    stockpile.SetGrabbedItems(grabbed);
                    // The action records the stockpile amount seen at click time and the amount
                    // taken.
                    itemManagementAction = ItemManagementAction.CreateStockpileToDraggedItem(new InventoryItem(type, amount), moveAmount, draggedItems);
                }
            }
            if (!isRedo)
            {
                itemManagementAction.ActionID = ItemManagementAction.ActionQueue.RegisterAction(itemManagementAction, () => OnClickStockpile(type, amount, input, isRedo: true, isInventoryQuickMove));
                itemManagementAction.Send();
            }
            return true;
        }
    }
}
