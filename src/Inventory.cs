using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using Welremex;
using Welremex.UI.Localization;

/// <summary>
/// The player's eight slots. Changes made here are local; the server's state arrives with
/// StockpileInventoryUpdate, after which the actions it has not processed yet are replayed. The
/// selection index -1 is the banner tool and -2 the command tool, which live outside the slots.
/// </summary>
public static class Inventory
{
	public const int SlotCount = 8;

	private static readonly InventoryItem[] slots = new InventoryItem[SlotCount];

	private static int selectionIndex;

	/// <summary>
	/// Cleared on every change; the inventory bar redraws and sets it again.
	/// </summary>
	public static bool IsUISynced { get; set; }

	/// <summary>
	/// The eight slots, each a varushort type and a varint amount.
	/// </summary>
	public static void LoadFromBytes(ByteReader reader)
	{
		for (int i = 0; i < SlotCount; i++)
		{
			slots[i] = new InventoryItem(reader);
		}
		OnChanged();
	}

	public static InventoryItem GetAt(int index)
	{
		return slots[index];
	}

	public static void SetAt(int index, InventoryItem item)
	{
		slots[index] = item;
		OnChanged();
	}

	public static void SetAt(int index, ushort type, int amount)
	{
		SetAt(index, new InventoryItem(type, amount));
	}

	public static int GetSelectionIndex()
	{
		return selectionIndex;
	}

	public static void Select(int index)
	{
		selectionIndex = index;
		InGameMenu menu = InGameMenu.Instance;
		if (menu != null)
		{
			menu.GetPopup<InventoryBar>().SetIndex(index);
			ushort type = GetSelectedType();
			menu.SetInventoryBarDescription(type == 0 ? null : Locale.GetTypeTranslation(type));
		}
	}

	public static ushort GetSelectedType()
	{
		switch (selectionIndex)
		{
			case -1:
				return BlockTypes.BuiltinBlocks.Indices.bannertool;
			case -2:
				return BlockTypes.BuiltinBlocks.Indices.commandtool;
			default:
				return slots[selectionIndex].Type;
		}
	}

	/// <summary>
	/// The tools outside the slots always count as one.
	/// </summary>
	public static int GetSelectedAmount()
	{
		return selectionIndex < 0 ? 1 : slots[selectionIndex].Amount;
	}

	/// <summary>
	/// Total amount of the type over all slots.
	/// </summary>
	public static int Contains(ushort type)
	{
		int amount = 0;
		for (int i = 0; i < SlotCount; i++)
		{
			if (slots[i].Type == type)
			{
				amount += slots[i].Amount;
			}
		}
		return amount;
	}

	/// <summary>
	/// How many of the type still fit: the room left on its stacks plus a full stack per empty
	/// slot.
	/// </summary>
	public static int CanAdd(ushort type)
	{
		int maxStackSize = ItemTypes.GetType(type).MaxStackSize;
		int room = 0;
		for (int i = 0; i < SlotCount; i++)
		{
			if (slots[i].Amount <= 0)
			{
				room += maxStackSize;
			}
			else if (slots[i].Type == type)
			{
				room += Math.Max(0, maxStackSize - slots[i].Amount);
			}
		}
		return room;
	}

	public static bool CanAdd(InventoryItem item)
	{
		return CanAdd(item.Type) >= item.Amount;
	}

	public static bool AddPossible(InventoryItem item)
	{
		return AddPossible(item, out _);
	}

	/// <summary>
	/// Tops up the stacks of the type first, then fills empty slots. Returns whether everything
	/// fit; what did not is given back in rest. With sendToServer each filled slot is reported as
	/// produced, since the server did not make these items.
	/// </summary>
	public static bool AddPossible(InventoryItem item, out InventoryItem rest, bool sendToServer = false)
	{
		int maxStackSize = ItemTypes.GetType(item.Type).MaxStackSize;
		int left = item.Amount;
		for (int pass = 0; pass < 2 && left > 0; pass++)
		{
			for (int i = 0; i < SlotCount && left > 0; i++)
			{
				InventoryItem slot = slots[i];
				bool fits = pass == 0 ? (slot.Amount > 0 && slot.Type == item.Type) : slot.Amount <= 0;
				int added = fits ? Math.Min(left, maxStackSize - Math.Max(0, slot.Amount)) : 0;
				if (added <= 0)
				{
					continue;
				}
				left -= added;
				slots[i] = new InventoryItem(item.Type, Math.Max(0, slot.Amount) + added);
				if (sendToServer)
				{
					int index = i;
					ushort type = item.Type;
					SendAction(ItemManagementAction.CreateInventoryProduced(i, slot, new InventoryItem(type, added)), () => RedoAddAt(index, type, added));
				}
			}
		}
		OnChanged();
		rest = left > 0 ? new InventoryItem(item.Type, left) : InventoryItem.Empty;
		return left <= 0;
	}

	/// <summary>
	/// Adds to one slot if it is empty or holds the type with room left; false leaves it as it was.
	/// </summary>
	public static bool RedoAddAt(int index, ushort type, int amount)
	{
		InventoryItem slot = slots[index];
		if (slot.Amount > 0 && (slot.Type != type || slot.Amount + amount > ItemTypes.GetType(type).MaxStackSize))
		{
			return false;
		}
		SetAt(index, type, Math.Max(0, slot.Amount) + amount);
		return true;
	}

	/// <summary>
	/// Takes the amount from the slots in order, only when they hold enough in total.
	/// </summary>
	public static bool TryConsume(ushort type, int amount, bool sendToServer = false)
	{
		if (Contains(type) < amount)
		{
			return false;
		}
		for (int i = 0; i < SlotCount && amount > 0; i++)
		{
			if (slots[i].Type == type && slots[i].Amount > 0)
			{
				int taken = Math.Min(amount, slots[i].Amount);
				TryConsumeIndex(i, type, taken, sendToServer);
				amount -= taken;
			}
		}
		return true;
	}

	/// <summary>
	/// All or nothing: nothing is taken unless every item is there.
	/// </summary>
	public static bool TryConsume(List<InventoryItem> items, bool sendToServer = false)
	{
		for (int i = 0; i < items.Count; i++)
		{
			if (Contains(items[i].Type) < items[i].Amount)
			{
				return false;
			}
		}
		for (int i = 0; i < items.Count; i++)
		{
			TryConsume(items[i].Type, items[i].Amount, sendToServer);
		}
		return true;
	}

	public static bool TryConsumeIndex(int index, ushort type, int amount, bool sendToServer = false)
	{
		InventoryItem slot = slots[index];
		if (slot.Type != type || slot.Amount < amount)
		{
			return false;
		}
		SetAt(index, slot - amount);
		if (sendToServer)
		{
			SendAction(ItemManagementAction.CreateInventoryConsumed(index, slot, new InventoryItem(type, amount)), () => TryConsumeIndex(index, type, amount));
		}
		return true;
	}

	private static void SendAction(ItemManagementAction action, ItemManagementAction.ActionQueue.RedoAction redo)
	{
		action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(action, redo);
		action.Send();
	}

	private static void OnChanged()
	{
		IsUISynced = false;
		InventoryCraftingMenu.SetDirty();
	}
}
