using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Shared;
using StandardAssets.Characters.Physics;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex.UI.SettingsMenu;
using Xunit;

namespace Client.Tests
{
	/// <summary>
	/// Runs each test in its own empty working directory, as the program runs in its install folder.
	/// </summary>
	public abstract class TempDirectoryTest : IDisposable
	{
		private readonly string previousDirectory = Environment.CurrentDirectory;
		private readonly string directory = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Each test starts as the program does: the engine reset, and the client's statics that
		/// earlier tests may have left (a scene change in progress, a connection, a world, Steam,
		/// the slots, a queued quit or connection) back as they are at its start.
		/// </summary>
		protected TempDirectoryTest()
		{
			Directory.CreateDirectory(directory);
			Environment.CurrentDirectory = directory;
			UnityEngine.StandIn.Engine.Reset();
			ThreadManager.SetMainThread();
			ThreadManager.Clear();
			SetStatic(typeof(GameSceneManager), "pendingOperations", 0);
			ClientWrapper.Release();
			// Dropped, not disposed: the chunk thread may still be filling the last test's world.
			GameManager.WorldContext = default(WorldContext);
			SteamManager.Disable();
			foreach (string field in new[] { "DataReady", "IsDirty", "IsUploading" })
			{
				SetStatic(typeof(SteamManager.StatsManager), field, false);
			}
			for (int i = 0; i < Inventory.SlotCount; i++)
			{
				Inventory.SetAt(i, InventoryItem.Empty);
			}
			SetStatic(typeof(Inventory), "selectionIndex", 0);
			SetStatic(typeof(Welremex.Application), "isQuitQueued", false);
			InputManager.FlyingSpeedQuickLast = InputManager.FlyingSpeedSlowLast = -1f;
			// What the menus queue for the connecting screen.
			GameManager.QueuedServerIP = null;
			GameManager.QueuedServerID = 0;
			GameManager.QueuedNewOptions = null;
			GameManager.QueuedLoadOptions = null;
			GameManager.QueuedWorkshopOptions = null;
			GameManager.QueuedHostOptions = null;
			GameManager.QueuedPassword = null;
			// What the server's messages and the in-game scene set.
			PlayerController.AllowsFlight = false;
			ServerProvidedSettings.Instance = new ServerProvidedSettings();
			ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.OnLoad = null;
			CursorWrapper.Unlock();
			SavedVariables.Reload();
		}

		static void SetStatic(Type type, string field, object value)
		{
			type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}

		public virtual void Dispose()
		{
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(directory, true);
		}

		/// <summary>
		/// The program back at its main menu, as a connection finds it: the mod callbacks made and
		/// run, a GameManager whose messages the test calls, and no item types.
		/// </summary>
		protected static void StartGame(GameManager.ClientSettingsData settings = null)
		{
			ModLoader.Callbacks.Create();
			ModLoader.Initialize();
			ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
			GameManager manager = GameManager.Instance = new GameObject("GameManager").AddComponent<GameManager>();
			manager.enabled = false;
			manager.ClientSettings = settings ?? new GameManager.ClientSettingsData { AdvancedVideo = new GameManager.ClientSettingsData.AdvancedVideoSettings() };
			ItemTypes.Reset();
			ItemTypes._TypeByUShort = new Dictionary<ushort, ItemTypes.ItemType>();
		}

