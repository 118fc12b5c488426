/*
 * Describes one item move between inventory slots, the dragged item and the colony stockpile, and
 * sends it to the server as an action-queue message. Each factory fills only the fields its action
 * kind uses, leaving the rest at their defaults. The stockpile-produced method registers a redo
 * callback in ActionQueue to get an ID before sending, then drives menu clicks to put the visible
 * inventory back. ActionQueue issues increasing IDs and drops an entry once it is acknowledged. It
 * can replay what is still pending and is emptied when the main menu loads.
 */
using System;
using ColonySurvival.Client.UI.Ingame;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using ColonySurvival.Client.UI;
using Shared.Networking;
using UnityEngine.EventSystems;

namespace Shared
{
    public struct ItemManagementAction
    {
        /// <summary>
        /// CreateMadeRecipe stores the craft count here instead of a slot index.
        /// </summary>
        public int SourceIndex;
        public InventoryItem SourceItem;

        public int GoalIndex;
        public InventoryItem GoalItem;

        /// <summary>
        /// Only set when the action is registered with ActionQueue; otherwise it is sent as 0.
        /// </summary>
        public uint ActionID;
        public InventoryItem ActionItem;
        public ItemManagementAction.EAction ActionType;

        /// <summary>
        /// Only CreateMadeRecipe sets this, but Send writes Key.Index for every action.
        /// </summary>
        public RecipeKey Key;

