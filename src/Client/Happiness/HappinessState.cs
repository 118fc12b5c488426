using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using Welremex;

namespace Client.Happiness
{
	/// <summary>
	/// A colony's happiness as the server last reported it.
	/// </summary>
	public class HappinessState
	{
		/// <summary>
		/// Set on every update; the happiness menu clears it when it redraws.
		/// </summary>
		public bool IsUIDirty { get; set; }

		public float TotalHappiness;
		public float TotalRationsSet;
		public float TotalRationsReached;

		public List<HappinessItem> RationStates = new List<HappinessItem>();
		public List<HappinessItem> LuxuryStates = new List<HappinessItem>();
		public List<MiscHappinessCause> MiscCauses = new List<MiscHappinessCause>();
		public List<string> MiscEffects = new List<string>();

		public bool TryGetItem(ItemTypes.ItemType itemType, out HappinessItem item)
		{
			return TryGetItem(RationStates, itemType, out item) || TryGetItem(LuxuryStates, itemType, out item);
		}

		/// <summary>
		/// A varushort EHappinessMessageType; only ClientUpdate carries data: F32 total happiness,
		/// F32 rations set, F32 rations reached, varuint count of rations and of luxuries (each
		/// varushort type, F32 weight, F32 reached), varuint count of other causes (F32 effect,
		/// string description) and a varuint count of effect strings.
		/// </summary>
		public void OnNetworkUpdate(ByteReader reader)
		{
			if ((EHappinessMessageType)reader.ReadVariableUShort() != EHappinessMessageType.ClientUpdate)
			{
				return;
			}
			TotalHappiness = reader.ReadF32();
			TotalRationsSet = reader.ReadF32();
			TotalRationsReached = reader.ReadF32();
			ReadItems(reader, RationStates);
			ReadItems(reader, LuxuryStates);
			MiscCauses.Clear();
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				MiscCauses.Add(new MiscHappinessCause { Effect = reader.ReadF32(), Description = reader.ReadString() });
			}
			MiscEffects.Clear();
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				MiscEffects.Add(reader.ReadString());
			}
			IsUIDirty = true;
			FirstPersonData.SetHappiness((int)TotalHappiness);
		}

		private static void ReadItems(ByteReader reader, List<HappinessItem> items)
		{
			items.Clear();
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				HappinessItem item = new HappinessItem(reader.ReadVariableUShort());
				item.Weight = reader.ReadF32();
				item.Reached = reader.ReadF32();
				items.Add(item);
			}
		}

		private static bool TryGetItem(List<HappinessItem> items, ItemTypes.ItemType itemType, out HappinessItem item)
		{
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].ItemType == itemType)
				{
					item = items[i];
					return true;
				}
			}
			item = default(HappinessItem);
			return false;
		}
	}
}