		/// <summary>
		/// Starts the chunk thread as the program's start does, once for the whole run.
		/// </summary>
		protected static void StartChunkManager()
		{
			if (typeof(ChunkManager).GetField("ProcessingThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
			{
				ChunkManager.Initialize();
			}
		}

		/// <summary>
		/// A UI object under the parent, as a scene holds one.
		/// </summary>
		protected static GameObject Child(GameObject parent, string name)
		{
			GameObject child = new GameObject(name, typeof(RectTransform));
			child.transform.SetParent(parent.transform, false);
			return child;
		}

		/// <summary>
		/// The in-game scene's player: its body with the camera under it, the character controller
		/// and the collider.
		/// </summary>
		protected static PlayerBody MakePlayer()
		{
			GameObject player = new GameObject("Player");
			PlayerBody body = player.AddComponent<PlayerBody>();
			body.CameraObject = new GameObject("Camera").transform;
			body.CameraObject.SetParent(player.transform, false);
			body.CharController = player.AddComponent<OpenCharacterController>();
			body.CharCollider = player.AddComponent<CapsuleCollider>();
			return body;
		}

		/// <summary>
		/// A key pressed for one frame, with InputManager's part of the frame.
		/// </summary>
		protected static void Press(KeyCode key)
		{
			Engine.SetKey(key, true);
			InputManager.Update();
			Engine.SetKey(key, false);
			Engine.Step();
		}

		/// <summary>
		/// The errors and exceptions logged from now on (Unity messages log what they throw). The next
		/// Engine.Reset drops the handler.
		/// </summary>
		protected static List<string> LoggedErrors()
		{
			List<string> errors = new List<string>();
			UnityEngine.Application.logMessageReceived += (message, stackTrace, type) =>
			{
				if (type == LogType.Exception || type == LogType.Error)
					errors.Add(message);
			};
			return errors;
		}

		/// <summary>
		/// Sets the named field that the scene sets.
		/// </summary>
		protected static void Set(object target, string field, object value)
		{
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
		}

		/// <summary>
		/// Gives a page the control its scene wires into the named field.
		/// </summary>
		protected static T Wire<T>(MonoBehaviour page, string field) where T : Component
		{
			T control = new GameObject(field).AddComponent<T>();
			Set(page, field, control);
			return control;
		}
	}

	public class SettingsTests : TempDirectoryTest
	{
		[Fact]
		public void MousePageAppliesToTheSaveFile()
		{
			SettingsGameplayMouse page = new GameObject("Mouse").AddComponent<SettingsGameplayMouse>();
			Slider sensitivityX = Wire<Slider>(page, "uiMouseSensitivityX");
			Slider sensitivityY = Wire<Slider>(page, "uiMouseSensitivityY");
			Toggle invertX = Wire<Toggle>(page, "uiMouseSensitivityInvertX");
			Wire<Toggle>(page, "uiMouseSensitivityLockAxes");
			Wire<Toggle>(page, "uiMouseSensitivityInvertY");
			Wire<Slider>(page, "uiMouseSmoothingX");
			Wire<Slider>(page, "uiMouseSmoothingY");
			Wire<Toggle>(page, "uiMouseSmoothingOn");
			Wire<Toggle>(page, "uiMouseSmoothingLockAxes");
			Wire<Toggle>(page, "DeveloperButtonsToggle");

			// The scene wires the controls to the page's handlers.
			sensitivityX.onValueChanged.AddListener(page.SetMouseSensitivityX);
			sensitivityY.onValueChanged.AddListener(page.SetMouseSensitivityY);
			invertX.onValueChanged.AddListener(page.SetMouseInvertX);

			// No save file yet: the page shows the defaults.
			page.SetActive(true);
			Assert.Equal(1f, sensitivityX.value);

			// Axes are locked by default, so X drives Y; inverting X changes only its sign.
			sensitivityX.value = 0.5f;
			invertX.isOn = true;
			page.Apply();
			Assert.True(File.Exists("gamedata/savegames/client.json"));

			SavedVariables.Variables saved = SavedVariables.Reload();
			Assert.Equal(-0.25f, saved.MouseSensitivityX);
			Assert.Equal(0.25f, saved.MouseSensitivityY);

			sensitivityX.value = 0f;
			page.SetActive(true);
			Assert.Equal(0.5f, sensitivityX.value, 4);
			Assert.Equal(0.5f, sensitivityY.value, 4);
			Assert.True(invertX.isOn);
		}

		[Fact]
		public void UnappliedAudioEditsAreDiscarded()
		{
			SettingsAudio page = new GameObject("Audio").AddComponent<SettingsAudio>();
			foreach (string field in new[] { "masterVolume", "effectsVolume", "ambientVolume", "torchVolume", "menuVolume" })
			{
				Wire<Slider>(page, field);
			}
			page.SetActive(true);
			page.SetMasterVolume(0.25f);
			page.InstanceApply();
			// Hiding the page rereads the file, so this edit never reaches the next apply.
			page.SetEffectsVolume(0f);
			page.SetActive(false);
			page.InstanceApply();

			SavedVariables.Variables saved = SavedVariables.Reload();
			Assert.Equal(-40f, saved.MasterVolume, 3);
			Assert.Equal(0f, saved.EffectsVolume);
			Assert.Equal(2, saved.VolumeVersion);
		}

		[Fact]
		public void KeyMappingPageSavesRebindsAndResets()
		{
			SettingsGameplayKeyMapping page = new GameObject("Keys").AddComponent<SettingsGameplayKeyMapping>();
			RectTransform list = Wire<RectTransform>(page, "uiListParent");
			SettingsGameplayKey row = new GameObject("Row").AddComponent<SettingsGameplayKey>();
			Wire<Text>(row, "uiKeyDescription");
			Wire<Text>(row, "uiKeySetText");
			Set(page, "uiPrototypeKey", row);

			page.SetActive(true);
			// Without the advanced function keys each bound key has its row, hotbar keys 1-8 too.
			Assert.Equal(SavedVariables.Variables.DefaultKeyBindings.Count, list.childCount);
			// What a row does once a key is pressed for its action.
			SavedVariables.Get.SetKey(EInputKey.Jump, KeyCode.J);
			page.SetActive(false);
			Assert.Equal(KeyCode.J, SavedVariables.Reload().GetKey(EInputKey.Jump));

			page.SetActive(true);
			page.OnResetButton();
			page.SetActive(false);
			Assert.Equal(KeyCode.Space, SavedVariables.Reload().GetKey(EInputKey.Jump));
		}
	}
}
