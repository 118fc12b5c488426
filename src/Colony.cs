using BlockTypes;
using Client.Happiness;
using Client.Science;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.Collections;

public class Colony
{
	public struct Banner
	{
		public Vector3Int Position;

		public Banner(Vector3Int position)
		{
			Position = position;
		}
	}

	/// <summary>
	/// Per-colony research state. Because it is a struct, its methods change the stored data only
	/// when called through a field such as Colony.ScienceData, not through a copy.
	/// </summary>
	public struct ScienceDataStruct
	{
		/// <summary>
		/// Incremented by every mutating method; the Colony constructor starts it at -1, so the
		/// first update makes it 0.
		/// </summary>
		public int DataVersion;

		public BitArray ScienceMask;

		public SortedSet<Client.Science.ScienceKey> Completed;

		public SortedList<Client.Science.ScienceKey, float> Cycles;

		public void SetInactive()
		{
			// Empties the collections in place and keeps the objects; the null-conditional calls
			// leave a collection that was never received as null.
			DataVersion++;
			ScienceMask?.SetAll(false);
			Completed?.Clear(false);
			Cycles?.Clear(false);
		}

		/// <summary>
		/// Reads a full snapshot: a variable-length count, then that many pairs of key (variable
		/// uint) and progress (32-bit float), then a second count and that many completed keys.
		/// Both collections are cleared first, so entries missing from the packet disappear.
		/// </summary>
		public void ReceiveColonyUpdate(ByteReader reader)
		{
			DataVersion++;
			if (Cycles == null)
			{
				Cycles = new SortedList<Client.Science.ScienceKey, float>(10, null);
			}
			else
			{
				Cycles.Clear(false);
			}
			uint remaining;
			// The loop body sits in the iterator: the indexer's key is read before the float on
			// the right, matching the wire order. The post-decrement test runs exactly count
			// times; for count 2 it tests 2, 1, then 0 and stops, and for count 0 it reads
			// nothing.
			for (remaining = reader.ReadVariableUInt(); remaining-- > 0u; Cycles[new Client.Science.ScienceKey(reader.ReadVariableUInt())] = reader.ReadF32())
			{
			}
			if (Completed == null)
			{
				Completed = new SortedSet<Client.Science.ScienceKey>(10, null);
			}
			else
			{
				Completed.Clear(false);
			}
			for (remaining = reader.ReadVariableUInt(); remaining-- > 0u; Completed.AddIfUnique(new Client.Science.ScienceKey(reader.ReadVariableUInt())))
			{
			}
			// Runs after both collections are rebuilt, so it sees the whole completed set.
			CheckAchievements();
		}
		/// <summary>
		/// Sets a stat to 1 for each completed research whose name matches a case; keys without a
		/// Researchable or name, and unmatched names, are skipped.
		/// </summary>
		private void CheckAchievements()
		{
			for (int i = 0; i < Completed.Count; i++)
			{
				string name = Completed[i].Researchable?.Name;
				if (name == null) continue;
				switch (name)
				{
					case "biome.fareast":
						SteamManager.StatsManager.SetStat("ColonyFarEast", 1);
						break;
					case "biome.tropics":
						SteamManager.StatsManager.SetStat("ColonyTropics", 1);
						break;
					case "biome.newworld":
						SteamManager.StatsManager.SetStat("ColonyNewWorld", 1);
						break;
					case "welremex.baseresearch.archery":
						SteamManager.StatsManager.SetStat("UnlockedArchery", 1);
						break;
					case "welremex.baseresearch.bannerradius5":
						SteamManager.StatsManager.SetStat("UnlockedBannerRange5", 1);
						break;
					case "welremex.baseresearch.bronzeanvil":
						SteamManager.StatsManager.SetStat("UnlockedBronzeAnvil", 1);
						break;
					case "welremex.baseresearch.constructiondigger":
						SteamManager.StatsManager.SetStat("UnlockedDigger", 1);
						break;
					case "welremex.baseresearch.constructiondiggersize5":
						SteamManager.StatsManager.SetStat("UnlockedDiggerSize5", 1);
						break;
					case "welremex.baseresearch.dyertable":
						SteamManager.StatsManager.SetStat("UnlockedDyer", 1);
						break;
					case "welremex.baseresearch.glider":
						SteamManager.StatsManager.SetStat("UnlockedGlider", 1);
						break;
					case "welremex.baseresearch.ironsmelting":
						SteamManager.StatsManager.SetStat("UnlockedBloomery", 1);
						break;
					case "welremex.baseresearch.lantern":
						SteamManager.StatsManager.SetStat("UnlockedLantern", 1);
						break;
					case "welremex.baseresearch.liferesearch1":
						SteamManager.StatsManager.SetStat("UnlockedHealthSize1", 1);
						break;
					case "welremex.baseresearch.liferesearch4":
						SteamManager.StatsManager.SetStat("UnlockedHealthRegenSize4", 1);
						break;
					case "welremex.baseresearch.sciencebagadvanced":
						SteamManager.StatsManager.SetStat("UnlockedAdvancedScienceBag", 1);
						break;
					case "welremex.baseresearch.stonemasonworkbench":
						SteamManager.StatsManager.SetStat("UnlockedStonemason", 1);
						break;
				}
			}
		}

