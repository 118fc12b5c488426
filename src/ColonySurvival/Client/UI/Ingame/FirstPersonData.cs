/*
 * Shows the active colony's stats (name, beds, colonists, laborers, happiness, food stock and use,
 * ammo) on a first-person canvas, and pushes some of them to Steam stats. Awake registers the
 * single instance and fills the canvas once; OnDestroy clears it, and every static setter returns
 * early while no instance exists. UpdateMainData stores the siege flag and SetFoodCount stores the
 * food stock, and both then call UpdateFoodTexts. The food line therefore always combines the
 * latest stock with the siege flag from the last colony update.
 */
using System;
using TMPro;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
	public class FirstPersonData : MonoBehaviour
	{
		/// <summary>
		/// Total rations per tick: the colony's reached rations, raised to at least 0.5 per
		/// colonist, times the colonist count. A value of zero or less is returned unchanged.
		/// Example: 0.3 rations with 10 colonists gives 0.5 * 10 = 5, and 0 gives 0.
		/// </summary>
		public static float FoodUse
		{
			get
			{
				Colony activeColony = GameManager.WorldContext.ActiveColony;
				if (activeColony == null)
				{
					return 0f;
				}
				float foodUse = activeColony.Happiness.TotalRationsReached;
				if (foodUse > 0f)
				{
					foodUse = Mathf.Max(0.5f, foodUse) * activeColony.NPCCount;
				}
				return foodUse;
			}
		}

		/// <summary>
		/// Same floor of 0.5 as FoodUse, but not multiplied by the colonist count. UpdateFoodTexts
		/// uses it to choose the colour of the usage text.
		/// </summary>
		public static float FoodUsePerColonist
		{
			get
			{
				Colony activeColony = GameManager.WorldContext.ActiveColony;
				if (activeColony == null)
				{
					return 0f;
				}
				float foodUsePerColonist = activeColony.Happiness.TotalRationsReached;
				if (foodUsePerColonist > 0f)
				{
					foodUsePerColonist = Mathf.Max(0.5f, foodUsePerColonist);
				}
				return foodUsePerColonist;
			}
		}

		public static int ColonistCount
		{
			get
			{
				Colony activeColony = GameManager.WorldContext.ActiveColony;
				if (activeColony == null)
				{
					return 0;
				}
				return activeColony.NPCCount;
			}
		}

		public static bool IsActive
		{
			get
			{
				return FirstPersonData.Instance != null;
			}
		}

		private void Awake()
		{
			FirstPersonData.Instance = this;
			FirstPersonData.UpdateMainData(GameManager.WorldContext.ActiveColony);
		}

		private void OnDestroy()
		{
			FirstPersonData.Instance = null;
		}

		public static void UpdateMainData(Colony colony)
		{
			if (FirstPersonData.Instance == null)
			{
				return;
			}
			// A null colony hides the whole canvas instead of showing stale values. The next
			// non-null call shows it again.
			if (colony == null)
			{
				FirstPersonData.Instance.canvas.enabled = false;
				return;
			}
			if (!FirstPersonData.Instance.canvas.enabled)
			{
				FirstPersonData.Instance.canvas.enabled = true;
			}
			FirstPersonData.Instance.colonyName.text = colony.Name;
			FirstPersonData.Instance.bedCountDynamic.text = colony.BedCount.ToString();
			FirstPersonData.Instance.colonistCountDynamic.text = colony.NPCCount.ToString();
			// A negative unemployed count is shown in red using TMP rich-text tags.
			FirstPersonData.Instance.laborerCountDynamic.text = ((colony.UnemployedNPCCount >= 0) ? colony.UnemployedNPCCount.ToString() : string.Format("<color=red>{0}</color>", colony.UnemployedNPCCount));
			// The siege flag has to be stored before UpdateFoodTexts, because that method reads
			// it.
			FirstPersonData.Instance.isInSiegeMode = colony.InSiegeMode;
			FirstPersonData.Instance.UpdateFoodTexts();
			SteamManager.StatsManager.SetStat("FoodUse", FirstPersonData.FoodUse);
			SteamManager.StatsManager.SetStat("ColonistsAlive", colony.NPCCount);
			// Happiness is only reported while the colony has colonists.
			if (colony.NPCCount > 0)
			{
				SteamManager.StatsManager.SetStat("ColonyHappiness", colony.Happiness.TotalHappiness);
			}
		}

		public static void SetHappiness(int value)
		{
			if (FirstPersonData.Instance == null)
			{
				return;
			}
			FirstPersonData.Instance.happinessDynamic.text = ((value >= 0) ? value.ToString() : string.Format("<color=red>{0}</color>", value));
		}

		public static void SetFoodCount(float data)
		{
			if (FirstPersonData.Instance == null)
			{
				return;
			}
			// The stock is kept so that later UpdateMainData calls can redraw the food text with
			// it.
			FirstPersonData.Instance.lastFoodStored = data;
			FirstPersonData.Instance.UpdateFoodTexts();
			SteamManager.StatsManager.SetStat("FoodStored", data);
		}

		private void UpdateFoodTexts()
		{
			// Stock colour: plain above twice the use plus 10000, orange above twice the use, red
			// otherwise. Example: use 5 gives 10000 shown; stock 20 gives 40000 > 30000, so plain;
			// stock 12 gives 24000, so orange.
			float foodUse = FirstPersonData.FoodUse;
			if (this.isInSiegeMode)
			{
				// In siege mode each colonist adds a further 9.6 on top of normal use.
				foodUse += 9.6f * (float)FirstPersonData.ColonistCount;
			}
			// Use and stock are scaled by the same factor of 2000, so the thresholds below compare
			// like with like.
			float shownFoodUse = foodUse * 2000f;
			float shownFoodStored = this.lastFoodStored * 2000f;
			string foodStoredText = FirstPersonData.AmmoShortener((long)shownFoodStored);
			if (shownFoodStored > 2f * shownFoodUse + 10000f)
			{
				this.foodCountDynamic.text = foodStoredText;
			}
			else if (shownFoodStored > 2f * shownFoodUse)
			{
				this.foodCountDynamic.text = "<color=orange>" + foodStoredText + "</color>";
			}
			else
			{
				this.foodCountDynamic.text = "<color=red>" + foodStoredText + "</color>";
			}
			string foodUseText = FirstPersonData.AmmoShortener((long)shownFoodUse);
			// Usage is red in siege mode or at 0.5 per colonist or less (this includes an empty
			// colony's 0), orange below 1, and plain otherwise.
			if (this.isInSiegeMode || FirstPersonData.FoodUsePerColonist <= 0.5f)
			{
				// The sound plays only on the update that enters siege mode; wasSiegeMode is
				// refreshed at the end of the method.
				if (this.isInSiegeMode && !this.wasSiegeMode)
				{
					AudioManager.Play("siegeModeActive");
				}
				this.foodUsageDynamic.text = "<color=red>" + foodUseText + "</color>";
			}
			else if (FirstPersonData.FoodUsePerColonist < 1f)
			{
				this.foodUsageDynamic.text = "<color=orange>" + foodUseText + "</color>";
			}
			else
			{
				this.foodUsageDynamic.text = foodUseText;
			}
			this.wasSiegeMode = this.isInSiegeMode;
		}

		public static void RefreshAmmoCount()
		{
			if (FirstPersonData.Instance == null)
			{
				return;
			}
			// Returns when there is no active colony or it has no stockpile.
			Stockpile stockpile = GameManager.WorldContext.ActiveColony?.Stockpile;
			if (stockpile == null)
			{
				return;
			}
			FirstPersonData.Instance.ammoSling.text = string.Format("{0} / {1}", FirstPersonData.AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.slingbullet)), FirstPersonData.AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.bronzearrow)));
			// The gun figure is the smaller of the gunpowder pouch count and the lead bullet
			// count.
			FirstPersonData.Instance.ammoCross.text = string.Format("{0} / {1}", FirstPersonData.AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.crossbowbolt)), FirstPersonData.AmmoShortener((long)Math.Min(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.gunpowderpouch), stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.leadbullet))));
		}

		/// <summary>
		/// Counts from 100,000 are shown in whole thousands and counts from 100,000,000 in whole
		/// millions, truncated. Example: 250,400 gives "250K", 99,999 gives "99,999", and
		/// 123,456,789 gives "123M".
		/// </summary>
		private static string AmmoShortener(long count)
		{
			if (count >= 100000000L)
			{
				return string.Format("{0:N0}M", count / 1000L / 1000L);
			}
			if (count >= 100000L)
			{
				return string.Format("{0:N0}K", count / 1000L);
			}
			return string.Format("{0:N0}", count);
		}

		private static FirstPersonData Instance;

		public Canvas canvas;

		public TMP_Text colonyName;

		public TMP_Text bedCountDynamic;

		public TMP_Text happinessDynamic;

		public TMP_Text colonistCountDynamic;

		public TMP_Text laborerCountDynamic;

		public TMP_Text foodCountDynamic;

		public TMP_Text foodUsageDynamic;

		public TMP_Text ammoSling;

		public TMP_Text ammoCross;

		private bool wasSiegeMode;

		private float lastFoodStored;

		private bool isInSiegeMode;
	}
}
