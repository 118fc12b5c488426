/*
 * Holds one menu defined by the server: its list of items, a JSON LocalStorage that widgets read
 * and write, and display settings. Serialize writes a header, a tagged storage block, each item's
 * block and an End marker. Deserialize reads the header after the caller has read the identifier,
 * then dispatches blocks by their type byte until End. Spawn builds the widgets, and
 * SetLocalStorageDirty reports widget edits through OnLocalStorageChanged.
 */
using static ModLoader;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.JSON;
using Shared.Networking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace NetworkUI {
	public class NetworkMenu {

		public JSONNode LocalStorage { get; private set; }
		public bool IsInteractive { get; set; }
		/// <summary>
		/// Invoked by SetLocalStorageDirty whenever a widget writes a new value into LocalStorage.
		/// </summary>
		public UnityEvent OnLocalStorageChanged { get; } = new UnityEvent();
		public List<IItem> Items { get; } = new List<IItem>();

		[ModDocumentation("Used by the client to know which tooltip request was responded to")]
		public int Version { get; set; }

		public string Identifier { get; set; }

		[ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
		public int Height { get; set; } = -1;
		[ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
		public int Width { get; set; } = -1;

		public Color TextColor { get; set; }
		public RectTransform UIParent { get; set; }
		public bool ForceClosePopups { get; set; }

		public NetworkMenu() {
			IsInteractive = true;
			TextColor = Color.white;
			LocalStorage = new JSONNode(NodeType.Object);
		}

		/// <summary>
		/// Uses the given node directly as storage instead of creating a new empty object.
		/// </summary>
		public NetworkMenu(JSONNode startStorage) {
			  IsInteractive = true;
			  TextColor = Color.white;
			  LocalStorage = startStorage;
		}

		public void SetLocalStorageDirty() {
			OnLocalStorageChanged.Invoke();
		}

		/// <summary>
		/// UIParent is set before the items spawn because the helpers stop growing ancestor heights
		/// at it. The returned height sums the parent's direct children, skipping any whose
		/// LayoutElement ignores layout.
		/// </summary>
		public void Spawn(RectTransform parent, out float height, bool interactive = true) {
			UIParent = parent;
			foreach(IItem current in Items)  {
				current.Spawn(this, parent);
			}
			height = 0f;
			for(int i = 0; i < parent.childCount; i++)  {
				var child = parent.GetChild(i).GetComponent<RectTransform>();
				var layoutElement = child.GetComponent<UnityEngine.UI.LayoutElement>();
				if(layoutElement == null || !layoutElement.ignoreLayout) {
					height += child.rect.height;
				}
			}
		}

		/// <summary>
		/// Identifier is written first but is not read by Deserialize, which takes it as an
		/// argument, so the reader must consume it beforehand.
		/// </summary>
		public void Serialize(ByteBuilder c) {
			c.Write(Identifier);
			c.WriteVariable(Height);
			c.WriteVariable(Width);
			c.WriteVariable(Version);
			c.Write(TextColor.r);
			c.Write(TextColor.g);
			c.Write(TextColor.b);
			c.Write(TextColor.a);
			c.Write(ForceClosePopups);

			c.Write((byte)ENetworkBlockType.LocalStorage);
			c.Write(LocalStorage);

			for(int i = 0; i < Items.Count; i++) {
				Items[i].Serialize(c);
			}
			c.Write((byte)ENetworkBlockType.End);
		}

		/// <summary>
		/// Builds a storage update message: the message type, the menu identifier, then the full
		/// storage.
		/// </summary>
		public void SerializeStorage(ByteBuilder b) {
			b.Write(ServerMessageType.NetworkUI_StorageUpdate);
			b.Write(Identifier);
			b.Write(LocalStorage);
		}
		public static JSONNode DeserializeStorage(ByteReader reader) {
			return reader.ReadJSON();
		}

		public static NetworkMenu Deserialize(string identifier, ByteReader reader) {
			var root = new NetworkMenu();
			root.Identifier = identifier;
			root.Height = reader.ReadVariableInt();
			root.Width = reader.ReadVariableInt();
			root.Version = reader.ReadVariableInt();
			root.TextColor = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
			root.ForceClosePopups =  reader.ReadBool();

			// Each block is a type byte followed by its data. An exception in one block is logged,
			// and reading continues with the next byte.
			while(!reader.AtEnd) {
				ENetworkBlockType blockType = (ENetworkBlockType)reader.ReadU8();

				try {
					if (blockType == ENetworkBlockType.End) {
						return root;
					} else if (blockType == ENetworkBlockType.LocalStorage) {
						root.LocalStorage = reader.ReadJSON();
					} else {
						IItem item = DeserializeItem(blockType, reader);
						if (item != null) {
							root.Items.Add(item);
						}
					}
				} catch(Exception e) {
					Log.WriteException("Exception deserializing networkmenu item type {0}", e, blockType);
				}
			}

			// Reached only when the data runs out without an End marker.
			return root;
		}

		public static IItem DeserializeItem(ENetworkBlockType blockType, ByteReader reader) {
			switch(blockType) {
				case ENetworkBlockType.DropdownNoLabel: return new DropDownNoLabel().Deserialize(reader);
				case ENetworkBlockType.Dropdown: return new NetworkUI.Items.DropDown().Deserialize(reader);
				case ENetworkBlockType.Label: return new NetworkUI.Items.Label().Deserialize(reader);
				case ENetworkBlockType.Toggle: return new NetworkUI.Items.Toggle().Deserialize(reader);
				case ENetworkBlockType.ToggleNoLabel: return new ToggleNoLabel().Deserialize(reader);
				case ENetworkBlockType.EmptySpace: return new EmptySpace().Deserialize(reader);
				case ENetworkBlockType.Line: return new Line().Deserialize(reader);
				case ENetworkBlockType.ItemIcon: return new ItemIcon().Deserialize(reader);
				case ENetworkBlockType.HorizontalRow: return new HorizontalRow().Deserialize(reader);
				case ENetworkBlockType.ButtonCallback: return new ButtonCallback().Deserialize(reader);
				case ENetworkBlockType.InputField: return new InputField().Deserialize(reader);
				case ENetworkBlockType.HorizontalSplit: return new HorizontalSplit().Deserialize(reader);
				default: {
					// Unknown types return null, and the top-level loop skips null items.
					Log.WriteWarning($"Unexpected {nameof(ENetworkBlockType)}: {blockType}");
					return null;
				}
			}
		}
	}
}