		/// <summary>
		/// Replaces the mask with a new BitArray whose bit count is read first and whose contents
		/// come from the same reader.
		/// </summary>
		public void ReceiveMaskUpdate(ByteReader reader)
		{
			DataVersion++;
			int size = (int)reader.ReadVariableUInt();
			ScienceMask = new BitArray(size, reader);
		}
	}

	/// <summary>
	/// Shared zero-length array used when a packet lists no banners, so that case allocates
	/// nothing.
	/// </summary>
	private static Banner[] EmptyBannerList = new Banner[0];

	public int ColonyID
	{
		get;
	}

	public string Name
	{
		get;
		private set;
	}

	public int BedCount
	{
		get;
		private set;
	}

	public int NPCCount
	{
		get;
		private set;
	}

	public int UnemployedNPCCount
	{
		get;
		private set;
	}

	public bool InSiegeMode
	{
		get;
		private set;
	}

	public int BuilderVoxelLimit
	{
		get;
		private set;
	}

	public int DiggerVoxelLimit
	{
		get;
		private set;
	}

	public int BannerSafeRadius
	{
		get;
		private set;
	}

	public Stockpile Stockpile
	{
		get;
		private set;
	}

	/// <summary>
	/// Stockpile DataVersion handled by the last Update scan; equal values mean nothing changed
	/// since then.
	/// </summary>
	private int LastStockpileDataVersionUpdated
	{
		get;
		set;
	}

	public HappinessState Happiness
	{
		get;
		private set;
	}

	public Banner[] Banners
	{
		get;
		private set;
	}

	/// <summary>
	/// A field rather than a property, so SetScience and SetScienceMask mutate the stored struct
	/// instead of a temporary copy.
	/// </summary>
	public ScienceDataStruct ScienceData;

	/// <summary>
	/// Stockpile and Happiness are created here so they are never null; the science collections
	/// stay null until the first science packet.
	/// </summary>
	public Colony(int colonyID)
	{
		ScienceData.DataVersion = -1;
		Stockpile = new Stockpile();
		Happiness = new HappinessState();
		ColonyID = colonyID;
	}

	public void ReceiveAllColonyUpdatePacket(ByteReader packet)
	{
		// Order must match the sender: radius, NPC count, name, banner count, then one Vector3Int
		// per banner. NPCCount is also written by ReceiveUpdatePacket, so whichever packet arrives
		// last wins.
		BannerSafeRadius = packet.ReadVariableInt();
		NPCCount = packet.ReadVariableInt();
		Name = packet.ReadString();
		int bannerCount = packet.ReadVariableInt();
		if (bannerCount == 0)
		{
			Banners = EmptyBannerList;
			return;
		}
		Banners = new Banner[bannerCount];
		for (int i = 0; i < bannerCount; i++)
		{
			Banners[i] = new Banner(packet.ReadVector3Int());
		}
	}

	public void ReceiveUpdatePacket(ByteReader packet)
	{
		BedCount = packet.ReadVariableInt();
		NPCCount = packet.ReadVariableInt();
		UnemployedNPCCount = packet.ReadVariableInt();
		InSiegeMode = packet.ReadBool();
	}

	public void SetScience(ByteReader reader)
	{
		ScienceData.ReceiveColonyUpdate(reader);
	}

