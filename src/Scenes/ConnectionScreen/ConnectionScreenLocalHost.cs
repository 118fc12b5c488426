using Welremex;
using Welremex.UI.Localization;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Connects to a server on this machine, one step per frame so each message is drawn before the
	/// blocking connect runs. A local connection needs no authorization, so it counts as accepted
	/// as soon as it is made.
	/// </summary>
	public class ConnectionScreenLocalHost : MonoBehaviour
	{
		public void DoUpdate() {
			if (!showedConnecting)
			{
				manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.local_1"), manager.TotalStages));
				showedConnecting = true;
			}
			else if (!didConnect)
			{
				didConnect = true;
				if (ClientWrapper.InitializeAsLocal())
				{
					manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.local_2"), manager.TotalStages));
					ConnectionScreenManager.OnConnectionAccepted();
				}
				else
				{
					Log.Write("Couldn't connect to the local server");
					manager.SetText(Locale.GetTranslation("connectingscreen.localfail"));
					ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
					ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
				}
			}
		}

		[SerializeField]
		private ConnectionScreenManager manager;

		private bool showedConnecting;

		private bool didConnect;
	}
}
