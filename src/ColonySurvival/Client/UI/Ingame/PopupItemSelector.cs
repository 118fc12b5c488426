using System.Collections.Generic;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using NetworkUI;
using Shared.Networking;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Lets the player pick one of the item types a server offers. The pick goes back as a button
	/// callback under the server's identifier, with the type's name stored under "type".
	/// </summary>
	public class PopupItemSelector : Popup
	{
		[SerializeField]
		private GameObject prototype;

		[SerializeField]
		private RectTransform contentParent;

		private readonly List<GameObject> tiles = new List<GameObject>();

		public override string GetPopupIdentifier()
		{
			return "ItemSelector";
		}

		/// <summary>
		/// A string identifier, then a varuint count of varushort item types.
		/// </summary>
		public static void ShowFromServer(ByteReader reader)
		{
			string identifier = reader.ReadString();
			PopupItemSelector popup = InGameMenu.Instance.GetPopup<PopupItemSelector>();
			for (int i = 0; i < popup.tiles.Count; i++)
			{
				Destroy(popup.tiles[i]);
			}
			popup.tiles.Clear();
			popup.prototype.SetActive(true);
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				ushort type = reader.ReadVariableUShort();
				GameObject tile = Instantiate(popup.prototype, popup.contentParent);
				tile.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, type);
				tile.GetComponent<Button>().onClick.AddListener(() => Select(identifier, type));
				popup.tiles.Add(tile);
			}
			popup.prototype.SetActive(false);
			ManagementObject.ActivatePopup("ItemSelector");
		}

		private static void Select(string identifier, ushort type)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.NetworkUI_Callback);
				builder.Write((byte)ENetworkUIActionType.ButtonCallback);
				builder.Write(identifier);
				builder.Write(new JSONNode(NodeType.Object).SetAs("type", ItemTypes.IndexLookup.GetName(type)));
				builder.Write(false);
				ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
			}
			ManagementObject.ClosePopup(true);
		}
	}
}