	public void SetScienceMask(ByteReader reader)
	{
		ScienceData.ReceiveMaskUpdate(reader);
	}

	public void SetBuilderDiggerLimits(ByteReader reader)
	{
		BuilderVoxelLimit = reader.ReadS32();
		DiggerVoxelLimit = reader.ReadS32();
	}

	public void Update()
	{
		// This early exit limits the per-item scan below to once per stockpile change.
		if (LastStockpileDataVersionUpdated == Stockpile.DataVersion)
		{
			return;
		}
		LastStockpileDataVersionUpdated = Stockpile.DataVersion;
		FirstPersonData.SetFoodCount(Stockpile.TotalFoodValue);
		FirstPersonData.RefreshAmmoCount();
		int carpetTotal = 0;
		int lanternKinds = 0;
		int scienceBagTotal = 0;

		// Zero amounts are ignored. Most listed types set their own stat to the current amount;
		// carpets and science bags are summed into totals instead, and lanterns count how many of
		// the three colours are present, not how many lanterns there are.
		for (int i = 0; i < Stockpile.Spots.Count; i++)
		{
			InventoryItem item = Stockpile.GetAt(i);
			int amount = item.Amount;
			if (amount != 0)
			{
				if (item.Type == BuiltinBlocks.Indices.flax)
				{
					SteamManager.StatsManager.SetStat("StockpileFlax", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.goldcoin)
				{
					SteamManager.StatsManager.SetStat("StockpileCoinsGold", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.snow)
				{
					SteamManager.StatsManager.SetStat("StockpileSnow", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.coatedplanks)
				{
					SteamManager.StatsManager.SetStat("StockpileCoatedPlanks", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.cherrysapling)
				{
					SteamManager.StatsManager.SetStat("StockpileCherrySapling", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.sciencelab)
				{
					SteamManager.StatsManager.SetStat("StockpileScienceLab", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.carpetblue || item.Type == BuiltinBlocks.Indices.carpetred || item.Type == BuiltinBlocks.Indices.carpetyellow || item.Type == BuiltinBlocks.Indices.carpetwhite)
				{
					// Example: 10 blue and 5 red carpets give carpetTotal 15.
					carpetTotal += amount;
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.sciencebagbasic || item.Type == BuiltinBlocks.Indices.sciencebaglife)
				{
					scienceBagTotal += amount;
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.bronzearrow)
				{
					SteamManager.StatsManager.SetStat("StockpileBronzeArrows", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.crossbowbolt)
				{
					SteamManager.StatsManager.SetStat("StockpileCrossbowBolts", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.gunpowderpouch)
				{
					SteamManager.StatsManager.SetStat("StockpileGunpowderPouch", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.lanternred || item.Type == BuiltinBlocks.Indices.lanterngreen || item.Type == BuiltinBlocks.Indices.lanternblue)
				{
					lanternKinds++;
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.olive)
				{
					SteamManager.StatsManager.SetStat("StockpileOlives", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.cookedfish)
				{
					SteamManager.StatsManager.SetStat("StockpileCookedFish", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.luxurymeal)
				{
					SteamManager.StatsManager.SetStat("StockpileLuxuryMeal", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.jewelry)
				{
					SteamManager.StatsManager.SetStat("StockpileJewelry", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.colonykit)
				{
					SteamManager.StatsManager.SetStat("StockpileColonyKit", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.chocolate)
				{
					SteamManager.StatsManager.SetStat("StockpileChocolate", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.silkpillow)
				{
					SteamManager.StatsManager.SetStat("StockpileSilkPillow", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.cottontowel)
				{
					SteamManager.StatsManager.SetStat("StockpileCottonTowel", amount);
					continue;
				}
				if (item.Type == BuiltinBlocks.Indices.coffee)
				{
					SteamManager.StatsManager.SetStat("StockpileCoffee", amount);
					continue;
				}
			}
		}

		// Set only when all three lantern colours were seen, and then always with the value 3.
		if (lanternKinds == 3)
		{
			SteamManager.StatsManager.SetStat("StockpileLanterns", lanternKinds);
		}
		// Both totals are sent on every scan, including when they are zero.
		SteamManager.StatsManager.SetStat("StockpileScienceBagTotal", scienceBagTotal);
		SteamManager.StatsManager.SetStat("StockpileCarpetTotal", carpetTotal);
	}
}
