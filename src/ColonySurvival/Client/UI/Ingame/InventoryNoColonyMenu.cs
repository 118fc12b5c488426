/*
 * Each time the view is enabled, requests the layout for the inventory's no-colony view from the
 * server; SetMenu spawns the reply into ContentParent in place of earlier content.
 */
using Welremex;
using Shared.Networking;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InventoryNoColonyMenu : MonoBehaviour
	{
		[SerializeField] private RectTransform ContentParent;

		public static InventoryNoColonyMenu Instance;

		void OnEnable()
		{
			ClearChildren();
			Instance = this;
			using (var builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.RequestGUILayout);
				builder.Write("inventory_manage_colony");
				ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		void OnDisable()
		{
			ClearChildren();
			Instance = null;
		}

		/// <summary>
		/// Destroy is deferred to the end of the frame, so the children are walked downward by
		/// index.
		/// </summary>
		void ClearChildren()
		{
			int i = ContentParent.childCount - 1;
			while (i >= 0)
			{
				GameObject child = ContentParent.GetChild(i--).gameObject;
				Destroy(child);
			}
		}

		public void SetMenu(string identifier, ByteReader reader)
		{
			var menu = NetworkUI.NetworkMenu.Deserialize(identifier, reader);
			ClearChildren();
			menu.Spawn(ContentParent, out var bottom, true);
		}
	}
}
