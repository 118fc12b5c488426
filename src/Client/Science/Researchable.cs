using System.Collections.Generic;
using Shared;
using Welremex;

namespace Client.Science
{
	/// <summary>
	/// One research and the conditions that complete it.
	/// </summary>
	public class Researchable
	{
		public abstract class BaseScienceCondition
		{
		}

		/// <summary>
		/// Scientists work RequiredCycleCount cycles, each using the Requirements once.
		/// </summary>
		public class CyclesCondition : BaseScienceCondition
		{
			public float RequiredCycleCount;
			public List<InventoryItem> Requirements = new List<InventoryItem>();

			/// <summary>
			/// The active colony's progress on the researchable; 0 without a colony or progress.
			/// </summary>
			public float GetDoneCycles(ScienceKey key)
			{
				Welremex.Collections.SortedList<ScienceKey, float> cycles = GameManager.WorldContext.ActiveColony?.ScienceData.Cycles;
				if (cycles != null && cycles.TryGetValue(key, out float done))
				{
					return done;
				}
				return 0f;
			}
		}

		public class ColonistCountCondition : BaseScienceCondition
		{
		}

		public class HappinessCondition : BaseScienceCondition
		{
		}

		public ScienceKey Key;
		public string Name;
		public string TranslationKey;
		public string TranslationDescription;
		public string Icon;
		public List<BaseScienceCondition> Conditions = new List<BaseScienceCondition>();

		/// <summary>
		/// Varuint key, strings name, translation key, translation description and icon, then a
		/// varuint count of conditions: a byte EConditionMessageType, and for ScientistCycles an F32
		/// cycle count and a varuint count of items (InventoryItem).
		/// </summary>
		public Researchable(ByteReader reader)
		{
			Key = new ScienceKey(reader.ReadVariableUInt());
			Name = reader.ReadString();
			TranslationKey = reader.ReadString();
			TranslationDescription = reader.ReadString();
			Icon = reader.ReadString();
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				switch ((EConditionMessageType)reader.ReadU8())
				{
					case EConditionMessageType.ScientistCycles:
						CyclesCondition cycles = new CyclesCondition();
						cycles.RequiredCycleCount = reader.ReadF32();
						for (uint items = reader.ReadVariableUInt(); items > 0; items--)
						{
							cycles.Requirements.Add(new InventoryItem(reader));
						}
						Conditions.Add(cycles);
						break;
					case EConditionMessageType.ColonistThreshold:
						Conditions.Add(new ColonistCountCondition());
						break;
					case EConditionMessageType.HappinessThreshold:
						Conditions.Add(new HappinessCondition());
						break;
				}
			}
		}
	}
}