        /// <summary>
        /// Writes the message type and then every field in a fixed order, even the ones the factory
        /// left at default. The receiver must read them in that same order. The message is sent
        /// reliably with buffering before the builder is disposed.
        /// </summary>
        public void Send()
        {
            using(ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ClientToServerActionQueue);

                builder.WriteVariable(this.Key.Index);
                
                builder.WriteVariable(this.SourceIndex);
                builder.WriteVariable(this.SourceItem.Type);
                builder.WriteVariable(this.SourceItem.Amount);
                
                builder.WriteVariable(this.GoalIndex);
                builder.WriteVariable(this.GoalItem.Type);
                builder.WriteVariable(this.GoalItem.Amount);

                builder.WriteVariable(this.ActionID);
                builder.WriteVariable(this.ActionItem.Type);
                builder.WriteVariable(this.ActionItem.Amount);
                
                // The enum goes out as its int value, so reordering or inserting EAction members
                // changes what the server decodes.
                builder.WriteVariable((int) this.ActionType);

                ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        public static ItemManagementAction CreateInventoryConsumed(int index, InventoryItem existingItem, InventoryItem itemChange)
        {
            return new ItemManagementAction()
            {
                SourceIndex = index,
                SourceItem = existingItem,
                ActionItem = itemChange,
                ActionType = EAction.InventoryConsumedItem
            };
        }

        public static void CreateStockpileProducedHack(InventoryItem itemToMake)
        {
            Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
            // With no active colony, nothing is changed or sent.
            if(stockpile == null) return;
            
            // swap first item out
            // add itemToMake
            // click first slot
            // send as produced
            // swap back

            InventoryItem oldFirstItem = Inventory.GetAt(0);
            InventoryStockpileMenu.OnClickInventory(0, PointerEventData.InputButton.Left, false, true);
            
            // Puts the produced item into slot 0. The same call is registered below as the redo
            // callback, and its bool result decides whether a replay keeps the entry.
            Inventory.RedoAddAt(0, itemToMake.Type, itemToMake.Amount);
            
            // Reported as produced at slot 0 with an empty prior item, since slot 0 was just
            // cleared by the click.
            ItemManagementAction action = ItemManagementAction.CreateInventoryProduced(0, InventoryItem.Empty, itemToMake);

            // Registering before Send matters because the ID must be inside the sent message.
            action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(action, () => Inventory.RedoAddAt(0, itemToMake.Type, itemToMake.Amount));
            action.Send();

            // force vanilla back to same state (hack)
            InventoryStockpileMenu.OnClickInventory(0, PointerEventData.InputButton.Left, false, true);
            
            // Captures whatever the clicks left in the stockpile's dragged items so it can be set
            // aside and put back at the end.
            InventoryItem draggedItemToHackBackIn = stockpile.DraggedItems;
            if (draggedItemToHackBackIn.Amount > 0)
            {
                // The dragged item is first dropped into the stockpile, so the old first item can
                // be restored.
                InventoryStockpileMenu.OnClickStockpile(0, 0, PointerEventData.InputButton.Left, false, false);
            }

            // swap back first item
            InventoryStockpileMenu.OnClickStockpile(oldFirstItem.Type, oldFirstItem.Amount, PointerEventData.InputButton.Left, false, false);
            // force vanilla back to same state (hack)
            InventoryStockpileMenu.OnClickInventory(0, PointerEventData.InputButton.Left, false, false);
            
            if (draggedItemToHackBackIn.Amount > 0)
            {
                // Picks the earlier dragged item back out of the stockpile, so the menu ends as it
                // started.
                InventoryStockpileMenu.OnClickStockpile(draggedItemToHackBackIn.Type, draggedItemToHackBackIn.Amount, PointerEventData.InputButton.Left, false, false);
            }
        }
        
        public static ItemManagementAction CreateInventoryProduced(int index, InventoryItem existingItem, InventoryItem itemChange)
        {
            return new ItemManagementAction()
            {
                SourceIndex = index,
                SourceItem = existingItem,
                ActionItem = itemChange,
                ActionType = EAction.InventoryProducedItem
            };
        }

        /// <summary>
        /// ActionItem takes the source's type with the moved amount: a slot holding type 5 amount
        /// 20 with changeAmount 8 gives ActionItem (5, 8).
        /// </summary>
        public static ItemManagementAction CreateInventoryToDragged(InventoryItem inventory, int index, int changeAmount, InventoryItem dragged)
        {
            return new ItemManagementAction()
            {
                SourceItem = inventory,
                SourceIndex = index,
                GoalItem = dragged,
                ActionItem = new InventoryItem(inventory.Type, changeAmount),
                ActionType = EAction.InventoryToDraggedItem
            };
        }

        public static ItemManagementAction CreateInventoryToStockpile(InventoryItem inventory, int index, int changeAmount)
        {
            return new ItemManagementAction()
            {
                SourceIndex = index,
                SourceItem = inventory,
                ActionItem = new InventoryItem(inventory.Type, changeAmount),
                ActionType = EAction.InventoryToStockpile
            };
        }

        /// <summary>
        /// No index is set because neither the dragged item nor the stockpile has a slot, so
        /// SourceIndex is sent as 0.
        /// </summary>
        public static ItemManagementAction CreateDraggedItemToStockpile(InventoryItem dragged, int changeAmount)
        {
            return new ItemManagementAction()
            {
                SourceItem = dragged,
                ActionItem = new InventoryItem(dragged.Type, changeAmount),
                ActionType = EAction.DraggedItemToStockpile
            };
        }

        public static ItemManagementAction CreateStockpileToDraggedItem(InventoryItem stockpile, int changeAmount, InventoryItem dragged)
        {
            return new ItemManagementAction()
            {
                SourceItem = stockpile,
                GoalItem = dragged,
                ActionItem = new InventoryItem(stockpile.Type, changeAmount),
                ActionType = EAction.StockpileToDraggedItem
            };
        }

        public static ItemManagementAction CreateStockpileToInventory(InventoryItem stockpile, int changeAmount)
        {
            return new ItemManagementAction()
            {
                SourceItem = stockpile,
                ActionItem = new InventoryItem(stockpile.Type, changeAmount),
                ActionType = EAction.StockpileToInventory
            };
        }

        public static ItemManagementAction CreateDraggedToInventory(InventoryItem dragged, int changeAmount, int index, InventoryItem inventory)
        {
            return new ItemManagementAction()
            {
                SourceItem = dragged,
                GoalItem = inventory,
                GoalIndex = index,
                ActionItem = new InventoryItem(dragged.Type, changeAmount),
                ActionType = EAction.DraggedItemToInventory
            };
        }

        /// <summary>
        /// No ActionItem is set, so a swap sends an empty action item and only the two stacks and
        /// the slot index.
        /// </summary>
        public static ItemManagementAction CreateSwapInventoryDragged(InventoryItem dragged, int index, InventoryItem inventory)
        {
            return new ItemManagementAction()
            {
                SourceItem = dragged,
                GoalItem = inventory,
                GoalIndex = index,
                ActionType = EAction.SwapInventoryDragged
            };
        }

        public static ItemManagementAction CreateMadeRecipe(InventoryItem dragged, RecipeKey recipeKey, int count)
        {
            return new ItemManagementAction()
            {
                SourceItem = dragged,
                SourceIndex = count,
                Key = recipeKey,
                ActionType = EAction.MadeRecipe
            };
        }


        public enum EAction
        {
            DraggedItemToInventory,
            DraggedItemToStockpile,
            StockpileToDraggedItem,
            InventoryToDraggedItem,
            InventoryConsumedItem,
            InventoryProducedItem,
            SwapInventoryDragged,
            MadeRecipe,
            InventoryToStockpile,
            StockpileToInventory
        }

        [ModManager]
        public static class ActionQueue
        {
            public delegate bool RedoAction();

            /// <summary>
            /// Incremented by every registration and never reset, so IDs keep rising across
            /// sessions. After uint.MaxValue it wraps to 0.
            /// </summary>
            private static uint nextID = 0U;

            /// <summary>
            /// Pending redo callbacks keyed by action ID; ReplayActions walks them by position.
            /// </summary>
            private static SortedList<uint, RedoAction> RedoActionQueue = new SortedList<uint, RedoAction>(10, (System.Collections.Generic.IComparer<uint>)null);

            /// <summary>
            /// The ID is returned so the caller can store it in the action before sending.
            /// </summary>
            public static uint RegisterAction(ItemManagementAction action, RedoAction redoAction)
            {
                uint newID = ActionQueue.nextID++;

                RedoActionQueue.Add(newID, redoAction);

                return newID;
            }

            /// <summary>
            /// Runs when the main menu loads, so callbacks from a left session are never replayed.
            /// </summary>
            [ModCallback(EModCallbackType.OnMainMenuLoaded,"welremex.client.clearactionqueue")]
            public static void Clear()
            {
                ActionQueue.RedoActionQueue.Clear();
            }

            /// <summary>
            /// Called with an acknowledged ID, after which that callback is no longer replayed.
            /// </summary>
            public static void AcknowledgedAction(uint ID)
            {
                ActionQueue.RedoActionQueue.Remove(ID);
            }

            /// <summary>
            /// Runs each pending callback and removes those that are null or return false.
            /// Decrementing i after RemoveAt keeps the next entry, which shifts into slot i, from
            /// being skipped. With three entries and the second returning false, i goes back to 0
            /// and the third, now at 1, still runs. A thrown exception is logged, the entry is
            /// kept, and the loop continues.
            /// </summary>
            public static void ReplayActions()
            {
                for (int i = 0; i < ActionQueue.RedoActionQueue.Count; i++)
                {
                    try
                    {
                        RedoAction value = ActionQueue.RedoActionQueue.GetValueAtIndex(i);

                        if (value == null || !value())
                        {
                            ActionQueue.RedoActionQueue.RemoveAt(i--, 1);
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.WriteException(ex);
                    }
                }
            }
        }
    }
}
