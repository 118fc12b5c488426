/*
 * On enable, clears the content, sets the static instance and asks the server for the
 * "inventory_manage_colony" network menu. SetMenu deserializes a received menu and spawns it under
 * ContentParent; disabling clears the content and the instance again.
 */
using System;
using NetworkUI;
using Welremex;
using Shared.Networking;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InventoryColonyMenu : MonoBehaviour
	{
		private void OnEnable()
		{
			this.ClearChildren();
			InventoryColonyMenu.Instance = this;
			using (ByteBuilder byteBuilder = ByteBuilder.Get())
			{
				byteBuilder.Write(ServerMessageType.RequestNetworkMenu);
				byteBuilder.Write("inventory_manage_colony");
				ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		private void OnDisable()
		{
			this.ClearChildren();
			InventoryColonyMenu.Instance = null;
		}

		private void ClearChildren()
		{
			// Destroys the children from the last index to the first. Destroy takes effect at the
			// end of the frame, so childCount does not change during the loop.
			int childIndex = this.ContentParent.childCount - 1;
			while (childIndex >= 0)
			{
				UnityEngine.Object.Destroy(this.ContentParent.GetChild(childIndex--).gameObject);
			}
		}

		public void SetMenu(string identifier, ByteReader reader)
		{
			NetworkMenu networkMenu = NetworkMenu.Deserialize(identifier, reader);
			// The menu is deserialized before the old content is cleared, so the reader is used up
			// before anything is destroyed.
			this.ClearChildren();
			float height;
			networkMenu.Spawn(this.ContentParent, out height, true);
		}

		[SerializeField]
		private RectTransform ContentParent;

		public static InventoryColonyMenu Instance;
	}
}
