/*
 * Drives main-menu jobs on hand-built scene objects: the main menu's startup, a sub-menu load and
 * quit; the workshop editor uploading a world; screenshots taken by GameManager.LateUpdate; and
 * Steam stats with the rich-presence connect string parser. The constructor sets up the mod
 * callbacks, a disabled GameManager with Locale and a VersionText child, and the list of logged
 * errors that three of the four tests check is empty. Scene<T> fills a behaviour's public fields
 * with child objects so that its startup finds what its scene would supply. Frame adds
 * SteamManager.Update to each engine step. Dispose restores TMPDIR, which the upload test changes.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex;
using Welremex.UI.Localization;
using Xunit;

namespace Client.Tests
{
	public class MenuJobsTests : TempDirectoryTest
	{
		/// <summary>
		/// Read when the test is constructed, so Dispose can restore it after the upload test
		/// points it at a local folder.
		/// </summary>
		readonly string previousTemp = Environment.GetEnvironmentVariable("TMPDIR");
		readonly GameManager manager;
		readonly List<string> errors;

		public MenuJobsTests()
		{
			ModLoader.Callbacks.Create();
			ModLoader.Initialize();
			errors = LoggedErrors();
			GameObject root = new GameObject("GameManager");
			manager = GameManager.Instance = root.AddComponent<GameManager>();
			// Disabled so the engine does not run GameManager's own Start or Update; the tests
			// call just the parts they need.
			manager.enabled = false;
			root.AddComponent<Locale>();
			// The Steam status notices appear in this text, and two tests check them.
			manager.VersionText = New<TextMeshProUGUI>("VersionText", root);
		}

		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("TMPDIR", previousTemp);
			base.Dispose();
		}

		static T New<T>(string name, GameObject parent) where T : Component
		{
			return (T)New(typeof(T), name, parent);
		}

		static Component New(Type type, string name, GameObject parent)
		{
			GameObject go = Child(parent, name);
			// Reuses a component of the type if the child already has one, rather than adding a
			// second.
			return go.GetComponent(type) ?? go.AddComponent(type);
		}

		/// <summary>
		/// The behaviour as its scene holds it: each engine control it names on a child of its own,
		/// each object it names an inactive row (a button with a button and a text under it).
		/// </summary>
		static T Scene<T>(GameObject parent) where T : MonoBehaviour
		{
			T behaviour = New<T>(typeof(T).Name, parent);
			// Only public instance fields are filled, because GetFields is called without binding
			// flags.
			foreach (FieldInfo field in typeof(T).GetFields())
			{
				if (field.FieldType == typeof(GameObject))
				{
					GameObject row = New<Button>(field.Name, behaviour.gameObject).gameObject;
					New<Button>("Select", row);
					New<TextMeshProUGUI>("Name", row);
					// Kept inactive because it serves as a row template, not as a shown row.
					row.SetActive(false);
					field.SetValue(behaviour, row);
				}
				else if (field.FieldType.Assembly == typeof(GameObject).Assembly && !field.FieldType.IsArray)
				{
					field.SetValue(behaviour, New(field.FieldType, field.Name, behaviour.gameObject));
				}
			}
			return behaviour;
		}

		/// <summary>
		/// One frame, with GameManager.Update's Steam part.
		/// </summary>
		static void Frame()
		{
			Engine.Step();
			// Steam results handled here reach the menus in the same frame.
			SteamManager.Update();
		}

		[Fact]
		public void MainMenuResetsTheRegistriesDisablesSteamButtonsOpensASubMenuAndQuits()
		{
			Directory.CreateDirectory("gamedata/localization");
			// Locale reads its strings from the copied en-US file.
			File.Copy(Path.Combine(AppContext.BaseDirectory, "gamedata/localization/en-US.json"), "gamedata/localization/en-US.json");
			RecordingNetwork.Install();
			GameObject scene = new GameObject("MainMenu");
			// Kept inactive while it is built, so the behaviours start up only at SetActive(true),
			// once their fields are set.
			scene.SetActive(false);
			ManagementObject menu = Scene<ManagementObject>(scene);
			menu.MainMenuButtons.SetActive(true);
			Button workshop = New<Button>("Workshop", menu.MainMenuButtons);
			Button settings = New<Button>("Settings", menu.MainMenuButtons);
			Button quit = New<Button>("Quit", menu.MainMenuButtons);
			// Only the workshop button depends on Steam, so with Steam never initialized it alone
			// becomes non-interactable.
			menu.SteamOnlyButtons = new[] { workshop };
			settings.onClick.AddListener(() => menu.LoadMenuSub((int)SceneStateMainMenu.Settings));
			quit.onClick.AddListener(menu.Quit);

			scene.SetActive(true);
			Engine.Step();
			Assert.False(ClientWrapper.IsAlive);
			Assert.Contains("Steam not loaded", manager.VersionText.text);
			Assert.False(workshop.interactable);
			Assert.True(settings.interactable);

			settings.onClick.Invoke();
			// The menu is at Settings only once its scene has loaded.
			Assert.Equal(SceneStateMainMenu.Base, ManagementObject.GetState());
			// The Settings scene loads on this step, which hides the main buttons.
			Engine.Step();
			Assert.False(menu.MainMenuButtons.activeSelf);
			Assert.True(SceneManager.GetSceneByName("MainMenuSettings").isLoaded);
			Assert.Equal(SceneStateMainMenu.Settings, ManagementObject.GetState());

			// Escape unloads the sub-scene on the next step and returns the state to Base.
			ManagementObject.OnEscape();
			Engine.Step();
			Assert.False(SceneManager.GetSceneByName("MainMenuSettings").isLoaded);
			Assert.Equal(SceneStateMainMenu.Base, ManagementObject.GetState());
			quit.onClick.Invoke();
			// Quit only queues the exit; nothing closes during the test.
			Assert.True(Welremex.Application.IsQuitQueued);
			Assert.Empty(errors);
		}

		[Fact]
		public void WorkshopEditorUploadsAWorldWithItsScenarioInfoAndTag()
		{
			// The upload copies the world under the system temp path, which .NET takes from TMPDIR
			// on Unix, so the copy lands in ./tmp.
			Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory("tmp").FullName);
			Directory.CreateDirectory("gamedata/savegames/island/chunks");
			File.WriteAllText("gamedata/savegames/island/settings_variable.json", "{}");
			// The world has an empty chunks folder and the two settings files that the upload
			// copies.
			File.WriteAllText("gamedata/savegames/island/settings_readonly.json", "{\"WorldType\": 1}");
			SteamManager.Initialize();

			GameObject scene = new GameObject("MainMenu");
			scene.SetActive(false);
			ContentManager content = New<ContentManager>("ContentManager", scene);
			PublishedOverview list = content.PublishedList = Scene<PublishedOverview>(content.gameObject);
			ContentEditor editor = content.ContentEditor = Scene<ContentEditor>(content.gameObject);
			list.Manager = editor.Manager = content;
			// Scene<T> skips array fields, so the back button array is filled here.
			editor.BackButtons = new[] { New<Button>("Back", editor.gameObject) };
			editor.gameObject.SetActive(false);
			// Seven options, so value 6 below is a valid index.
			editor.ContentTypeDropdown.options = Enumerable.Range(0, 7).Select(i => new TMP_Dropdown.OptionData(i.ToString())).ToList();
			editor.ContentTypeDropdown.onValueChanged.AddListener(editor.SetContentIndex);
			editor.ScenarioNameInput.onValueChanged.AddListener(editor.SetScenarioName);
			editor.ScenarioDescriptionInput.onValueChanged.AddListener(editor.SetScenarioDescription);
			editor.ChangelogField.onValueChanged.AddListener(editor.SubmitChangelog);
			editor.SubmitButton.onClick.AddListener(editor.StartSubmit);
			scene.SetActive(true);
			Frame();

			// The new item button; the list is asked again once it is made.
			list.CreateItem();
			Frame();
			Frame();
			// The first row is the new item, and clicking it opens the editor for it.
			list.ListParent.GetChild(0).GetComponent<Button>().onClick.Invoke();
			// Type 6 shows the world panel, which the reopen check below confirms.
			editor.ContentTypeDropdown.value = 6;
			// The first world row's button picks the island world.
			editor.WorldListParent.GetChild(0).GetChild(0).GetComponent<Button>().onClick.Invoke();
			editor.ScenarioNameInput.text = "Island";
			editor.ScenarioDescriptionInput.text = "A small island";
			editor.ChangelogField.text = "First upload";
			Assert.True(editor.SubmitButton.interactable);
			editor.SubmitButton.onClick.Invoke();

			// The single folder under pip_cs_cache is the world's copy, with scenarioInfo.json
			// added. The back button stays disabled while the submit runs.
			string copy = Assert.Single(Directory.GetDirectories("tmp/pip_cs_cache"));
			Assert.True(File.Exists(Path.Combine(copy, "settings_readonly.json")));
			JToken info = JToken.Parse(File.ReadAllText(Path.Combine(copy, "scenarioInfo.json")));
			Assert.Equal("Island", (string)info["name"]);
			Assert.Equal("A small island", (string)info["description"]);
			Assert.False(editor.BackButtons[0].interactable);

			// The submit completes, the editor closes and the list is asked again.
			Frame();
			Frame();
			// After two frames the submit result has been handled and the editor has closed.
			Assert.False(editor.gameObject.activeSelf);
			// The item's folder in Steam's workshop holds the world's files.
			Assert.Equal(new[] { "scenarioInfo.json", "settings_readonly.json", "settings_variable.json" }, Directory.GetFiles(Assert.Single(Directory.GetDirectories("workshop"))).Select(Path.GetFileName).Order());
			list.ListParent.GetChild(0).GetComponent<Button>().onClick.Invoke();
			// Reopened, the item's tag selects the world type again.
			Assert.Equal(6, editor.ContentTypeDropdown.value);
			Assert.True(editor.ContentWorldInfo.activeSelf);
			// Closed with the world panel shown and opened again, it lists the worlds anew.
			content.ResetMenus();
			Frame();
			Frame();
			list.ListParent.GetChild(0).GetComponent<Button>().onClick.Invoke();
			// Exactly one world row after reopening, so the old rows were replaced rather than
			// appended to.
			Assert.Equal(1, editor.WorldListParent.childCount);
			Assert.Empty(errors);
		}

		[Fact]
		public void ScreenshotsFollowClientJsonWithAndWithoutInterface()
		{
			// Uses the build's client.json, which holds the screenshot settings.
			manager.ClientSettings = JSONHelper.Deserialize<GameManager.ClientSettingsData>(Path.Combine(AppContext.BaseDirectory, "gamedata/settings/client.json"));
			// The FirstPerson scene's camera.
			new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
			// A 640 x 360 window, so a capture of the screen can be told apart from a rendered
			// one.
			Screen.SetResolution(640, 360, false);
			// LateUpdate is private, so reflection calls it the way the engine would each frame.
			MethodInfo lateUpdate = typeof(GameManager).GetMethod("LateUpdate", BindingFlags.NonPublic | BindingFlags.Instance);

			GameManager.TakeScreenShot = true;
			lateUpdate.Invoke(manager, null);
			// One LateUpdate takes the shot and clears the flag, so the next frame takes none.
			Assert.False(GameManager.TakeScreenShot);
			string shot = Assert.Single(Directory.GetFiles("gamedata/screenshots"));
			Assert.Matches(@"screen_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.png$", shot);
			byte[] png = File.ReadAllBytes(shot);
			// A PNG's 8-byte signature, 4-byte chunk length and "IHDR" tag are followed by the
			// big-endian width at byte 16 and height at byte 20. Here 1920 x 1080 differs from the
			// window's 640 x 360.
			Assert.Equal(1920, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
			Assert.Equal(1080, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
			// Deleted so the Single below finds only the second shot.
			File.Delete(shot);

			manager.ClientSettings.Screenshots.CaptureInterface = true;
			GameManager.TakeScreenShot = true;
			lateUpdate.Invoke(manager, null);
			png = File.ReadAllBytes(Assert.Single(Directory.GetFiles("gamedata/screenshots", "screen_*.png")));
			// With the interface captured, the shot has the window's 640 width.
			Assert.Equal(640, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
			Assert.Empty(errors);
		}

		[Fact]
		public void SteamStatsAreStoredTheConnectStringIsParsedAndTheOverlayNoticeShown()
		{
			SteamManager.Initialize();
			// Initialize alone shows this notice in the version text.
			Assert.Contains("Steam overlay not active", manager.VersionText.text);

			int stored = 0;
			// Counts the stored-stats callbacks that SteamManager.Update dispatches.
			Callback<UserStatsStored_t> storedCallback = Callback<UserStatsStored_t>.Create(t => stored++);
			SteamManager.Update();
			SteamManager.StatsManager.SetStat("ColonistsAlive", 5);
			// Stats only rise.
			SteamManager.StatsManager.SetStat("ColonistsAlive", 3);
			SteamManager.Update();
			// Disposed before the checks so it stays registered for no later test.
			storedCallback.Dispose();
			// The two SetStat calls lead to one store, and the lower 3 did not replace 5.
			Assert.Equal(1, stored);
			SteamUserStats.GetStat("ColonistsAlive", out int alive);
			Assert.Equal(5, alive);

			// As NetworkSteam.SetAuthorized writes it: 2130706433 is 127.0.0.1.
			Assert.True(GameManager.TryParseRichConnect("_ID_0_IP_2130706433_P_27016", out ulong id, out IPEndPoint server));
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, 27016), server);
			// A zero address counts as unset, so with no id either the string names no server.
			Assert.False(GameManager.TryParseRichConnect("_ID_0_IP_0_P_27016", out id, out server));
			// A nonzero id alone names a server, even with address and port 0. 90071992547409921
			// is above 2^53 (9007199254740992), so only exact integer parsing returns it
			// unchanged.
			Assert.True(GameManager.TryParseRichConnect("_ID_90071992547409921_IP_0_P_0", out id, out server));
			Assert.Equal(90071992547409921UL, id);
		}
	}
}
