using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Scenes.ConnectionScreen;
using Shared.Options;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex;
using Welremex.UI.Localization;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace Client.Tests
{
	/// <summary>
	/// The connection jobs against the server stand-in (stubs/colonyserver), in a temporary install
	/// folder that holds the run data and the server's build. The scenes' objects are made as the
	/// scenes hold them; each frame runs GameManager's Update as the player does (its Start, which
	/// makes the executable's folder the install root, is not run).
	/// </summary>
	public class ConnectionTests : TempDirectoryTest
	{
		const string ServerPassword = "secret";
		readonly GameManager manager;
		readonly MethodInfo update = typeof(GameManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);
		Process server;
		ConnectionScreenManager screen;
		bool inGame;
		readonly System.Collections.Generic.List<string> errors;

		public ConnectionTests()
		{
			string build = AppContext.BaseDirectory;
			foreach (string file in Directory.GetFiles(Path.Combine(build, "gamedata"), "*", SearchOption.AllDirectories))
			{
				string target = Path.GetRelativePath(build, file);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			File.CreateSymbolicLink("colonyserver.x86_64", Path.Combine(build, "colonyserver.x86_64"));

			errors = LoggedErrors();
			GameObject root = new GameObject("GameManager");
			manager = GameManager.Instance = root.AddComponent<GameManager>();
			manager.enabled = false;
			manager.ClientSettings = JSONHelper.Deserialize<GameManager.ClientSettingsData>("gamedata/settings/client.json");
			manager.Console = root.AddComponent<DevConsole>();
			manager.Console.enabled = false;
			root.AddComponent<Locale>();
			ModLoader.Callbacks.Create();
			ModLoader.Initialize();
			ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
			StartChunkManager();
			SavedVariables.Get.DrawDistance = 32;
			// The in-game scene's management object and player.
			SceneManager.sceneLoaded += OnSceneLoaded;
		}

		public override void Dispose()
		{
			SceneManager.sceneLoaded -= OnSceneLoaded;
			// Tells the server the client leaves; a server the client started stops on it. The scene
			// changes this started complete.
			try
			{
				ClientWrapper.Release();
				Engine.Step();
				Engine.Step();
			}
			finally
			{
				StopServer();
				base.Dispose();
			}
		}

		void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
		{
			if (!GameSceneManager.IsFirstPersonSceneLoaded || inGame)
				return;
			inGame = true;
			new GameObject("ManagementObject").AddComponent<ManagementObject>();
			MakePlayer();
		}

		/// <summary>
		/// The behaviour as its scene holds it: each field the scene sets gets an object of its own
		/// (a behaviour of the program built the same way, with its back reference), and each object
		/// field an object with an input field under it (the password field).
		/// </summary>
		static Component Scene(Type type, GameObject parent, Component owner = null)
		{
			GameObject go = Child(parent, type.Name);
			Component behaviour = go.GetComponent(type) ?? go.AddComponent(type);
			if (type.Assembly != typeof(GameManager).Assembly)
				return behaviour;
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(SerializeField))))
			{
				if (owner != null && field.FieldType.IsInstanceOfType(owner))
					field.SetValue(behaviour, owner);
				else if (field.FieldType == typeof(GameObject))
				{
					GameObject holder = Child(go, field.Name);
					Scene(typeof(InputField), holder);
					field.SetValue(behaviour, holder);
				}
				else if (field.FieldType.Assembly == type.Assembly)
					field.SetValue(behaviour, Scene(field.FieldType, go, behaviour));
				else
					field.SetValue(behaviour, Scene(field.FieldType, go));
			}
			return behaviour;
		}

		/// <summary>
		/// GameManager.StartNetworking, with the connecting screen's objects.
		/// </summary>
		void StartNetworking(EConnectionType type)
		{
			GameManager.StartNetworking(type);
			GameObject scene = new GameObject("ConnectingScreen");
			scene.SetActive(false);
			screen = (ConnectionScreenManager)Scene(typeof(ConnectionScreenManager), scene);
			scene.SetActive(true);
		}

		string ScreenText => ((Text)typeof(ConnectionScreenManager).GetField("loadingDescription", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen)).text;

		void Frame()
		{
			Engine.Step();
			update.Invoke(manager, null);
			Thread.Sleep(2);
		}

		void RunUntil(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.Elapsed.TotalSeconds < 30, "Timed out at: " + (screen == null ? "" : ScreenText));
				Frame();
			}
		}

		/// <summary>
		/// Through the connecting screen into the world, until the chunks with the spawn column have
		/// arrived from the server's world.
		/// </summary>
		void EnterWorld()
		{
			RunUntil(() => ConnectionScreenManager.connectionState == EConnectionState.Done);
			Assert.True(GameSceneManager.IsFirstPersonSceneLoaded);
			ushort grass = ItemTypes.IndexLookup.GetIndex("grass");
			Assert.Equal("grass", ItemTypes.GetType(grass).Name);
			Assert.NotEqual(0, BlockTypes.BuiltinBlocks.Indices.torch);
			RunUntil(() => GameManager.WorldContext.World != null
				&& Enumerable.Range(0, 64).Any(y => GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(0, y, 0), out ushort type) && type == grass));
			Assert.Empty(errors);
		}

		/// <summary>
		/// Starts the server stand-in as an operator would, and waits until it listens.
		/// </summary>
		void StartServer(ushort port, string name = null)
		{
			File.WriteAllText("server.json", Newtonsoft.Json.JsonConvert.SerializeObject(new ServerLaunchArguments
			{
				ServerSettings = new HostingSettingsData { NetworkType = EServerNetworkType.SteamListen, ServerGamePort = port, ServerPassword = ServerPassword, ServerName = name },
				NewOptions = new NewWorldOptions { WorldName = "hosted", Seed = 7 }
			}));
			server = Process.Start(new ProcessStartInfo(Path.GetFullPath("colonyserver.x86_64")) { ArgumentList = { "+server.config", "server.json" } });
			Stopwatch watch = Stopwatch.StartNew();
			while (!Directory.Exists("gamedata/logs/server") || !Directory.GetFiles("gamedata/logs/server").Any(log => File.ReadAllText(log).Contains("Listening")))
			{
				Assert.True(watch.Elapsed.TotalSeconds < 30 && !server.HasExited, "The server did not start");
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Stops the server this test started, or the one GameManager.StartServer started if it is
		/// still running (its id is in the lock file it holds), and waits until it has freed its
		/// ports for the next test.
		/// </summary>
		void StopServer()
		{
			if (server != null)
			{
				server.Kill();
				server.WaitForExit(10000);
				server.Dispose();
				return;
			}
			if (File.Exists("gamedata/savegames/serverLock"))
			{
				using (StreamReader reader = new StreamReader(new FileStream("gamedata/savegames/serverLock", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					if (int.TryParse(reader.ReadToEnd(), out int id))
					{
						try
						{
							server = Process.GetProcessById(id);
						}
						catch (ArgumentException)
						{
						}
					}
				}
			}
			if (server != null && !server.WaitForExit(2000) && server.ProcessName.StartsWith("colonyserver"))
			{
				server.Kill();
				server.WaitForExit(10000);
			}
			server?.Dispose();
		}

		static ushort FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public void SingleplayerStartsTheServerAndEntersTheNewWorld()
		{
			GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "Flatland", Seed = 3, NightMonstersLevel = 2, EnableHappiness = true, WorldType = EWorldType.Singleplayer };
			GameManager.QueuedHostOptions = new HostingSettingsData();
			StartNetworking(EConnectionType.Singleplayer);

			EnterWorld();
			ServerLaunchArguments launched = JSONHelper.Deserialize<ServerLaunchArguments>("gamedata/savegames/sp_options.json");
			Assert.Equal(Environment.ProcessId, launched.AutoLaunchArguments.ParentProcessID);
			Assert.Equal(EServerNetworkType.Singleplayer, launched.ServerSettings.NetworkType);
			Assert.Equal(3, launched.NewOptions.Seed);
			// The server holds its lock, so a second one is refused.
			Assert.False(GameManager.StartServer(EConnectionType.Singleplayer, launched.NewOptions, null, null, new HostingSettingsData()));
		}

		[Fact]
		public void LocalServerIsJoinedOverNetworkLocal()
		{
			StartServer(42060);
			StartNetworking(EConnectionType.LocalHost);
			EnterWorld();
			Assert.True(ClientWrapper.TryGetManager(out NetworkLocal _));
			// Left without an error, and joined again: each file read from the cache completes once.
			GameManager.ReloadToMainMenu();
			RunUntil(() => GameSceneManager.IsMainMenuLoaded && !GameSceneManager.IsFirstPersonSceneLoaded);
			inGame = false;
			// The connecting screen's objects go with their scene; the main menu's tells the mods.
			UnityEngine.Object.Destroy(screen.transform.parent.gameObject);
			ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
			StartNetworking(EConnectionType.LocalHost);
			EnterWorld();
			int Jobs(string field) => (int)typeof(ConnectionScreenManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen);
			Assert.Equal(Jobs("fileTableJobsTotal"), Jobs("fileTableJobsDone"));
		}

		/// <summary>
		/// A server started on a free port, joined by its address with the password given.
		/// </summary>
		void JoinByAddress(string password)
		{
			ushort port = FreePort();
			StartServer(port);
			SteamManager.Initialize();
			GameManager.QueuedServerIP = new IPEndPoint(IPAddress.Loopback, port);
			GameManager.QueuedPassword = password;
			StartNetworking(EConnectionType.Steam);
		}

		[Fact]
		public void ServerByAddressIsJoinedOverTCPWithItsPassword()
		{
			JoinByAddress(ServerPassword);
			EnterWorld();
			Assert.True(ClientWrapper.TryGetManager(out NetworkSteam network));
			// The server asked for the ticket, which the client got from Steam.
			Assert.NotEqual(0U, ((Steamworks.HAuthTicket)typeof(NetworkSteam).GetField("ticket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(network)).m_HAuthTicket);
		}

		[Fact]
		public void WrongPasswordShowsTheRefusal()
		{
			JoinByAddress("wrong");
			RunUntil(() => ConnectionScreenManager.connectionState == EConnectionState.WaitingOnReloadToMenu);
			Assert.Equal(string.Format(Locale.GetTranslation("connectingscreen.refused_main"), Locale.GetTranslation("connectingscreen.refused.invalidpassword")), ScreenText);
			// The refusal stays up for its 5 seconds, past the heartbeats that find a closed socket.
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.Elapsed.TotalSeconds < 2)
				Frame();
			Assert.True(GameSceneManager.IsConnectingScreen && !GameSceneManager.IsMainMenuLoaded);
		}

		[Fact]
		public void LANDiscoveryListsTheServer()
		{
			ushort port = FreePort();
			StartServer(port, "Flatland");
			GameObject scene = new GameObject("MainMenu");
			scene.SetActive(false);
			MultiplayerMenu menu = (MultiplayerMenu)Scene(typeof(MultiplayerMenu), scene);
			// The row's background.
			((Component)typeof(MultiplayerMenu).GetField("ItemPrototype", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu)).gameObject.AddComponent<Image>();
			scene.SetActive(true);
			menu.SetLAN();
			Transform list = (Transform)typeof(MultiplayerMenu).GetField("ItemContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
			RunUntil(() => list.childCount > 0);
			ServerMenuItem item = list.GetChild(0).GetComponent<ServerMenuItem>();
			Assert.Equal("Flatland", item.ServerItem.ServerName);
			Assert.Equal(port, item.ServerItem.GamePort);
			Assert.True(item.ServerItem.HasPassword);
			Assert.Equal(VersionTrackerClient.CurrentVersion, item.ServerItem.ServerVersion);
			// Closing the menu stops the discovery.
			scene.SetActive(false);
		}
	}
}
