using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ColonySurvival.Client.UI.Ingame;
using MelroRia;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex.UI;
using Welremex.UI.DevMenu;
using Xunit;

namespace Client.Tests
{
	public class ConsoleTests : TempDirectoryTest
	{
		/// <summary>
		/// A chat command as a mod hands one in.
		/// </summary>
		class EchoCommand : Chat.IChatCommand
		{
			public string Taken;

			public bool TryIfCommand(string chatItem)
			{
				if (chatItem != "/echo")
				{
					return false;
				}
				Taken = chatItem;
				return true;
			}
		}

		static readonly EchoCommand echo = new EchoCommand();

		static ConsoleTests()
		{
			Chat.Chat.Register(echo);
		}

		readonly RecordingNetwork network;

		public ConsoleTests()
		{
			network = RecordingNetwork.Install();
			GameObject manager = new GameObject("GameManager");
			manager.SetActive(false);
			GameManager.Instance = manager.AddComponent<GameManager>();
		}

		/// <summary>
		/// The list of text lines that the chat box and the console show.
		/// </summary>
		static PooledScrollRectText Lines(GameObject parent)
		{
			GameObject view = Child(parent, "Scroll");
			ScrollRect scroll = view.AddComponent<ScrollRect>();
			scroll.viewport = (RectTransform)Child(view, "Viewport").transform;
			scroll.content = (RectTransform)Child(scroll.viewport.gameObject, "Content").transform;
			PooledScrollRectText lines = view.AddComponent<PooledScrollRectText>();
			lines.Prototype = Child(view, "Line");
			lines.Prototype.AddComponent<TextMeshProUGUI>();
			lines.Prototype.SetActive(false);
			return lines;
		}

		/// <summary>
		/// The first-person scene's menu past the quick start help: the popups that closing them all
		/// touches, the chat box, the stats overlay and the dev menu. Its Start closes the popups.
		/// </summary>
		ChatBox CreateMenu()
		{
			Directory.CreateDirectory("gamedata/savegames");
			File.WriteAllText("gamedata/savegames/donotshowquickstart", "");
			new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
			Inventory.IsUISynced = true;
			GameObject root = new GameObject("InGameMenu", typeof(RectTransform));
			root.SetActive(false);
			InGameMenu menu = root.AddComponent<InGameMenu>();
			root.AddComponent<ShaderFeatures>().enabled = false;
			Child(root, "Inventory").AddComponent<InventoryMenu>().gameObject.SetActive(false);
			Child(root, "InventoryBar").AddComponent<InventoryBar>().gameObject.SetActive(false);
			Child(root, "Hover").AddComponent<InventoryHover>().gameObject.SetActive(false);
			Wire<SelectionSizeOverlay>(menu, "sizeOverlay");
			Wire<Slider>(menu, "destructionProgress");
			Set(menu, "crosshair", Child(root, "Crosshair"));

			GameObject chat = Child(root, "ChatBox");
			ChatBox chatBox = chat.AddComponent<ChatBox>();
			chatBox.scrollView = Lines(chat);
			chatBox.inputField = Child(chat, "Input").AddComponent<TMP_InputField>();
			chatBox.inputField.onEndEdit.AddListener(chatBox.OnSubmit);
			chatBox.transparentBG = chat.AddComponent<Image>();

			GameObject stats = Child(root, "Stats");
			stats.SetActive(false);
			GameObject graph = Child(stats, "Graph");
			graph.SetActive(false);
			((RectTransform)graph.transform).sizeDelta = new Vector2(100, 50);
			graph.AddComponent<RawImage>();
			graph.AddComponent<Graph>();
			stats.AddComponent<DebugStats>().graphPrototype = graph;

			root.SetActive(true);
			Engine.Step();
			return chatBox;
		}

		/// <summary>
		/// Typed text ends its edit with the Submit button down, as Enter does.
		/// </summary>
		static void Submit(ChatBox chatBox, string text)
		{
			chatBox.inputField.text = text;
			Engine.SetButton("Submit", true);
			chatBox.inputField.onEndEdit.Invoke(text);
			Engine.SetButton("Submit", false);
			Engine.Step();
		}

