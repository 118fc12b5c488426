/*
 * Holds the client's view of a stockpile as a map from item type to amount, kept in display order
 * by SpotSorter. Every mutating call increments DataVersion so that readers can detect changes by
 * comparing versions. LoadFromBytes merges a full snapshot from a byte stream, and types missing
 * from the snapshot are kept at zero rather than removed. SpotSorter orders types by their
 * category lists, ranking PreferredCategories first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.Collections;
using Welremex.JSON;

public class Stockpile
{
	public int DataVersion { get; private set; }

	public InventoryItem DraggedItems { get; private set; }

	public Welremex.Collections.SortedList<ushort, int> Spots
	{
		get;
	} = new Welremex.Collections.SortedList<ushort, int>(100, SpotSorter);

	/// <summary>
	/// Scratch map for LoadFromBytes. It is reused across calls, so its keys accumulate over every
	/// snapshot received.
	/// </summary>
	private readonly Welremex.Collections.SortedList<ushort, int> newSpots = new Welremex.Collections.SortedList<ushort, int>(100, (IComparer<ushort>)null);

	/// <summary>
	/// The position in this array is the sort rank. Categories not listed rank after all of these.
	/// </summary>
	private static string[] PreferredCategories = new[] { "essential", "sciencebag", "food", "job", "ingredient", "decorative" };

	public int SpotCount
	{
		get
		{
			return this.Spots.Count;
		}
	}

	public float TotalFoodValue
	{
		get
		{
			// Zero-amount entries skip the type lookup. For example, 3 items with FoodValue 0.5
			// add 1.5.
			return this.Spots.Sum((KeyValuePair<ushort, int> pair) => pair.Value == 0 ? 0f : ItemTypes.GetType(pair.Key).FoodValue*pair.Value);
		}
	}

	public void Reset()
	{
		this.DataVersion++;
		this.Spots.Clear();
		this.newSpots.Clear();
		this.DraggedItems = InventoryItem.Empty;
	}

	public void Add(InventoryItem toAdd)
	{
		if (toAdd.Type == 0 || toAdd.Amount <= 0)
		{
			return;
		}
		int index;
		// When the type is absent, the index from Contains is passed to Add as the insert
		// position.
		if (this.Spots.Contains(toAdd.Type, out index))
		{
			this.Spots.SetValueAtIndex(index, this.Spots.GetValueAtIndex(index) + toAdd.Amount);
		}
		else
		{
			this.Spots.Add(toAdd.Type, toAdd.Amount, index);
		}
		this.DataVersion++;
	}

	public void Remove(InventoryItem item)
	{
		if (item.Type == 0 || item.Amount <= 0)
		{
			return;
		}
		int index;
		if (this.Spots.Contains(item.Type, out index))
		{
			int currentAmount = this.Spots.GetValueAtIndex(index);
			// Clamped at zero, and the entry is kept. An absent type is not added, but DataVersion
			// still changes.
			this.Spots.SetValueAtIndex(index, Welremex.Math.Max(0, currentAmount - item.Amount));
		}
		this.DataVersion++;
	}

	public int GetAmount(ushort type)
	{
		int amount = 0;
		if (this.Spots.TryGetValue(type, out amount))
		{
			return amount;
		}
		return 0;
	}

	public bool TryGetAmount(ushort type, out int amount)
	{
		return this.Spots.TryGetValue(type, out amount);
	}

	public InventoryItem GetAt(int index)
	{
		return new InventoryItem(this.Spots.GetKeyAtIndex(index), this.Spots.GetValueAtIndex(index));
	}

	/// <summary>
	/// Reads size pairs, each a variable-length ushort type followed by a variable-length uint
	/// amount. Zeroing newSpots first makes types absent from this snapshot copy over as 0. For
	/// example, if the last snapshot had types 5 and 7 and this one has only 5:3, type 7 stays
	/// listed with amount 0.
	/// </summary>
	public void LoadFromBytes(ByteReader data, int size)
	{
		for (int i = 0; i < this.newSpots.Count; i++)
		{
			this.newSpots.SetValueAtIndex(i, 0);
		}
		for (int j = 0; j < size; j++)
		{
			this.newSpots[data.ReadVariableUShort()] = (int)data.ReadVariableUInt();
		}
		for (int k = 0; k < this.newSpots.Count; k++)
		{
			this.Spots[this.newSpots.GetKeyAtIndex(k)] = this.newSpots.GetValueAtIndex(k);
		}
		// Zeroes any Spots entry whose type has no key in newSpots.
		for (int l = 0; l < this.Spots.Count; l++)
		{
			ushort type = this.Spots.GetKeyAtIndex(l);
			int oldValue = this.Spots.GetValueAtIndex(l);
			if (!this.newSpots.TryGetValue(type, out oldValue))
			{
				this.Spots.SetValueAtIndex(l, 0);
			}
		}
		this.DataVersion++;
	}

	/// <summary>
	/// Notifies the stockpile menu only when the type or the amount actually changes.
	/// </summary>
	public void SetGrabbedItems(InventoryItem item)
	{
		if (item.Type != this.DraggedItems.Type || item.Amount != this.DraggedItems.Amount)
		{
			this.DraggedItems = item;
			InventoryStockpileMenu.UpdateDragged();
		}
	}

	public static int SpotSorter(InventoryItem a, InventoryItem b)
	{
		return SpotSorter(a.Type, b.Type);
	}

	/// <summary>
	/// Compares category lists one level at a time: first by preferred rank, then by string
	/// comparison. At equal rank, a list that has run out sorts first, and if both run out the type
	/// ids decide. For example, ["food"] sorts after ["essential"] because rank 2 is greater than
	/// rank 0.
	/// </summary>
	public static int SpotSorter(ushort a, ushort b)
	{
		if (a == b)
		{
			return 0;
		}
		var itemTypeA = ItemTypes.GetType(a);
		var itemTypeB = ItemTypes.GetType(b);

		{
			var i = 0;
			while (true)
			{
				var cat1 = GetCategory(itemTypeA, i);
				var cat2 = GetCategory(itemTypeB, i);
				var catIndex1 = GetPreferredIndex(cat1);
				var catIndex2 = GetPreferredIndex(cat2);

				var result = catIndex1.CompareTo(catIndex2);
				if (result != 0)
				{
					return result;
				}

				if (cat1 == null)
				{
					if (cat2 == null)
					{
						return a.CompareTo(b);
					}

					return -1;
				}

				result = cat1.CompareTo(cat2);
				if (result != 0)
				{
					return result;
				}

				i++;
			}
		}
	}

	private static int GetPreferredIndex(string cat)
	{
		if (cat != null)
		{
			for (var i = 0; i < PreferredCategories.Length; i++)
			{
				// Reference equality is an optimization and works here
				if (ReferenceEquals(cat, PreferredCategories[i]))
				{
					return i;
				}
			}
		}

		return Int32.MaxValue;
	}

	/// <summary>
	/// Returns null when the type has no category list or the index is past its end, which ends the
	/// comparison loop in SpotSorter.
	/// </summary>
	private static string GetCategory(ItemTypes.ItemType type, int index)
	{
		if (type.Categories == null)
		{
			return null;
		}

		if (type.Categories.Count <= index)
		{
			return null;
		}

		return type.Categories[index];
	}
}
