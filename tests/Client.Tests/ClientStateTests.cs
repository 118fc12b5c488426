/*
 * Checks the client's static input, scene and in-game menu state by pressing keys with the Press
 * helper and advancing frames with Engine.Step. The key test tracks one bound action through a
 * locked and a free cursor. The scene test checks that a second scene swap is refused while one is
 * pending. The menu test builds a minimal in-game menu by hand and checks which keys reach the
 * inventory, the slot selection and the escape menu.
 */
using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using EScene = GameSceneManager.EScene;

namespace Client.Tests
{
	public class ClientStateTests : TempDirectoryTest
	{
		[Fact]
		public void KeyDownActionsFollowBindingAndMenuRules()
		{
			int fired = 0;
			// fired counts the action's calls, so each assertion shows exactly how many presses
			// reached it.
			InputManager.RegisterKeyDown(EInputKey.ToggleInterface, () => fired++);
			// Binding the action to K means the F3 press below must not fire it; only the K press
			// raises the count to 1.
			SavedVariables.Get.SetKey(EInputKey.ToggleInterface, KeyCode.K);

			CursorWrapper.Lock();
			Press(KeyCode.F3);
			Press(KeyCode.K);
			Assert.Equal(1, fired);

			// A free cursor means a game menu is open.
			CursorWrapper.Unlock();
			// With the cursor unlocked the press is ignored, so the count stays at 1 until the key
			// is allowed while a game menu is open.
			Press(KeyCode.K);
			Assert.Equal(1, fired);
			InputManager.AllowKeyWhileGameMenu(EInputKey.ToggleInterface);
			Press(KeyCode.K);
			Assert.Equal(2, fired);
		}

		[Fact]
		public void SceneChangesRunOneAtATime()
		{
			Assert.True(GameSceneManager.TryLoadSceneHelper(EScene.SplashScreens, replace: true));
			Engine.Step();
			Assert.True(GameSceneManager.IsSplashOrMainMenu);

			Assert.True(GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_CONNECTING, GameSceneManager.SCENES_TO_LOAD_TO_CONNECTING));
			// The first swap is still pending, so this second request returns false and the
			// connecting screen is what ends up loaded.
			Assert.False(GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_MAIN, GameSceneManager.SCENES_TO_LOAD_TO_MAIN));
			Engine.Step();
			Engine.Step();
			Assert.True(GameSceneManager.IsConnectingScreen);
			Assert.False(GameSceneManager.IsSplashOrMainMenu);

			// As the connecting screen does once connected: the game replaces it.
			bool unloaded = true;
			// unloaded starts true, so the final assertion proves both that the callback ran and
			// that its own unload request returned false, while the connecting screen is gone
			// anyway.
			GameSceneManager.TryLoadSceneHelper(EScene.FirstPerson, op => unloaded = GameSceneManager.TryUnloadSceneHelper(EScene.ConnectingScreen, null, true), true);
			for (int i = 0; i < 3; i++)
			{
				Engine.Step();
			}
			Assert.True(GameSceneManager.IsFirstPersonSceneLoaded);
			Assert.False(GameSceneManager.IsConnectingScreen);
			Assert.False(unloaded);
		}

		[Fact]
		public void InGameKeysToggleTheInventoryAndSelectSlots()
		{
			GameSceneManager.TryLoadSceneHelper(EScene.FirstPerson);
			Engine.Step();
			// The in-game menu with the popups that the keys reach; its Start and the bar's redraw stay off.
			GameObject root = new GameObject("InGameMenu");
			root.SetActive(false);
			InGameMenu menu = root.AddComponent<InGameMenu>();
			menu.enabled = false;
			InventoryMenu inventory = Child(root, "Inventory").AddComponent<InventoryMenu>();
			Set(inventory, "tabParents", new List<RectTransform>());
			Set(inventory, "activeColonyButtons", new List<Button>());
			Wire<RectTransform>(inventory, "Tab0IfActiveColony");
			Wire<RectTransform>(inventory, "Tab0IfNonActiveColony");
			InventoryBar bar = Child(root, "InventoryBar").AddComponent<InventoryBar>();
			bar.enabled = false;
			GameObject spot = new GameObject("Selection", typeof(RectTransform));
			Set(bar, "SelectionSpot", spot);
			Child(root, "Hover").AddComponent<InventoryHover>().gameObject.SetActive(false);
			Set(menu, "crosshair", new GameObject("Crosshair"));
			Wire<SelectionSizeOverlay>(menu, "sizeOverlay");
			InventoryBarDescription description = Wire<InventoryBarDescription>(menu, "inventoryBarDescription");
			Wire<Text>(description, "descriptionText");
			Wire<Image>(description, "descriptionImage");
			description.gameObject.SetActive(false);
			Wire<ChatBox>(menu, "chatBox").gameObject.SetActive(false);
			root.SetActive(true);
			// Starts from a state where every popup is closed, so the first ToggleInventory press
			// opens the inventory rather than closing it.
			menu.TryClosePopups(true);
			void PressFor(EInputKey key) => Press(SavedVariables.Get.GetKey(key));

			PressFor(EInputKey.ToggleInventory);
			Assert.True(inventory.gameObject.activeSelf);
			PressFor(EInputKey.Escape);
			Assert.False(inventory.gameObject.activeSelf);
			PressFor(EInputKey.Inventory3);
			// Inventory3 selects the zero-based index 2, and the selection spot moves to x = -32
			// for it.
			Assert.Equal(2, Inventory.GetSelectionIndex());
			Assert.Equal(-32, spot.transform.localPosition.x);

			// With nothing open, Escape opens the escape menu, under which the game keys rest.
			PressFor(EInputKey.Escape);
			Assert.True(GameSceneManager.IsFirstPersonSceneEscapeMenu);
			// Under the escape menu the inventory key is ignored, so the inventory stays closed.
			PressFor(EInputKey.ToggleInventory);
			Assert.False(inventory.gameObject.activeSelf);
		}
	}
}