		[Fact]
		public void ChatShowsReceivedTextSendsTypedTextAndRunsCommands()
		{
			ChatBox chatBox = CreateMenu();
			Assert.False(chatBox.gameObject.activeSelf);

			RecordingNetwork.Receive(ClientMessageType.Chat, b => b.Write("Welcome"));
			Assert.True(chatBox.gameObject.activeSelf);
			Assert.False(chatBox.inputField.enabled);
			Assert.Equal("Welcome", chatBox.scrollView.Implementation.EntryStartEdit(0));

			// What the chat key does.
			InGameMenu.Instance.ActivatePopup("ChatBox");
			Assert.True(chatBox.inputField.enabled);
			Submit(chatBox, "hello");
			Assert.Equal("hello", network.Last(ServerMessageType.ChatMessageRegular).ReadString());
			Assert.False(chatBox.inputField.enabled);
			Assert.True(CursorWrapper.IsLocked);

			InGameMenu.Instance.ActivatePopup("ChatBox");
			Submit(chatBox, "/echo");
			Assert.Equal("/echo", echo.Taken);
			Assert.Single(network.Sent);
		}

		[Fact]
		public void ChatSendsOnlyTextSubmittedWithTheSubmitButton()
		{
			ChatBox chatBox = CreateMenu();
			InGameMenu.Instance.ActivatePopup("ChatBox");
			// A click elsewhere ends the edit too: the text stays for later.
			chatBox.inputField.text = "draft";
			chatBox.inputField.onEndEdit.Invoke("draft");
			Assert.Equal("draft", chatBox.inputField.text);
			Assert.True(chatBox.inputField.enabled);

			Submit(chatBox, "");
			Assert.False(chatBox.inputField.enabled);
			Assert.Empty(network.Sent);
		}

		static void WaitForLine(DevConsole console, string line)
		{
			var lines = console.TextParent.Implementation;
			for (int i = 0; i < 500 && lines.GetEntryCount() == 0; i++)
			{
				Thread.Sleep(10);
				Engine.Step();
			}
			Assert.Equal(line, lines.EntryStartEdit(0));
			Assert.Equal(1, lines.GetEntryCount());
		}

		[Fact]
		public void DevConsoleCyclesClientLogServerLogAndClosed()
		{
			GameObject root = new GameObject("Console");
			root.SetActive(false);
			DevConsole console = root.AddComponent<DevConsole>();
			console.ConsoleCanvas = Child(root, "ConsoleCanvas").AddComponent<Canvas>();
			console.TextParent = Lines(console.ConsoleCanvas.gameObject);
			// As GameManager's log thread does once the log file is open.
			File.WriteAllText("client.txt", "client started\n");
			console.ClientLogPath = "client.txt";
			root.SetActive(true);
			Engine.Step();
			GameObject canvas = console.ConsoleCanvas.gameObject;
			Assert.False(canvas.activeSelf);

			// The key acts only with the advanced function keys enabled.
			Press(KeyCode.BackQuote);
			Assert.False(canvas.activeSelf);
			SavedVariables.Get.EnableAdvancedFunctionKeys = true;
			Press(KeyCode.BackQuote);
			Assert.True(canvas.activeSelf);
			WaitForLine(console, "client started");

			// As GameManager.StartServer does before the server writes its log.
			console.OnStartListeningForServer();
			File.WriteAllText("gamedata/logs/server/server.txt", "server started\n");
			object listener = typeof(DevConsole).GetField("logListener", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(console);
			Assert.True(SpinWait.SpinUntil(() => listener.GetType().GetProperty("LogFileLocation").GetValue(listener) != null, 5000));
			Press(KeyCode.BackQuote);
			Assert.True(canvas.activeSelf);
			WaitForLine(console, "server started");

			Press(KeyCode.BackQuote);
			Assert.False(canvas.activeSelf);
		}

		[Fact]
		public void StatsOverlayDrawsFrameTimeAndDevMenuOpens()
		{
			CreateMenu();
			// The actions of the stats and dev menu keys.
			DebugStats.Toggle();
			Stopwatch frames = Stopwatch.StartNew();
			Engine.Step();
			Thread.Sleep(10);
			Engine.Step();
			long most = frames.ElapsedMilliseconds;
			DebugStats stats = InGameMenu.Instance.GetComponentInChildren<DebugStats>();
			// The newest column of the frame time graph fills from the bottom, all of it at 100 ms:
			// the last frame took at least the 10 ms slept and at most both steps, so it leaves
			// 45 white rows or fewer of 50, and more than 49 - most / 2.
			byte[] pixels = ((Texture2D)stats.GetComponentInChildren<Graph>().GetComponent<RawImage>().texture).GetRawTextureData();
			Assert.InRange(Enumerable.Range(0, 50).Count(y => pixels[3 * (y * 100 + 1)] == 255), 49 - most / 2, 45);
			DebugStats.Toggle();
			Assert.False(stats.gameObject.activeSelf);

			InGameMenu.Instance.ToggleDevMenu();
			Assert.True(InGameMenu.Instance.GetComponent<ShaderFeatures>().enabled);
		}
	}
}
