/*
 * Death screen popup that TrySetPopupState can open but not close. The only way out is DoRespawn,
 * which asks the server for a respawn, hides the popup and closes it through ManagementObject.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Shared.Networking;

namespace ColonySurvival.Client.UI.Ingame
{
	public class PopupDeath : Popup
	{
		public override string GetPopupIdentifier()
		{
			return "Death";
		}

		public override bool TrySetPopupState(bool state)
		{
			if (state == gameObject.activeSelf)
			{
				return true;
			}
			if (state)
			{
				gameObject.SetActive(true);
				return true;
			}
			// A close request while the popup is shown is refused by returning false.
			return false;
		}

		public void DoRespawn()
		{
			using (ByteBuilder buffer = ByteBuilder.Get())
			{
				buffer.Write(ServerMessageType.RequestRespawn);
				ClientWrapper.Send (buffer, NetworkMessageReliability.ReliableWithBuffering);
			}
			this.gameObject.SetActive(false);
            ManagementObject.ClosePopup(true);
		}
	}
}
