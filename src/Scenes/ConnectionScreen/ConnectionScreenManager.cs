/*
 * Runs the connecting screen as a per-frame state machine in Update. Early stages are handed to
 * one of four per-connection-type helpers; after the server accepts, it requests loading data,
 * works through file-table jobs in 20 ms slices, and then loads the first-person scene. Connection
 * state, type, the timeout stopwatch and the packet counters are static, so network handlers can
 * drive progress through the static entry points while the live instance set in Awake shows text
 * and owns the job queues. Start reads connectionType, so SetConnection has to run before the
 * scene starts, and CheckTimeout reads TimeoutStart, so RestartTimeout must have created it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using static ModLoader;
using Newtonsoft.Json;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using Welremex.Threading;
using Welremex.Tools;
using Welremex.UI.Localization;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Scenes.ConnectionScreen
{
	public class ConnectionScreenManager : MonoBehaviour
	{
		private void Awake() {
			 Instance = this;
			// Starts fully transparent so the background can fade in once Start has loaded the
			// texture.
			backgroundImage.GetComponent<CanvasRenderer>().SetAlpha(0f);
		}

		private void OnDestroy() {
			// The texture comes from the DownloadHandlerTexture in Start and is destroyed here
			// along with the screen.
			Destroy(backgroundImage.texture);

			// Clears the queued launch options on GameManager so a later connection attempt cannot
			// pick up stale values.
			GameManager.QueuedHostOptions   = null;
			GameManager.QueuedPassword      = null;
			GameManager.QueuedServerID      = 0uL;
			GameManager.QueuedServerIP      = null;
			GameManager.QueuedNewOptions    = null;
			GameManager.QueuedWorkshopOptions = null;
			GameManager.QueuedLoadOptions   = null;
		}

		private IEnumerator Start() {
			// PrefixStages counts the type-specific steps shown before the shared ones, and
			// TotalStages adds the four shared steps to it. For example, Singleplayer gives 3 + 4
			// = 7, and the accept step is shown as 3 + 2 = 5 of 7.
			switch (connectionType)
			{
				case EConnectionType.LocalHost:
					PrefixStages = 2;
					break;
				case EConnectionType.Singleplayer:
					PrefixStages = 3;
					break;
				case EConnectionType.Steam:
					PrefixStages = 3;
					break;
				case EConnectionType.SteamListen:
					PrefixStages = 3;
					break;
			}
			// Picks a hint by random index from the locale's hint list.
			Welremex.Collections.SortedList<string, JSONNode> sortedList = Locale.Hints.BareObject as Welremex.Collections.SortedList<string, JSONNode>;
			hintText.text = sortedList.GetValueAtIndex(Welremex.Random.Next(0, sortedList.Count)).GetAs<string>();
			// The extension check ignores case, so ".PNG" and ".Jpeg" also qualify as backgrounds.
			IEnumerable<string> enumerable = Directory.GetFiles("gamedata/textures/backgrounds", "*.*").Where((string str) => str.EndsWith(".jpg", StringComparison.InvariantCultureIgnoreCase) || str.EndsWith(".jpeg", StringComparison.InvariantCultureIgnoreCase) || str.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase));
			string text = enumerable.ElementAt(Welremex.Random.Next(0, enumerable.Count()));
			// Builds an absolute file URI so UnityWebRequest can read the image from local disk.
			Uri url = new Uri(Path.Combine(Environment.CurrentDirectory, text));
			using (DownloadHandlerTexture textureHandler = new DownloadHandlerTexture(false))
			{
				using (UnityWebRequest webRequest = new UnityWebRequest(url, "GET", textureHandler, null))
				{
					UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
					// The coroutine suspends here until the file has loaded.
					yield return operation;
					Texture2D tex = textureHandler.texture;
					tex.wrapMode = TextureWrapMode.Clamp;
					backgroundImage.texture = tex;
					// The float cast avoids integer division: 1920 / 1080 gives about 1.78 here
					// rather than 1.
					backgroundRatioFitter.aspectRatio = (float)tex.width / tex.height;
				}
			}
			// Fades the background in over one second, unaffected by time scale.
			backgroundImage.CrossFadeAlpha(1f, 1f, ignoreTimeScale: true);
		}

		private void Update() {
			// Logs only when the state actually changes, not on every frame.
			if (LastState != connectionState)
			{
				Log.Write("Active connection state changed to {0}", connectionState);
				LastState = connectionState;
			}
			// Turns the spinner 40 degrees per second, independent of frame rate.
			RotatingUI.Rotate(new Vector3(0f, 0f, UnityEngine.Time.deltaTime * -40f));
			// Escape cancels at any point except once a reload is already scheduled or the
			// connection has finished.
			if (Input.GetKeyDown(KeyCode.Escape) && connectionState != EConnectionState.WaitingOnReloadToMenu && connectionState != EConnectionState.Done)
			{
				Log.Write("Triggering reload due to player cancel");
				connectionState = EConnectionState.TriggerReload;
			}
			switch (connectionState)
			{
				// Covers None and every state not listed below, that is, the type-specific steps
				// before the server accepts, which each helper advances on its own.
				default:
				{
					switch (connectionType)
					{
						case EConnectionType.LocalHost:
							connectionLocal.DoUpdate();
							break;
						case EConnectionType.Singleplayer:
							connectionSingle.DoUpdate();
							break;
						case EConnectionType.Steam:
							if (SteamManager.IsSteam)
							{
								connectionSteam.DoUpdate();
							}
							else
							{
								// A Steam connection cannot continue without Steam, so the screen
								// returns to the menu after five seconds.
								ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
								passwordField.SetActive(false);
								connectionState = EConnectionState.WaitingOnReloadToMenu;
							}
							break;
						case EConnectionType.SteamListen:
							if (SteamManager.IsSteam)
							{
								connectionSteamListen.DoUpdate();
							}
							else
							{
								ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
								passwordField.SetActive(false);
								connectionState = EConnectionState.WaitingOnReloadToMenu;
							}
							break;
					}
					CheckTimeout();
					break;
				}
				case EConnectionState.TriggerReload:
					Log.Write("Reloading to main menu because connection screen state was set to TriggerReload");
					ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.1);
					passwordField.SetActive(false);
					connectionState = EConnectionState.WaitingOnReloadToMenu;
					break;
				// The failure text is formatted with Timeout, the number of seconds that were
				// allowed.
				case EConnectionState.TriggerTimeOut:
					Log.Write("Reloading to main menu because connection screen state was set to TriggerTimeOut");
					ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
					SetText(string.Format(Locale.GetTranslation("connectingscreen.general_fail"), Timeout));
					passwordField.SetActive(false);
					connectionState = EConnectionState.WaitingOnReloadToMenu;
					break;
				case EConnectionState.SentPassword:
					CheckTimeout();
					break;
				case EConnectionState.ConnectionAccepted:
					// The state moves on before the request is sent, so this branch runs, and the
					// message goes out, on only one frame.
					connectionState = EConnectionState.RequestedLoadingData;
					ToolJobs.Reset();
					using (ByteBuilder builder = ByteBuilder.Get())
					{
						builder.Write(ServerMessageType.RequestLoadingData);
						ClientWrapper.Send(builder, NetworkMessageReliability.Reliable);
					}
					SetText(string.Format(Locale.GetTranslation("connectingscreen.general_2"), PrefixStages + 2, TotalStages));
					CheckTimeout();
					break;
				case EConnectionState.RequestedLoadingData:
					CheckTimeout();
					break;
				case EConnectionState.FillingFileTable:
				{
					Stopwatch stopwatch = Stopwatch.StartNew();
					// Runs queued file-table actions for up to 20 ms per frame so the screen keeps
					// animating and responding while the work is spread over many frames.
					while (stopwatch.Elapsed.TotalMilliseconds < 20.0 && FileTableActions.TryDequeue(out var result))
					{
						result();
					}
					// Post actions wait until the counted jobs are all done, and they share the
					// same 20 ms budget.
					if (fileTableJobsDone >= fileTableJobsTotal)
					{
						while (stopwatch.Elapsed.TotalMilliseconds < 20.0 && PostFileTableActions.Count > 0)
						{
							PostFileTableActions.Dequeue()();
						}
					}
					// For example, with 10 jobs total, 7 done and 2 post actions queued, workLeft
					// is 10 - 7 + 2 = 5.
					int workLeft = fileTableJobsTotal - fileTableJobsDone + PostFileTableActions.Count;
					if (workLeft <= 0)
					{
						SetText(string.Format(Locale.GetTranslation("connectingscreen.general_4"), PrefixStages + 4, TotalStages));
						OnConnectionComplete();
					}
					else
					{
						// Clears and reuses one StringBuilder rather than allocating a new one
						// each frame.
						stringBuilder.Length = 0;
						stringBuilder.AppendFormat(Locale.GetTranslation("connectingscreen.general_3"), PrefixStages + 3, TotalStages, workLeft);
						if (TotalPackets > 0)
						{
							// Adds the number of packets still to arrive, shown only once a total
							// is known.
							stringBuilder.AppendFormat(Locale.GetTranslation("connectingscreen.general_3_downloading"), TotalPackets - ReceivedPackets);
						}
						SetText(stringBuilder.ToString());
						CheckTimeout();
					}
					break;
				}
				case EConnectionState.WaitingForPasswordInput:
				case EConnectionState.Done:
				case EConnectionState.WaitingOnReloadToMenu:
					break;
				// OnConnectionComplete sets FinalFrame; the callback fires once, and then the
				// state settles on Done.
				case EConnectionState.FinalFrame:
					connectionState = EConnectionState.Done;
					Callbacks.OnConnectionScreenDone.Invoke();
					break;
			}
		}

		public void SetText(string text) {
			loadingDescription.text = text;
		}

		/// <summary>
		/// An empty password is ignored and the field stays open for another try.
		/// </summary>
		public void SetPassword(string text) {
			if (!string.IsNullOrEmpty(text))
			{
				using (ByteBuilder builder = ByteBuilder.Get())
				{
					builder.Write(ServerMessageType.Password);
					builder.Write(text);
					ClientWrapper.Send(builder, NetworkMessageReliability.Reliable);
				}

				connectionState = EConnectionState.SentPassword;
				// Restarts the timeout, because the time spent waiting for the player to type is
				// not checked against it.
				RestartTimeout();
				passwordField.SetActive(false);
			}
		}

		/// <summary>
		/// Returns false when no screen exists, so the caller knows the action was not queued.
		/// </summary>
		public static bool AddFileTableAction(Action action) {
			ConnectionScreenManager instance = Instance;
			if (instance != null)
			{
				instance.FileTableActions.Enqueue(action);
				return true;
			}
			return false;
		}

		public static void AddPostFileTableAction(Action action) {
			ConnectionScreenManager instance = Instance;
			if (instance != null)
			{
				instance.PostFileTableActions.Enqueue(action);
			}
		}

		/// <summary>
		/// These counters decide when FillingFileTable may move on to post actions and completion;
		/// they are ignored when no screen exists.
		/// </summary>
		public static void AddJobsToDo(int count) {
			ConnectionScreenManager instance = Instance;
			if (instance != null)
			{
				instance.fileTableJobsTotal += count;
			}
		}

		public static void AddJobsCompleted(int count) {
			ConnectionScreenManager instance = Instance;
			if (instance != null)
			{
				instance.fileTableJobsDone += count;
			}
		}

		public static void ReceiveFileTable(ByteReader reader) {
			RestartTimeout();
			// Switching the state makes Update start working through file-table actions on the
			// next frame.
			connectionState = EConnectionState.FillingFileTable;
			GameManager.WorldContext.Files.Initialize(reader);
		}
		
		/// <summary>
		/// Also resets state and the packet counters, so progress from an earlier attempt does not
		/// carry over.
		/// </summary>
		public static void SetConnection(EConnectionType type) {
			connectionType = type;
			connectionState = EConnectionState.None;
			ReceivedPackets = 0;
			TotalPackets = 0;
		}

		public static void RestartTimeout() {
			ConnectionScreenManager.TimeoutStart = Stopwatch.StartNew();
		}

		public static void OnConnectionAccepted() {
			connectionState = EConnectionState.ConnectionAccepted;
			RestartTimeout();
		}

		/// <summary>
		/// Needs a live Instance. It shows step PrefixStages + 1 and focuses the input so the
		/// player can type straight away.
		/// </summary>
		public static void RequestPassword() {
			connectionState = EConnectionState.WaitingForPasswordInput;
			Instance.SetText(string.Format(Locale.GetTranslation("connectingscreen.general_1"), Instance.PrefixStages + 1, Instance.TotalStages));
			Instance.passwordField.SetActive(true);
			UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Instance.passwordField.GetComponentInChildren<InputField>().gameObject);
		}

		/// <summary>
		/// Stores a delegate that later sends the locale, the draw distance and, under Steam, the
		/// player name. It then marks FinalFrame and loads the first-person scene, unloading this
		/// scene once that load completes.
		/// </summary>
		public static void OnConnectionComplete() {
			ManagementObject.OnLoad = delegate
			{
				using (ByteBuilder builder3 = ByteBuilder.Get())
				{
					builder3.Write(ServerMessageType.SetLocale);
					builder3.Write(Locale.UsedLocale);
					ClientWrapper.Send(builder3, NetworkMessageReliability.ReliableWithBuffering);
				}
				using (ByteBuilder builder2 = ByteBuilder.Get())
				{
					builder2.Write(ServerMessageType.SetDrawDistance);
					builder2.Write(SavedVariables.Get.DrawDistance);
					ClientWrapper.Send(builder2, NetworkMessageReliability.ReliableWithBuffering);
				}
				if (SteamManager.IsSteam)
				{
					SteamManager.SendName();
				}
			};
			connectionState = EConnectionState.FinalFrame;
			GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.FirstPerson, delegate(AsyncOperation op)
			{
				GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.ConnectingScreen, null, true);
			}, true);
		}

		/// <summary>
		/// The refusal reason arrives as an unsigned 16-bit value.
		/// </summary>
		public static void OnRefused(ByteReader r) {
			OnRefused((ConnectionRefusalReason)r.ReadU16());
		}

		public static void OnRefused(ConnectionRefusalReason reason) {
			// Ignores refusals when there is no screen or a reload is already scheduled, so the
			// message and delay are not repeated.
			if (Instance != null && connectionState != EConnectionState.WaitingOnReloadToMenu)
			{
				string text;
				switch (reason)
				{
				case ConnectionRefusalReason.MaxPlayerCount:
					text = "maxplayer";
					break;
				case ConnectionRefusalReason.BlackListed:
					text = "blacklisted";
					break;
				case ConnectionRefusalReason.NotOnWhiteList:
					text = "notonwhitelist";
					break;
				case ConnectionRefusalReason.VersionMismatchFromClient:
					text = "versionwrongclient";
					break;
				case ConnectionRefusalReason.Incompatible:
					text = "incompatible";
					break;
				case ConnectionRefusalReason.VersionMismatchFromServer:
					text = "versionwrongserver";
					break;
				case ConnectionRefusalReason.InvalidTicket:
					text = "invalidticket";
					break;
				case ConnectionRefusalReason.InvalidPassword:
					text = "invalidpassword";
					break;
				default:
					text = "misc";
					break;
				}
				Log.Write($"Reloading to main menu due to server refusal ({reason})");
				// The reason becomes part of the key, for example
				// "connectingscreen.refused.invalidpassword", and unknown reasons use "misc".
				Instance.SetText(string.Format(Locale.GetTranslation("connectingscreen.refused_main"), Locale.GetTranslation("connectingscreen.refused." + text)));
				ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5.0);
				connectionState = EConnectionState.WaitingOnReloadToMenu;
			}
		}

		private static void CheckTimeout() {
			// The second condition keeps the timeout from being logged again while its state is
			// still pending.
			if (TimeoutStart.Elapsed.TotalSeconds > Timeout && connectionState != EConnectionState.TriggerTimeOut)
			{
				connectionState = EConnectionState.TriggerTimeOut;
				Log.Write($"Timeout triggered ({TimeoutStart.Elapsed.TotalSeconds} since last reset)");
			}
		}

		[SerializeField]
		private RawImage backgroundImage;

		[SerializeField]
		private AspectRatioFitter backgroundRatioFitter;

		[SerializeField]
		private ConnectionScreenLocalHost connectionLocal;

		[SerializeField]
		private ConnectionScreenSingleplayer connectionSingle;

		[SerializeField]
		private ConnectionScreenSteam connectionSteam;

		[SerializeField]
		private ConnectionScreenSteamListen connectionSteamListen;

		[SerializeField]
		private GameObject passwordField;

		[SerializeField]
		private Text loadingDescription;

		[SerializeField]
		private Text hintText;

		[SerializeField]
		private RectTransform RotatingUI;

		private static int fileTableVersion;

		private static ConnectionScreenManager Instance;

		private int PrefixStages;

		private int fileTableJobsTotal;

		private int fileTableJobsDone;

		/// <summary>
		/// Filled through AddFileTableAction and emptied in time slices by Update during
		/// FillingFileTable.
		/// </summary>
		private ThreadedQueue<Action> FileTableActions = new ThreadedQueue<Action>(4);

		/// <summary>
		/// Holds actions that run only after fileTableJobsDone reaches fileTableJobsTotal.
		/// </summary>
		private Queue<Action> PostFileTableActions = new Queue<Action>();

		private StringBuilder stringBuilder = new StringBuilder();

		private EConnectionState LastState;

		private int PostfixStages = 4;

		public static EConnectionState connectionState = EConnectionState.None;

		public static EConnectionType connectionType = EConnectionType.Invalid;

		/// <summary>
		/// Timeout length in seconds, measured from the last RestartTimeout.
		/// </summary>
		public static double Timeout = 300.0;

		public int TotalStages => PostfixStages + PrefixStages;

		public static Stopwatch TimeoutStart;

		/// <summary>
		/// TotalPackets at zero means no download count is shown. The remaining count is
		/// TotalPackets - ReceivedPackets.
		/// </summary>
		public static int TotalPackets;

		public static int ReceivedPackets;
	}
}
