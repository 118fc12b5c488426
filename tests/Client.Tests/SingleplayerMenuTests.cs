/*
 * Builds the main menu's singleplayer or co-op world menu without a scene. Each menu behaviour
 * gets hidden child panels and engine controls for its public fields, and the nested menus are
 * linked by hand. The tests then drive the menu as its buttons and list rows would. Saves are
 * written to disk under gamedata/savegames with chosen write times. That lets the tests check list
 * order, deletion, the mod state that a load or a new world writes, and the host settings kept for
 * each world.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Newtonsoft.Json.Linq;
using Shared.Options;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
	/// <summary>
	/// The singleplayer and co-op world menus as the main menu scene holds them, driven through their
	/// Unity messages and the handlers their controls call.
	/// </summary>
	public class SingleplayerMenuTests : TempDirectoryTest
	{
		/// <summary>
		/// The menus reach GameManager.Instance; because it is disabled, its own Update does not
		/// run during the test's frames.
		/// </summary>
		public SingleplayerMenuTests()
		{
			GameManager.Instance = new GameObject("GameManager").AddComponent<GameManager>();
			GameManager.Instance.enabled = false;
		}

		/// <summary>
		/// The behaviour on an object of its own; each panel and engine control its public fields name
		/// is a child of it, the panels hidden.
		/// </summary>
		static Component New(Type type, GameObject parent, string name = null)
		{
			// Child already adds a RectTransform, so asking for that type finds the existing one
			// rather than adding a second.
			GameObject go = Child(parent, name ?? type.Name);
			Component behaviour = go.GetComponent(type) ?? go.AddComponent(type);
			// Only the client's own behaviours get their fields filled in. Engine controls such as
			// Text or Button are returned as they are, which also ends the recursion.
			if (type.Assembly != typeof(GameManager).Assembly)
				return behaviour;
			// A GameObject field gets an inactive panel, and a field typed as an engine component
			// gets a new control built the same way. Fields of the client's own behaviour types
			// stay null, and Menu sets the ones it needs.
			foreach (FieldInfo field in type.GetFields())
			{
				if (field.FieldType == typeof(GameObject))
				{
					GameObject panel = New(typeof(RectTransform), go, field.Name).gameObject;
					panel.SetActive(false);
					field.SetValue(behaviour, panel);
				}
				else if (field.FieldType.IsSubclassOf(typeof(Component)) && field.FieldType.Assembly == typeof(Component).Assembly)
					field.SetValue(behaviour, New(field.FieldType, go, field.Name));
			}
			return behaviour;
		}

		static SingleplayerMenu Menu(SceneStateMainMenu state)
		{
			// The scene stays inactive while it is built, so no Awake, OnEnable or Start sees a
			// field that is still unset. SetActive(true) at the end runs them once everything is
			// wired.
			GameObject scene = new GameObject("MainMenu");
			scene.SetActive(false);
			SingleplayerMenu menu = (SingleplayerMenu)New(typeof(SingleplayerMenu), scene);
			LoadingMenu load = menu.loadWorldMenu = (LoadingMenu)New(typeof(LoadingMenu), menu.gameObject);
			load.MenuParent = menu;
			load.WorldDependentButtons = new[] { (Button)New(typeof(Button), load.gameObject, "Delete") };
			// The row prefab: its background, then the name and date texts.
			load.ItemPrototype = (LoadingMenuItem)New(typeof(LoadingMenuItem), load.gameObject);
			load.ItemPrototype.gameObject.AddComponent<Image>();
			New(typeof(Text), load.ItemPrototype.gameObject);
			New(typeof(Text), load.ItemPrototype.gameObject);
			// The prototype is hidden so that only the copies made for each save show in the list.
			load.ItemPrototype.gameObject.SetActive(false);
			// The mod row prefab: its text, with a toggle and a details button.
			menu.ModTogglePrefab.AddComponent<TextMeshProUGUI>();
			New(typeof(Toggle), menu.ModTogglePrefab);
			New(typeof(Button), menu.ModTogglePrefab);
			menu.settingsGenerate = (GenerateWorldSettingsBehaviour)New(typeof(GenerateWorldSettingsBehaviour), menu.newWorldMenu);
			menu.settingsGenerate._ParentMenu = menu;
			menu.settingsWorkshop = (WorkshopSettingsBehaviour)New(typeof(WorkshopSettingsBehaviour), menu.newWorldMenu);
			menu.settingsWorkshop._ParentMenu = menu;
			menu.settingsWorkshop.gameObject.SetActive(false);
			menu.hostSettingsMenu = (HostingSettingsBehaviour)New(typeof(HostingSettingsBehaviour), menu.hostSettingsParent);
			// As the main menu opens it.
			menu.SetType(state);
			scene.SetActive(true);
			return menu;
		}

		static void World(string name, int type, int year)
		{
			string folder = "gamedata/savegames/" + name;
			Directory.CreateDirectory(folder);
			File.WriteAllText(folder + "/settings_readonly.json", "{\"WorldType\": " + type + "}");
			File.WriteAllText(folder + "/settings_variable.json", "{}");
			// The year orders the saves: a later year is listed higher in the default newest-first
			// order.
			File.SetLastWriteTime(folder + "/settings_variable.json", new DateTime(year, 1, 1));
			Directory.SetLastWriteTime(folder, new DateTime(year, 1, 1));
		}

		static Transform Row(LoadingMenu load, int index) => load.ItemContainer.GetChild(index);

		/// <summary>
		/// Each row's first Text child holds the world's name; its second holds the world type
		/// shown under it.
		/// </summary>
		static string[] Rows(LoadingMenu load) => Enumerable.Range(0, load.ItemContainer.childCount).Select(i => Row(load, i).GetChild(0).GetComponent<Text>().text).ToArray();

		[Fact]
		public void SavesAreListedSortedAndDeletedAndALoadKeepsItsModsAndHostSettings()
		{
			World("alpha", 2, 2020);
			World("beta", 0, 2022);
			World("gamma", 1, 2021);
			Directory.CreateDirectory("gamedata/mods/fancy");
			File.WriteAllText("gamedata/mods/fancy/modInfo.json", "[{\"name\": \"fancy\", \"version\": \"1.0.0\", \"isoptional\": true}]");
			SingleplayerMenu menu = Menu(SceneStateMainMenu.Coop);
			LoadingMenu load = menu.loadWorldMenu;

			menu.SetSubMenuIndex(1);
			// Newest first; the co-op menu lists a singleplayer world but does not load it.
			Assert.Equal(new[] { "beta", "gamma", "alpha" }, Rows(load));
			Assert.Equal("Singleplayer world", Row(load, 1).GetChild(1).GetComponent<Text>().text);
			load.SortAlphabet();
			Assert.Equal(new[] { "alpha", "beta", "gamma" }, Rows(load));

			// Clicking a row selects it, which makes the world-dependent delete button usable.
			Row(load, 1).GetComponent<LoadingMenuItem>().OnPointerClick(null);
			Assert.True(load.WorldDependentButtons[0].interactable);
			load.DeleteWorld();
			Assert.Equal("beta", load.WorldDeleteSubject.text);
			Assert.True(menu.confirmDelete.activeSelf);
			load.ConfirmDeleteWorld();
			// The deletion is checked after a frame. The rebuilt list is back in newest-first
			// order, not the alphabetical order chosen before.
			Engine.Step();
			Assert.False(Directory.Exists("gamedata/savegames/beta"));
			Assert.Equal(new[] { "gamma", "alpha" }, Rows(load));

			// The world's mod is switched on; the change is shown before the load goes on to the
			// host settings.
			Row(load, 1).GetComponent<LoadingMenuItem>().OnPointerClick(null);
			load.WorldDetailsContentParent.GetComponentInChildren<Toggle>().isOn = true;
			// Turning on the optional mod makes the world's mod list differ from its saved one, so
			// the check stops at the changed-mods panel; LoadWorld then goes past it.
			load.CheckModsLoadWorld();
			Assert.True(load.ModsChangedMenu.activeSelf);
			load.LoadWorld();
			HostingSettingsBehaviour host = menu.hostSettingsMenu;
			Assert.True(menu.hostSettingsParent.activeSelf);
			Assert.Equal("42060", host.serverPort.text);
			host.SetPort("27000");
			host.SetPassword("pw");
			menu.CompleteHostSettings();
			// Two frames pass before the switch to the connecting screen is checked.
			Engine.Step();
			Engine.Step();
			Assert.True(GameSceneManager.IsConnectingScreen);
			Assert.Equal("pw", GameManager.QueuedPassword);
			JToken entry = Assert.Single(JToken.Parse(File.ReadAllText("gamedata/savegames/alpha/modstate.json"))["entries"]);
			Assert.Equal("fancy 1.0.0 True", $"{entry["ModName"]} {entry["ModVersionLastKnown"]} {entry["Enabled"]}");

			// The host settings are kept for that world only.
			SavedVariables.Reload();
			menu.CompleteLoadSettings("alpha");
			Assert.Equal("27000", host.serverPort.text);
			menu.CompleteLoadSettings("gamma");
			Assert.Equal("42060", host.serverPort.text);
		}

		[Fact]
		public void NewWorldIsRefusedOverASaveAndWritesItsModStateWithNoModInstalled()
		{
			World("alpha", 1, 2020);
			SingleplayerMenu menu = Menu(SceneStateMainMenu.Singleplayer);
			menu.SetSubMenuIndex(0);
			menu.settingsGenerate.SetColonyName("alpha");
			menu.CompleteWorldSettings();
			// A name that matches an existing save folder shows the warning and queues nothing.
			Assert.True(menu.newWorldExistsWarning.gameObject.activeSelf);
			Assert.Null(GameManager.QueuedNewOptions);

			menu.settingsGenerate.SetColonyName("delta");
			menu.CompleteWorldSettings();
			Engine.Step();
			Engine.Step();
			Assert.True(GameSceneManager.IsConnectingScreen);
			Assert.Equal(EWorldType.Singleplayer, GameManager.QueuedNewOptions.WorldType);
			Assert.Empty(JToken.Parse(File.ReadAllText("gamedata/savegames/delta/modstate.json"))["entries"]);

			// Steam's workshop scenario is offered and copied into a new singleplayer save.
			Directory.CreateDirectory("workshop/5");
			File.WriteAllText("workshop/5/scenarioInfo.json", "{\"name\": \"isle\"}");
			File.WriteAllText("workshop/5/settings_readonly.json", "{\"WorldType\": 0}");
			SteamManager.Initialize();
			menu.settingsWorkshop.gameObject.SetActive(true);
			Assert.Equal("isle", Assert.Single(menu.settingsWorkshop._WorldOptionsDropdown.options).text);
			menu.settingsWorkshop.SetWorldName("isle");
			menu.CompleteWorldSettings();
			// The copied scenario's world type, 0 in the workshop folder, is saved as 1, the type
			// the load list shows as a singleplayer world.
			Assert.Equal(1, (int)JToken.Parse(File.ReadAllText("gamedata/savegames/isle/settings_readonly.json"))["WorldType"]);
		}

		[Fact]
		public void HostPortIsTakenOnlyFrom1024To65534()
		{
			HostingSettingsBehaviour host = (HostingSettingsBehaviour)New(typeof(HostingSettingsBehaviour), new GameObject("Host"));
			host.Reload();
			foreach (string port in new[] { "1023", "65535", "port" })
			{
				// The field's text is set to the bad value first, so the check proves SetPort put
				// the default back rather than leaving it unchanged.
				host.serverPort.text = port;
				host.SetPort(port);
				Assert.Equal("42060", host.serverPort.text);
			}
			// Both ends of the accepted range, 1024 and 65534, are stored in the host settings.
			host.SetPort("1024");
			Assert.Equal(1024, host.SettingsHost.ServerGamePort);
			host.SetPort("65534");
			Assert.Equal(65534, host.SettingsHost.ServerGamePort);
		}
	}
}
