/*
 * Builds a colony inventory panel and checks that activating it requests the
 * "inventory_manage_colony" menu. It then delivers a SetNetworkUI message serialized from a
 * NetworkMenu that holds one item of most kinds plus one kind the client doesn't know. Item types,
 * a FileTable, a GameManager, a locale and the control prefabs are set up first, because spawning
 * the items reads them. The asserts check what the panel spawns from the menu and what its button
 * sends back.
 */
using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Welremex.JSON;
using Welremex.UI.Localization;
using Xunit;

namespace Client.Tests
{
	public class NetworkUiTests : TempDirectoryTest
	{
		/// <summary>
		/// The prefab the scene's resources hold under the name, with the control the menus use.
		/// </summary>
		static void Prefab<T>(string name) where T : Component
		{
			// The loaded prefab itself gets the control and a Label child, so every copy spawned
			// from it has them.
			GameObject prefab = Resources.Load<GameObject>(name);
			prefab.AddComponent<RectTransform>();
			prefab.AddComponent<T>();
			new GameObject("Label", typeof(RectTransform)).transform.SetParent(prefab.transform);
		}

		/// <summary>
		/// An item of a type this client doesn't know: its type byte alone.
		/// </summary>
		class UnknownItem : IItem
		{
			public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) { }
			public void Serialize(ByteBuilder b) { b.Write((byte)200); }
		}

		[Fact]
		public void ColonyMenuFromTheServerIsSpawnedWithEachItemAndItsButtonCallsBack()
		{
			RecordingNetwork network = RecordingNetwork.Install();
			ItemTypes.Reset();
			ItemTypes.IndexLookup.Register("stone", 1);
			// Type 1 gets an icon so the ItemIcon items can resolve it.
			ItemTypes._TypeByUShort[1] = new ItemTypes.ItemType { Name = "stone", ItemIndex = 1, Icon = "stone.png" };
			GameManager.WorldContext.Files = new FileTable();
			GameObject manager = new GameObject("GameManager");
			manager.SetActive(false);
			GameManager.Instance = manager.AddComponent<GameManager>();
			// After the clear, only menu.title exists, so each Label("menu.title") should read
			// "Colony".
			Locale.ClearLocale();
			Locale.LoadAdditionalLocale(JSON.DeserializeString("{\"sentences\": {\"menu\": {\"title\": \"Colony\"}}}"));
			Prefab<UnityEngine.UI.Toggle>("NetworkToggle");
			Prefab<UnityEngine.UI.Dropdown>("NetworkDropdown");
			Prefab<UnityEngine.UI.Button>("NetworkButton");
			Prefab<UnityEngine.UI.InputField>("NetworkInputfield");

			GameObject panel = new GameObject("ColonyMenu", typeof(RectTransform));
			panel.SetActive(false);
			InventoryColonyMenu colonyMenu = panel.AddComponent<InventoryColonyMenu>();
			RectTransform content = Wire<RectTransform>(colonyMenu, "ContentParent");
			content.sizeDelta = new Vector2(300, 0);
			panel.SetActive(true);
			// Activating the panel sends the request. Its first field is the menu identifier.
			ByteReader request = network.Last(ServerMessageType.RequestNetworkMenu);
			Assert.Equal("inventory_manage_colony", request.ReadString());

			// The menu's data sets enabled to true and choice to 1. The toggles bound to "enabled"
			// should start on, and the dropdowns bound to "choice" should start at index 1.
			NetworkMenu menu = new NetworkMenu(new JSONNode(NodeType.Object).SetAs("enabled", true).SetAs("choice", 1));
			menu.Identifier = "inventory_manage_colony";
			menu.TextColor = Color.green;
			menu.Items.Add(new Label("menu.title"));
			menu.Items.Add(new Line(Color.red, 2));
			menu.Items.Add(new ItemIcon(1, 32));
			menu.Items.Add(new NetworkUI.Items.Toggle("menu.title", "enabled"));
			menu.Items.Add(new ToggleNoLabel("enabled"));
			menu.Items.Add(new NetworkUI.Items.InputField("name"));
			menu.Items.Add(new EmptySpace(10));
			menu.Items.Add(new DropDown("menu.title", "choice", new List<string> { "a", "b" }));
			menu.Items.Add(new DropDownNoLabel("choice", new List<string> { "c", "d" }));
			menu.Items.Add(new HorizontalRow(new List<(IItem, int)> { (new EmptySpace(5), 100), (new Label("menu.title"), 200) }));
			// Skipped, with the items after it still shown.
			menu.Items.Add(new UnknownItem());
			// This icon and the one in the third item account for the two RawImages asserted
			// below. Its label supplies the "plain" text.
			menu.Items.Add(new HorizontalSplit(new ItemIcon(1, 40), new Label(new LabelData("plain", TextAnchor.MiddleLeft, 15)), 44, 44, HorizontalSplit.ESplitType.Absolute, 8));
			menu.Items.Add(new ButtonCallback("colony.rename", new LabelData("menu.title", TextAnchor.MiddleCenter, 18, LabelData.ELocalizationType.FromDataBase), ButtonPayload: new JObject { ["id"] = 4 }));
			RecordingNetwork.Receive(ClientMessageType.SetNetworkUI, b =>
			{
				b.WriteVariable(1);
				menu.Serialize(b);
			});

			// There are 13 items, and all but the unknown one add a child, giving 12. The 12th
			// child shows that items after the unknown one still spawn.
			Assert.Equal(menu.Items.Count - 1, content.childCount);
			UnityEngine.UI.Text[] labels = content.GetComponentsInChildren<UnityEngine.UI.Text>(true);
			// The first Text is the first Label item, localized and tinted with the menu's
			// TextColor.
			Assert.Equal("Colony", labels[0].text);
			Assert.Equal(Color.green, labels[0].color);
			Assert.Contains(labels, label => label.text == "plain");
			// Child 1 is the Line item, whose Image takes the line's colour.
			Assert.Equal(Color.red, content.GetChild(1).GetComponentInChildren<UnityEngine.UI.Image>().color);
			Assert.All(content.GetComponentsInChildren<UnityEngine.UI.Toggle>(true), toggle => Assert.True(toggle.isOn));
			Assert.All(content.GetComponentsInChildren<UnityEngine.UI.Dropdown>(true), dropdown => Assert.Equal(1, dropdown.value));
			Assert.Equal(2, content.GetComponentsInChildren<UnityEngine.UI.RawImage>(true).Length);
			Assert.Single(content.GetComponentsInChildren<UnityEngine.UI.InputField>(true));

			content.GetComponentInChildren<UnityEngine.UI.Button>(true).onClick.Invoke();
			ByteReader callback = network.Last(ServerMessageType.NetworkUI_Callback);
			// The callback is read in order: the action type, the button's identifier, the menu's
			// current data, a bool, and then the button's payload.
			Assert.Equal((byte)ENetworkUIActionType.ButtonCallback, callback.ReadU8());
			Assert.Equal("colony.rename", callback.ReadString());
			Assert.True(callback.ReadJSON().GetAs<bool>("enabled"));
			Assert.True(callback.ReadBool());
			Assert.Equal(4, (int)JSONHelper.DeserializeToToken(callback)["id"]);
		}
	}
}
