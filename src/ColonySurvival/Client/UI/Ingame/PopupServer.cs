using NetworkUI;
using Welremex;
using Shared.Networking;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Shows the network menu a server sends as "server_popup". Changes to its stored values are
	/// sent back as they happen.
	/// </summary>
	public class PopupServer : Popup
	{
		[SerializeField]
		private RectTransform contentParent;

		public override string GetPopupIdentifier()
		{
			return "Server";
		}

		/// <summary>
		/// A menu that does not force popups closed is dropped while the player has another popup
		/// open. Width and Height of 0 or less keep the popup's own size.
		/// </summary>
		public static void SetNetworkMenu(string identifier, ByteReader reader)
		{
			NetworkMenu menu = NetworkMenu.Deserialize(identifier, reader);
			InGameMenu gameMenu = InGameMenu.Instance;
			if (!gameMenu.IsActivePopup("Server"))
			{
				if (gameMenu.IsPopup && !menu.ForceClosePopups)
				{
					return;
				}
				gameMenu.ActivatePopup("Server");
			}
			PopupServer popup = gameMenu.GetPopup<PopupServer>();
			RectTransform rect = (RectTransform)popup.transform;
			if (menu.Width > 0)
			{
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, menu.Width);
			}
			for (int i = popup.contentParent.childCount - 1; i >= 0; i--)
			{
				Destroy(popup.contentParent.GetChild(i).gameObject);
			}
			menu.OnLocalStorageChanged.AddListener(delegate
			{
				using (ByteBuilder builder = ByteBuilder.Get())
				{
					menu.SerializeStorage(builder);
					ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
				}
			});
			menu.Spawn(popup.contentParent, out float height, true);
			rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, menu.Height > 0 ? menu.Height : height);
		}

		public static void CloseNetworkMenu()
		{
			InGameMenu gameMenu = InGameMenu.Instance;
			if (gameMenu.IsActivePopup("Server"))
			{
				gameMenu.TryClosePopups(true);
			}
		}
	}
}
