using Shared;
using UnityEngine;
using UnityEngine.StandIn;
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
			InputManager.RegisterKeyDown(EInputKey.ToggleInterface, () => fired++);
			SavedVariables.Get.SetKey(EInputKey.ToggleInterface, KeyCode.K);
			void Press(KeyCode key)
			{
				Engine.SetKey(key, true);
				InputManager.Update();
				Engine.SetKey(key, false);
				Engine.Step();
			}

			CursorWrapper.Lock();
			Press(KeyCode.F3);
			Press(KeyCode.K);
			Assert.Equal(1, fired);

			// A free cursor means a game menu is open.
			CursorWrapper.Unlock();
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
			Assert.False(GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_MAIN, GameSceneManager.SCENES_TO_LOAD_TO_MAIN));
			Engine.Step();
			Engine.Step();
			Assert.True(GameSceneManager.IsConnectingScreen);
			Assert.False(GameSceneManager.IsSplashOrMainMenu);

			// As the connecting screen does once connected: the game replaces it.
			bool unloaded = true;
			GameSceneManager.TryLoadSceneHelper(EScene.FirstPerson, op => unloaded = GameSceneManager.TryUnloadSceneHelper(EScene.ConnectingScreen, null, true), true);
			for (int i = 0; i < 3; i++)
			{
				Engine.Step();
			}
			Assert.True(GameSceneManager.IsFirstPersonSceneLoaded);
			Assert.False(GameSceneManager.IsConnectingScreen);
			Assert.False(unloaded);
		}
	}
}
