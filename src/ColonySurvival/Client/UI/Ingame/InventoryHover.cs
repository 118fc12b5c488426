/*
 * Shows a tooltip that follows the cursor for items, recipes, research and research conditions.
 * The tooltip is built on the client as a NetworkUI menu and then offered to the server to add to
 * it. The Set methods for these hovers each build a fresh menu through GetMenu, which bumps the
 * shared Version counter. They hand it to ApplyMenu, which spawns it under the single registered
 * instance and, unless the menu is local only, restarts the send timer. Update runs each frame
 * while the object is active: once the tooltip has stayed up for DELAY_TILL_SEND seconds it sends
 * one HoverRequest with the menu and the active hover fields, and it keeps the tooltip beside the
 * mouse. SetServerAugmented applies a server reply only while its version still matches the latest
 * menu.
 */
using Client.Happiness;
using Client.Science;
using Welremex.UI.Localization;
using Shared.Networking;
using Welremex;
using Shared;
using System;
using System.Collections.Generic;
using UnityEngine;
using Math = Welremex.Math;
using Time = Welremex.Time;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InventoryHover : MonoBehaviour
	{
		/// <summary>
		/// Tells SetItemType where the hover came from; only InventoryStockpile leaves out the
		/// stockpile amount line.
		/// </summary>
		public enum EItemHoverOriginType : byte
		{
			InventoryStockpile = 0,
			ResearchRequirement = 1,
			CraftingLimits = 2,
			HappinessMenu = 3,
		}

		/// <summary>
		/// Set by RegisterInstance. SetCondition, SetServerAugmented and ApplyMenu dereference it
		/// without a check, while the other Set methods return early through WillShow when it is
		/// null.
		/// </summary>
		private static InventoryHover Instance;
		/// <summary>
		/// Incremented by GetMenu for every menu built; SetServerAugmented compares a reply's
		/// version against it, so a reply for an older hover is dropped.
		/// </summary>
		private static int Version;

		/// <summary>
		/// Seconds a tooltip must stay up before Update sends it; switching to another sent hover
		/// before then restarts the wait, so brief hovers send nothing.
		/// </summary>
		private const float DELAY_TILL_SEND = 0.4f;
		private const float MARGIN_X = 15;
		private const float MARGIN_Y = 10;

		/// <summary>
		/// Frame time at which ApplyMenu last took a menu with sendToServer set; Update measures
		/// the send delay from here.
		/// </summary>
		private double timeActivated;
		private NetworkUI.NetworkMenu activeMenu;
		/// <summary>
		/// Limits each applied menu to one HoverRequest; ApplyMenu clears it only when sending is
		/// wanted.
		/// </summary>
		private bool didSendtoServer;
		/// <summary>
		/// These three describe the current hover in the server request; they are static and only
		/// overwritten by the Set methods that assign them, so a field a method does not assign
		/// keeps its previous value.
		/// </summary>
		private static ETooltipHoverType activeHoverType;
		private static string activeHoverString;
		private static ushort activeHoverItem;
		/// <summary>
		/// Recomputed by ApplyMenu from the spawned menu and used by Update as the lower bound for
		/// the tooltip's y position; the width stays fixed.
		/// </summary>
		private float tooltipHeight = 260;
		private float tooltipWidth = 265;

		/// <summary>
		/// Lists every item requirement of a cycles condition with the outstanding amount, or a
		/// fixed description for colonist count and happiness conditions; any other condition type
		/// produces only trailing spacing.
		/// </summary>
		public static void SetCondition(Researchable researchable, Researchable.BaseScienceCondition condition)
		{
			Instance.gameObject.SetActive(true);

			NetworkUI.NetworkMenu menu = GetMenu();
			if (condition is Researchable.CyclesCondition)
			{
				Researchable.CyclesCondition cyclesCondition = (Researchable.CyclesCondition)condition;
				// Cycles still to run, rounded up: 10 required with 3.5 done gives 7, so a
				// requirement of 2 per cycle reads as "Name (7 x 2)".
				int neededCycles = Math.CeilToInt(cyclesCondition.RequiredCycleCount - cyclesCondition.GetDoneCycles(researchable.Key));
				// Null when there is no active colony; the available amount then falls back to 0.
				Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
				for (int i = 0; i < cyclesCondition.Requirements.Count; i++)
				{
					// Spacing goes only between requirements, not before the first.
					if (i > 0)
					{
						menu.Items.Add(new NetworkUI.Items.EmptySpace(10));
					}
					InventoryItem item = cyclesCondition.Requirements[i];
					var itemType = ItemTypes.GetType(item.Type);
					string text = string.Format("{0} ({1} x {2})", Locale.GetTypeTranslation(itemType), neededCycles, item.Amount);
					menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(text, TextAnchor.MiddleLeft, 18)));
					if (Locale.TryGetTypeUse(itemType, out string useDescription))
					{
						menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(useDescription, TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default)));
					}
					menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(string.Format(Locale.GetTranslation("popup.inventory.availableamount"), stockpile?.GetAmount(item.Type) ?? 0), TextAnchor.MiddleLeft, 15)));
				}
			}
			else if (condition is Researchable.ColonistCountCondition)
			{
				menu.Items.Add(new NetworkUI.Items.Label("popup.inventory.science.conditioncolonistcountdescription"));
			}
			else if (condition is Researchable.HappinessCondition)
			{
				menu.Items.Add(new NetworkUI.Items.Label("popup.inventory.science.conditionhappinessdescription"));
			}

			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
			ApplyMenu(menu, true);

			// Positions the tooltip at once instead of waiting a frame; it cannot send yet because
			// ApplyMenu just reset timeActivated, so the hover fields below are set before any
			// request.
			Instance.Update();
			InventoryHover.activeHoverType = ETooltipHoverType.ScienceCondition;
			InventoryHover.activeHoverString = researchable.Name;
			// The position of the condition within the researchable goes into the request's item
			// slot.
			InventoryHover.activeHoverItem = (ushort)researchable.Conditions.IndexOf(condition);
		}

		/// <summary>
		/// Shows only the requirement whose item type equals requirementType, with its icon beside
		/// the stockpile amount; a null condition or a type not among the requirements leaves just
		/// the spacing.
		/// </summary>
		public static void SetCondition(Researchable researchable, Researchable.CyclesCondition condition, ushort requirementType)
		{
			Instance.gameObject.SetActive(true);
			NetworkUI.NetworkMenu menu = GetMenu();

			Researchable.CyclesCondition cyclesCondition;
			if ((cyclesCondition = condition) != null)
			{
				int neededCycles = Math.CeilToInt(cyclesCondition.RequiredCycleCount - cyclesCondition.GetDoneCycles(researchable.Key));
				Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
				for (int i = 0; i < cyclesCondition.Requirements.Count; i++)
				{
					if (cyclesCondition.Requirements[i].Type == requirementType)
					{
						InventoryItem item = cyclesCondition.Requirements[i];
						var itemType = ItemTypes.GetType(item.Type);
						string text = string.Format("{0} ({1} x {2})", Locale.GetTypeTranslation(itemType), neededCycles, item.Amount);
						menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(text, TextAnchor.MiddleLeft, 18)));
						if (Locale.TryGetTypeUse(itemType, out string useDescription))
						{
							menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(useDescription, TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default)));
						}
						NetworkUI.Items.Label stockpileLabel = new NetworkUI.Items.Label(new NetworkUI.LabelData(string.Format(Locale.GetTranslation("popup.inventory.availableamount"), stockpile?.GetAmount(item.Type) ?? 0), TextAnchor.MiddleLeft, 15), 44);
						menu.Items.Add(
							new NetworkUI.Items.HorizontalSplit(
								new NetworkUI.Items.ItemIcon(requirementType, 40), 
								stockpileLabel, 
								44, 
								44, 
								NetworkUI.Items.HorizontalSplit.ESplitType.Absolute, 
								8));

						break; //only interested in a single condition!
					}
				}
			}
			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
			ApplyMenu(menu, true);

			Instance.Update();
			InventoryHover.activeHoverType = ETooltipHoverType.ScienceCondition;
			InventoryHover.activeHoverString = researchable.Name;
			InventoryHover.activeHoverItem = (ushort)researchable.Conditions.IndexOf(condition);
		}

		/// <summary>
		/// Applied with sendToServer false, so this tooltip does not restart the send timer.
		/// </summary>
		public static void SetRecipeGroupNPCName(string npcName)
		{
			if (!WillShow())
			{
				return;
			}
			Set_Internal(string.Format(Locale.GetTranslation("popup.inventory.science.recipeunlocknpcgroup"), npcName), null, null, false);
		}

		/// <summary>
		/// Uses Set_Internal's default, so unlike SetLocalOnly and SetRecipeGroupNPCName this hover
		/// is sent to the server after the delay.
		/// </summary>
		public static void SetResearchable(Researchable researchable)
		{
			if (!WillShow())
			{
				return;
			}
			InventoryHover.Set_Internal(Locale.GetTranslation(researchable.TranslationKey), Locale.GetTranslation(researchable.TranslationDescription));
			InventoryHover.activeHoverType = ETooltipHoverType.Science;
			InventoryHover.activeHoverString = researchable.Name;
		}

		/// <summary>
		/// Builds the common recipe tooltip: a header naming the results, the requirements text
		/// built with hasItem, then per result its stats and stockpile amount. Returns null and
		/// leaves the tooltip untouched when dragging blocks hovers or there is no active colony,
		/// so callers must check the result before applying it.
		/// </summary>
		private static NetworkUI.NetworkMenu SetRecipeShared(Crafting.Recipe recipe, Func<InventoryItem, bool> hasItem)
		{
			if (!WillShow())
			{
				return null;
			}
			Colony colony = GameManager.WorldContext.ActiveColony;
			if (colony == null)
			{
				return null;
			}
			Instance.gameObject.SetActive(true);
			NetworkUI.NetworkMenu menu = GetMenu();

			string craftingHeader;
			// The header names at most three results: one gives "A", two give "A and B", three or
			// more give "A, B and C".
			if (recipe.Results.Count == 1)
			{
				craftingHeader = GetResultsText(recipe.Results[0].item);
			}
			else if (recipe.Results.Count == 2)
			{
				craftingHeader = GetResultsText(recipe.Results[0].item) + " and " + GetResultsText(recipe.Results[1].item);
			}
			else
			{
				craftingHeader = GetResultsText(recipe.Results[0].item) + ", " + GetResultsText(recipe.Results[1].item) + " and " + GetResultsText(recipe.Results[2].item);
			}

			menu.Items.Add(GetLabelItem(craftingHeader));

			var text = Crafting.GetRequirementsString(recipe.Requirements, hasItem);
			menu.Items.Add(GetLabelItem(text));

			for (int i = 0; i < recipe.Results.Count; i++)
			{
				menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
				// Results after the first are separated by a line.
				if (i > 0)
				{
					menu.Items.Add(new NetworkUI.Items.Line(Color.white, 4));
				}

				AddItemTypeMenu(ItemTypes.GetType(recipe.Results[i].item.Type), menu.Items, skipName: false);
				// Amounts here are never shown in red, even when zero.
				AddAmountText(recipe.Results[i].item.Type, menu.Items, colony, redIfMissing: false);
			}

			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
			return menu;
		}

		/// <summary>
		/// Appends where the recipe is crafted: a player-origin note for player recipes, otherwise
		/// the icon and name of the first tool in CraftingLimitsLookup mapped to the first NPC type
		/// whose limit set holds the recipe.
		/// </summary>
		private static void AddCraftingLocation(NetworkUI.NetworkMenu menu, Crafting.Recipe recipe)
		{
			menu.Items.Add(new NetworkUI.Items.Line(color: Color.white, height: 4));
			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));

			if (Crafting.PlayerRecipes.Contains(recipe.Key))
			{
				menu.Items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData("popup.inventory.science.recipeunlockoriginplayer", TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default)));
				menu.Items.Add(new NetworkUI.Items.EmptySpace(10));
				return;
			}

			foreach (KeyValuePair<string, Welremex.Collections.SortedSet<RecipeKey>> c in Crafting.NPCLimitRecipes)
			{
				if (c.Value.Contains(recipe.Key))
				{
					var npcTypeKey = c.Key;
					foreach (var kvp in ToolActionManager.CraftingLimitsLookup)
					{
						if (kvp.Value == npcTypeKey)
						{
							var itemType = ItemTypes.GetType(kvp.Key);
							if (string.IsNullOrWhiteSpace(itemType.Icon))
							{
								// A matching tool without an icon ends the search, and the method
								// then returns with only the separator added.
								break;
							}
							string craftingLimitTranslation = "popup.inventory.science.recipeunlockoriginjob";
							craftingLimitTranslation = Locale.GetTranslation(craftingLimitTranslation);
							craftingLimitTranslation = string.Format(craftingLimitTranslation, Locale.GetTypeTranslation(itemType));
							menu.Items.Add(new NetworkUI.Items.HorizontalSplit(
							new NetworkUI.Items.ItemIcon((ushort)itemType.ItemIndex, 40),
							new NetworkUI.Items.Label(new NetworkUI.LabelData(craftingLimitTranslation, TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default), 44),
							44, 44, NetworkUI.Items.HorizontalSplit.ESplitType.Absolute, 8));
							menu.Items.Add(new NetworkUI.Items.EmptySpace(10));
							return;
						}
					}
					// Only the first NPC type containing the recipe is considered, whether or not
					// a tool was found for it.
					return;
				}
			}
		}

		public static void SetScienceUnlockRecipe(Crafting.Recipe recipe)
		{
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			NetworkUI.NetworkMenu menu;
			// Player recipes count the player's inventory plus the stockpile toward a requirement;
			// other recipes count the stockpile alone.
			if (Crafting.PlayerRecipes.Contains(recipe.Key))
			{
				menu = SetRecipeShared(recipe, inventoryItem =>
				{
					int plItemCount = Inventory.Contains(inventoryItem.Type);
					int stockpileCount = stockpile.GetAmount(inventoryItem.Type);
					return (plItemCount + stockpileCount) >= inventoryItem.Amount;
				});
			}
			else
			{
				menu = SetRecipeShared(recipe, inventoryItem => stockpile.GetAmount(inventoryItem.Type) >= inventoryItem.Amount);
			}
			if (menu == null)
			{
				return;
			}
			AddCraftingLocation(menu, recipe);
			ApplyMenu(menu, true);
			Instance.Update();
			InventoryHover.activeHoverType = ETooltipHoverType.ScienceUnlock;
			InventoryHover.activeHoverString = recipe.Name;
		}

		/// <summary>
		/// Inventory and stockpile count together: 3 held plus 4 stored meets a requirement of 7.
		/// </summary>
		public static void SetPlayerRecipe(Crafting.Recipe recipe)
		{
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			var menu = SetRecipeShared(recipe, inventoryItem =>
			{
				int plItemCount = Inventory.Contains(inventoryItem.Type);
				int stockpileCount = stockpile.GetAmount(inventoryItem.Type);
				return (plItemCount + stockpileCount) >= inventoryItem.Amount;
			});
			if (menu == null)
			{
				return;
			}
			ApplyMenu(menu, true);
			Instance.Update();
			InventoryHover.activeHoverType = ETooltipHoverType.PlayerRecipe;
			InventoryHover.activeHoverString = recipe.Name;
		}

		/// <summary>
		/// Only the stockpile counts toward a requirement here.
		/// </summary>
		public static void SetRecipeWithLimit(Crafting.Recipe recipe)
		{
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			var menu = SetRecipeShared(recipe, inventoryItem => stockpile.GetAmount(inventoryItem.Type) >= inventoryItem.Amount);
			if (menu == null)
			{
				return;
			}
			ApplyMenu(menu, true);
			Instance.Update();
			InventoryHover.activeHoverType = ETooltipHoverType.NPCRecipe;
			InventoryHover.activeHoverString = recipe.Name;
		}

		/// <summary>
		/// The amount is appended only above one: 3 gives "Name (3)", while 0 or 1 gives the bare
		/// name.
		/// </summary>
		private static string GetResultsText(InventoryItem item)
		{
			string itemName = Locale.GetTypeTranslation(item.Type);
			if (item.Amount <= 1)
			{
				return itemName;
			}
			return $"{itemName} ({item.Amount})";
		}

		/// <summary>
		/// Calories and happiness lines appear only when the value is positive.
		/// </summary>
		private static void AddItemTypeMenu(ItemTypes.ItemType itemType, List<NetworkUI.IItem> items, bool skipName)
		{
			if (!skipName)
			{
				items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(Locale.GetTypeTranslation(itemType), TextAnchor.MiddleLeft, 18, NetworkUI.LabelData.ELocalizationType.Default)));
			}

			if (Locale.TryGetTypeUse(itemType, out string useDescription))
			{
				items.Add(new NetworkUI.Items.Label(new NetworkUI.LabelData(useDescription, TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default)));
			}
			if (itemType.FoodValue > 0.0f)
			{
				// Calories scale FoodValue by 2000 and round, so 0.25 shows as 500.
				string calorieText = string.Format(Locale.GetTranslation("popup.inventory.calorievalue"), Math.RoundToInt(itemType.FoodValue * 2000.0f));
				items.Add(GetLabelItem(calorieText));
			}
			if (itemType.Happiness > 0.0f)
			{
				string happinessText = string.Format("{0} {1}", Locale.GetTranslation("popup.inventory.happinessvalue"), itemType.Happiness);
				items.Add(GetLabelItem(happinessText));
			}
		}

		/// <summary>
		/// The stockpile count is wrapped in rich-text red tags only when it is zero and
		/// redIfMissing is set.
		/// </summary>
		private static void AddAmountText(ushort index, List<NetworkUI.IItem> items, Colony colony, bool redIfMissing)
		{
			int amount = colony.Stockpile.GetAmount(index);
			string text;
			string loca = Locale.GetTranslation("popup.inventory.availableamount");
			if (amount == 0 && redIfMissing)
			{
				text = string.Format(loca, $"<color=red>{amount}</color>");
			}
			else
			{
				text = string.Format(loca, amount);
			}
			items.Add(GetLabelItem(text));
		}

		/// <summary>
		/// Item tooltip: name and stats, the stockpile amount unless the hover came from the
		/// inventory stockpile, and the planned distribution figures when the colony's happiness
		/// data has an entry for the item.
		/// </summary>
		public static void SetItemType(ItemTypes.ItemType itemType, EItemHoverOriginType origin)
		{
			if (!InventoryHover.WillShow())
			{
				return;
			}
			Colony activeColony = GameManager.WorldContext.ActiveColony;
			if (activeColony == null)
			{
				return;
			}
			Instance.gameObject.SetActive(true);
			var menu = GetMenu();

			AddItemTypeMenu(itemType, menu.Items, skipName: false);

			if (origin == EItemHoverOriginType.ResearchRequirement ||
				origin == EItemHoverOriginType.CraftingLimits ||
				origin == EItemHoverOriginType.HappinessMenu)
			{
				AddAmountText(itemType.ItemIndex, menu.Items, activeColony, redIfMissing: true);
			}

			HappinessItem happinessItem;
			if (activeColony.Happiness.TryGetItem(itemType, out happinessItem))
			{
				menu.Items.Add(new NetworkUI.Items.Line(Color.white, 2));
				float itemWeight = happinessItem.Weight;
				float itemReached = happinessItem.Reached;
				string perColonistLabel = Locale.GetTranslation("popup.inventory.distributionpercolonist");
				string totalLabel = Locale.GetTranslation("popup.inventory.distributiontotal");
				string plannedLabel = Locale.GetTranslation("popup.inventory.distributionplanned");
				string happyPerItemLabel = Locale.GetTranslation("popup.inventory.distributionhappyperitem");
				string reachedLabel = Locale.GetTranslation("popup.inventory.distributionreached");

				// A weight of zero or less fills every figure with a dash instead of dividing by
				// it.
				if (itemWeight > 0.0f)
				{
					float perColonist;
					// Food items derive the per-colonist amount from their optimal share of daily
					// food over their food value; other items from how often per day the luxury
					// runs out: weight 0.5 with 12 luxury hours gives 24 / 12 × 0.5 = 1.
					if (itemType.DailyFoodFractionOptimal > 0.0f)
					{
						perColonist = itemWeight * itemType.DailyFoodFractionOptimal / itemType.FoodValue;
					}
					else
					{
						perColonist = (24f/*hours per day*/ / itemType.LuxuryHours) * itemWeight;
					}
					float plannedHappiness = itemWeight * itemType.Happiness;
					perColonistLabel = string.Format(perColonistLabel, System.Math.Round(perColonist, 2, MidpointRounding.AwayFromZero));
					// The total multiplies the per-colonist amount by the colony's NPC count, e.g.
					// 1 × 20 colonists = 20.
					totalLabel = string.Format(totalLabel, System.Math.Round(perColonist * (float)activeColony.NPCCount, 2, MidpointRounding.AwayFromZero));
					plannedLabel = string.Format(plannedLabel, System.Math.Round(plannedHappiness, 2, MidpointRounding.AwayFromZero));
					// Planned happiness is spread over the total amount and rounded to three
					// places: weight 0.5 and happiness 4 plan 2, which over 20 items is 0.1 each.
					happyPerItemLabel = string.Format(happyPerItemLabel, System.Math.Round(plannedHappiness / (perColonist * (float)activeColony.NPCCount), 3, MidpointRounding.AwayFromZero));
					// Reached is a whole percentage of the weight: 0.3 reached of 0.5 shows 60.
					reachedLabel = string.Format(reachedLabel, Mathf.Round(100f * itemReached / itemWeight));
				}
				else
				{
					perColonistLabel = string.Format(perColonistLabel, '-');
					totalLabel = string.Format(totalLabel, '-');
					plannedLabel = string.Format(plannedLabel, '-');
					happyPerItemLabel = string.Format(happyPerItemLabel, '-');
					reachedLabel = string.Format(reachedLabel, '-');
				}
				menu.Items.Add(GetLabelItem(perColonistLabel));
				menu.Items.Add(GetLabelItem(totalLabel));
				menu.Items.Add(GetLabelItem(plannedLabel));
				menu.Items.Add(GetLabelItem(happyPerItemLabel));
				menu.Items.Add(GetLabelItem(reachedLabel));
			}
			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
			ApplyMenu(menu, true);
			Instance.Update();
			activeHoverType = ETooltipHoverType.Item;
			activeHoverItem = itemType.ItemIndex;
		}

		/// <summary>
		/// Applies a server reply without restarting the send timer, so it is not sent back; a
		/// reply whose version differs from the latest built menu belongs to an earlier hover and
		/// is ignored.
		/// </summary>
		public static void SetServerAugmented(string identifier, ByteReader packet)
		{
			var menu = NetworkUI.NetworkMenu.Deserialize(identifier, packet);
			if (menu.Version == Version)
			{
				ApplyMenu(menu, sendToServer: false);
			}
		}

		public static void ApplyMenu(NetworkUI.NetworkMenu menu, bool sendToServer)
		{
			RectTransform rectTransform = Instance.GetComponent<RectTransform>();
			Instance.ClearChildren();
			Instance.activeMenu = menu;
			menu.Spawn(rectTransform, out float menuHeight, interactive: true);
			// Spawned content height plus fixed padding and MARGIN_Y.
			Instance.tooltipHeight = menuHeight + 6f + MARGIN_Y;

			// Without sendToServer the flag and timer keep their previous state.
			if (sendToServer)
			{
				Instance.didSendtoServer = false;
				Instance.timeActivated = Time.SecondsSinceStartDoubleThisFrame;
			}
		}

		/// <summary>
		/// Null or empty b and c are skipped.
		/// </summary>
		public static void SetLocalOnly(string a, string b = null, string c = null)
		{
			if (!WillShow())
			{
				return;
			}
			InventoryHover.Set_Internal(a, b, c, false);
		}

		static void Set_Internal(string a, string b = null, string c = null, bool sendToServer = true)
		{
			Instance.gameObject.SetActive(true);
			var menu = GetMenu();
			menu.Items.Add(GetLabelItem(a));
			if (!string.IsNullOrEmpty(b))
			{
				menu.Items.Add(GetLabelItem(b));
			}
			if (!string.IsNullOrEmpty(c))
			{
				menu.Items.Add(GetLabelItem(c));
			}
			menu.Items.Add(new NetworkUI.Items.EmptySpace(5));
			InventoryHover.ApplyMenu(menu, sendToServer);
			Instance.Update();
		}

		static NetworkUI.IItem GetLabelItem(string text)
		{
			return new NetworkUI.Items.Label(new NetworkUI.LabelData(text, TextAnchor.MiddleLeft, 15, NetworkUI.LabelData.ELocalizationType.Default));
		}

		/// <summary>
		/// Every call takes a new version number, so only the most recently built menu can accept a
		/// server reply.
		/// </summary>
		static NetworkUI.NetworkMenu GetMenu()
		{
			return new NetworkUI.NetworkMenu()
			{
				Identifier = "tooltip",
				Version = ++Version,
				TextColor = Color.white
			};
		}

		/// <summary>
		/// False when no instance is registered or items are being dragged from the stockpile; with
		/// no active colony the drag count falls back to 0, so it returns true.
		/// </summary>
		public static bool WillShow()
		{
			if (Instance != null)
			{
				return (GameManager.WorldContext.ActiveColony?.Stockpile.DraggedItems.Amount ?? 0) == 0;
			}
			return false;
		}

		public static void ResetHover()
		{
			if (Instance == null)
			{
				Log.WriteWarning("InventoryHover.Instance not set.");
				return;
			}
			// An inactive object gets no Update calls, so repositioning and any pending send stop
			// until a Set method reactivates it.
			Instance.gameObject.SetActive(false);
		}

		public void RegisterInstance()
		{
			Instance = this;
		}

		/// <summary>
		/// Walks children from last to first so destroying one does not shift the indices still to
		/// visit, and keeps the child named Background; DestroyImmediate removes them before the
		/// new menu spawns into the same transform.
		/// </summary>
		void ClearChildren()
		{
			RectTransform rectTransform = Instance.GetComponent<RectTransform>();
			for (int i = rectTransform.transform.childCount; i > 0; i--)
			{
				GameObject child = rectTransform.GetChild(i - 1).gameObject;
				if (child.name != "Background")
				{
					UnityEngine.Object.DestroyImmediate(child);
				}
			}
		}

		void Update()
		{
			// Nothing happens while the application is unfocused, not even the server send.
			if (UnityEngine.Application.isFocused)
			{
				Stockpile pile = GameManager.WorldContext.ActiveColony?.Stockpile;
				if (pile == null || pile.DraggedItems.Amount > 0)
				{
					ResetHover();
					return;
				}
				if (!didSendtoServer && (Time.SecondsSinceStartDoubleThisFrame - timeActivated) >= DELAY_TILL_SEND)
				{
					didSendtoServer = true;
					// The message type comes first, followed by a compressed block holding the
					// serialized menu, hover type, optional hover string and hover item.
					using (var builder = ByteBuilder.Get())
					{
						builder.Write(ServerMessageType.HoverRequest);
						using (var innerBuilder = ByteBuilder.Get())
						{
							activeMenu.Serialize(innerBuilder);
							innerBuilder.WriteVariable((int)activeHoverType);
							innerBuilder.WriteOptionalString(activeHoverString);
							innerBuilder.WriteVariable(activeHoverItem);
							builder.WriteCompressed(innerBuilder);
						}
						ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
					}
				}
				float xVal = Input.mousePosition.x + MARGIN_X;
				float yVal = Input.mousePosition.y - MARGIN_Y;
				float maxX = Screen.width;
				float maxY = Screen.height;

				// Keeps y between tooltipHeight and MARGIN_Y below the top of the screen.
				yVal = Mathf.Clamp(yVal, tooltipHeight, maxY - MARGIN_Y);
				// Near the right edge the tooltip flips to the left of the cursor: on a 1920-wide
				// screen with the mouse at x 1800, 1815 + 265 overflows, so x becomes 1815 − 265 −
				// 15 = 1535, the cursor position minus the width.
				if (xVal + tooltipWidth >= maxX)
				{
					xVal = xVal - tooltipWidth - (MARGIN_X);
				}

				transform.position = new Vector3(xVal, yVal);
			}
		}
	}
}
