using System;
using System.Collections.Generic;
using System.Text;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.UI.Localization;
using Math = Welremex.Math;

/// <summary>
/// Recipes as the server sends them: those the player makes from the stockpile menu, and those the
/// colony's jobs make, grouped by the job's crafting-limit type.
/// </summary>
public static class Crafting
{
	public class Recipe
	{
		public RecipeKey Key;
		public string Name;
		public List<ItemTypes.ItemTypeDrops> Results = new List<ItemTypes.ItemTypeDrops>();
		public List<InventoryItem> Requirements = new List<InventoryItem>();
		/// <summary>
		/// 0 when no research is needed; else the recipe shows only once it is in Unlocked.
		/// </summary>
		public int RequiredResearchCount;
		public RecipeSetting DefaultSetting;

		/// <summary>
		/// Whether the player's slots and the active colony's stockpile together hold every
		/// requirement.
		/// </summary>
		public bool HasRequirements
		{
			get
			{
				return GetCraftableCount() > 0;
			}
		}

		/// <summary>
		/// Takes the requirements count times, from the stockpile first and the rest from the
		/// player's slots.
		/// </summary>
		public void TakeRequirements(int count)
		{
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			for (int i = 0; i < Requirements.Count; i++)
			{
				InventoryItem requirement = Requirements[i];
				int needed = requirement.Amount * count;
				int fromStockpile = Math.Min(needed, stockpile?.GetAmount(requirement.Type) ?? 0);
				stockpile?.Remove(new InventoryItem(requirement.Type, fromStockpile));
				if (needed > fromStockpile)
				{
					Inventory.TryConsume(requirement.Type, needed - fromStockpile);
				}
			}
		}

		/// <summary>
		/// Makes as many as the requirements allow, up to one full stack of the first result, and
		/// returns how many were made.
		/// </summary>
		public int TakeRequirementsStacked()
		{
			ItemTypes.ItemTypeDrops result = Results[0];
			int count = Math.Min(GetCraftableCount(), ItemTypes.GetType(result.Type).MaxStackSize / result.Amount);
			if (count > 0)
			{
				TakeRequirements(count);
			}
			return count;
		}

		private int GetCraftableCount()
		{
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			int count = int.MaxValue;
			for (int i = 0; i < Requirements.Count; i++)
			{
				InventoryItem requirement = Requirements[i];
				int available = Inventory.Contains(requirement.Type) + (stockpile?.GetAmount(requirement.Type) ?? 0);
				count = Math.Min(count, available / requirement.Amount);
			}
			return count;
		}
	}

	public static readonly Dictionary<RecipeKey, Recipe> All = new Dictionary<RecipeKey, Recipe>();

	public static readonly List<RecipeKey> PlayerRecipes = new List<RecipeKey>();

	/// <summary>
	/// Keyed by the crafting-limit type that ToolActionManager maps job blocks to.
	/// </summary>
	public static readonly Dictionary<string, Welremex.Collections.SortedSet<RecipeKey>> NPCLimitRecipes = new Dictionary<string, Welremex.Collections.SortedSet<RecipeKey>>();

	/// <summary>
	/// The active colony's unlocked recipes and limit settings; a recipe without settings uses its
	/// DefaultSetting.
	/// </summary>
	public static readonly HashSet<RecipeKey> Unlocked = new HashSet<RecipeKey>();

	public static readonly Dictionary<RecipeKey, RecipeSetting> Settings = new Dictionary<RecipeKey, RecipeSetting>();

	/// <summary>
	/// Replaces all recipes. A varuint count, then per recipe: varuint key, string name, varuint
	/// count of results (ItemTypeDrops), varuint count of requirements (InventoryItem), varint
	/// research count, varint default limit, varint default priority, bool player recipe, optional
	/// string crafting-limit type.
	/// </summary>
	public static void ReadRecipes(ByteReader reader)
	{
		All.Clear();
		PlayerRecipes.Clear();
		NPCLimitRecipes.Clear();
		for (uint count = reader.ReadVariableUInt(); count > 0; count--)
		{
			Recipe recipe = new Recipe();
			recipe.Key = new RecipeKey(reader.ReadVariableUInt());
			recipe.Name = reader.ReadString();
			for (uint results = reader.ReadVariableUInt(); results > 0; results--)
			{
				recipe.Results.Add(new ItemTypes.ItemTypeDrops(reader));
			}
			for (uint requirements = reader.ReadVariableUInt(); requirements > 0; requirements--)
			{
				recipe.Requirements.Add(new InventoryItem(reader));
			}
			recipe.RequiredResearchCount = reader.ReadVariableInt();
			recipe.DefaultSetting = new RecipeSetting(reader.ReadVariableInt(), reader.ReadVariableInt());
			All[recipe.Key] = recipe;
			if (reader.ReadBool())
			{
				PlayerRecipes.Add(recipe.Key);
			}
			string limitType = reader.ReadOptionalString();
			if (limitType != null)
			{
				if (!NPCLimitRecipes.TryGetValue(limitType, out Welremex.Collections.SortedSet<RecipeKey> keys))
				{
					keys = new Welremex.Collections.SortedSet<RecipeKey>(10);
					NPCLimitRecipes[limitType] = keys;
				}
				keys.AddIfUnique(recipe.Key);
			}
		}
		SetMenusDirty();
	}

	/// <summary>
	/// The active colony's state: a varuint count of unlocked recipe keys (varuint), then a varuint
	/// count of settings (varuint key, varint limit, varint priority).
	/// </summary>
	public static void ReadRecipesState(ByteReader reader)
	{
		Unlocked.Clear();
		for (uint count = reader.ReadVariableUInt(); count > 0; count--)
		{
			Unlocked.Add(new RecipeKey(reader.ReadVariableUInt()));
		}
		Settings.Clear();
		for (uint count = reader.ReadVariableUInt(); count > 0; count--)
		{
			Settings[new RecipeKey(reader.ReadVariableUInt())] = new RecipeSetting(reader.ReadVariableInt(), reader.ReadVariableInt());
		}
		SetMenusDirty();
	}

	/// <summary>
	/// One line per requirement, "Name (amount)", in red where hasItem says it is missing.
	/// </summary>
	public static string GetRequirementsString(List<InventoryItem> requirements, Func<InventoryItem, bool> hasItem)
	{
		StringBuilder builder = new StringBuilder();
		for (int i = 0; i < requirements.Count; i++)
		{
			InventoryItem requirement = requirements[i];
			string line = $"{Locale.GetTypeTranslation(requirement.Type)} ({requirement.Amount})";
			if (i > 0)
			{
				builder.AppendLine();
			}
			builder.Append(hasItem(requirement) ? line : $"<color=red>{line}</color>");
		}
		return builder.ToString();
	}

	private static void SetMenusDirty()
	{
		InventoryCraftingMenu.SetDirty();
		PopupCraftingLimit.SetDirty();
	}
}
