using System.Collections.Generic;
using Shared.Networking;
using Welremex;
using UnityEngine;

namespace Client.NPCs
{
	/// <summary>
	/// An NPC type index; its settings are the ones the server sent with ReceiveNPCTypes.
	/// </summary>
	public struct NPCType
	{
		static Dictionary<ushort, INPCTypeSettings> Settings = new Dictionary<ushort, INPCTypeSettings>();

		/// <summary>
		/// Set once the types are asked for, so that every message with an unknown type does not
		/// ask again before the answer arrives.
		/// </summary>
		static bool IsRequested;

		public readonly ushort Type;

		public NPCType(ushort type)
		{
			Type = type;
		}

		public bool TryGetRawSettings(out INPCTypeSettings settings)
		{
			return Settings.TryGetValue(Type, out settings);
		}

		public static bool IsReceived(NPCType type)
		{
			return Settings.ContainsKey(type.Type);
		}

		public static void RequestTypes()
		{
			if (IsRequested)
			{
				return;
			}
			IsRequested = true;
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.RequestNPCTypes);
				ClientWrapper.Send(builder, NetworkMessageReliability.Reliable);
			}
		}

		/// <summary>
		/// Reads the textures all normal NPCs share (albedo, normal, special; strings), then records
		/// until the end: ushort type, bool is monster, string name, float movement speed, and
		/// either the albedo, normal and special textures (monster) or the two mask colours as
		/// r, g, b bytes (normal). A type sent again replaces its settings.
		/// </summary>
		public static void ParseSettings(ByteReader data)
		{
			NPCTypeNormalSettings.AlbedoTexture = data.ReadString();
			NPCTypeNormalSettings.NormalTexture = data.ReadString();
			NPCTypeNormalSettings.SpecialTexture1 = data.ReadString();
			while (!data.AtEnd)
			{
				ushort type = data.ReadU16();
				if (data.ReadBool())
				{
					Settings[type] = new NPCTypeMonsterSettings
					{
						LocalizedName = data.ReadString(),
						movementSpeed = data.ReadF32(),
						albedo = data.ReadString(),
						normal = data.ReadString(),
						special = data.ReadString()
					};
				}
				else
				{
					Settings[type] = new NPCTypeNormalSettings
					{
						LocalizedName = data.ReadString(),
						movementSpeed = data.ReadF32(),
						maskColor0 = new Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255),
						maskColor1 = new Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255)
					};
				}
			}
			IsRequested = false;
		}

		public static void Reset()
		{
			Settings.Clear();
			IsRequested = false;
		}
	}
}
