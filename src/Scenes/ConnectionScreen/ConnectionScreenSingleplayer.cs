/*
 * Advances the singleplayer connection one step per DoUpdate call: it shows the first message,
 * then starts the client in single-player mode with OnConnectionAccepted as its callback, then
 * starts the local server. The flags persist, so each step runs once. If the server fails to
 * start, a delayed reset allows a retry, and the wait grows by three seconds after every failure.
 */
using Welremex;
using Welremex.Threading;
using Welremex.UI.Localization;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
	public class ConnectionScreenSingleplayer : MonoBehaviour
	{
		public void DoUpdate() {
			// On the first call this only sets the text, so it is shown a frame before the client
			// starts.
			if (!showedStartingListening)
			{
				manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.sp_1"), manager.TotalStages));
				showedStartingListening = true;
			}
			else if (!didStartingListening)
			{
				ClientWrapper.InitializeAsSinglePlayer(ConnectionScreenManager.OnConnectionAccepted);
				didStartingListening = true;
				manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.sp_2"), manager.TotalStages));
			}
			else if (!didStartingServer)
			{
				Log.Write("Starting server...");
				if (GameManager.StartServer(EConnectionType.Singleplayer, GameManager.QueuedNewOptions, GameManager.QueuedLoadOptions, GameManager.QueuedWorkshopOptions, GameManager.QueuedHostOptions))
				{
					Log.Write("Success starting server...");
					manager.SetText(string.Format(Locale.GetTranslation("connectingscreen.sp_3"), manager.TotalStages));
				}
				else
				{
					Log.Write("Failure Starting server...");
					manager.SetText(Locale.GetTranslationFormat("connectingscreen.sp_alreadyrunning1_1", startingErrorDelay));
					// Clears the flag after the current delay so the next DoUpdate tries again.
					// For example, the first failure waits 3 s, the second 6 s, the third 9 s.
					ThreadManager.InvokeOnMainThread(delegate
					{
						didStartingServer = false;
					}, startingErrorDelay);
					startingErrorDelay += 3;
				}
				// Set even on failure, so the start is not retried every frame while the delayed
				// reset is pending.
				didStartingServer = true;
			}
		}

		[SerializeField]
		private ConnectionScreenManager manager;

		private bool didStartingServer;

		private bool showedStartingListening;

		private bool didStartingListening;

		public const int MAX_STAGES = 3;

		private int startingErrorDelay = 3;
	}
}
