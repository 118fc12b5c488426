using System.Collections.Generic;
using Shared;
using Shared.Options;
using UnityEngine;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.SettingsMenu;

/// <summary>
/// The player's own preferences, kept as JSON in the client settings save file. A missing file
/// gives the defaults; nothing is written until a page or menu calls Serialize.
/// </summary>
public static class SavedVariables
{
	private const string SavePath = "gamedata/savegames/client.json";

	private static Variables variables;

	/// <summary>
	/// The loaded preferences; the file is read on first use.
	/// </summary>
	public static Variables Get => variables ?? Reload();

	/// <summary>
	/// Rereads the file, dropping any change that was not serialized.
	/// </summary>
	public static Variables Reload()
	{
		variables = JSONHelper.Deserialize<Variables>(SavePath) ?? new Variables();
		return variables;
	}

	public class SavedHostingCollection
	{
		public HostingSettingsData Singleplayer;
		public Dictionary<string, HostingSettingsData> Worlds;
	}

	public class Variables
	{
		/// <summary>
		/// The bindings a fresh install uses, in the order the key mapping page lists them.
		/// </summary>
		public static readonly Dictionary<EInputKey, KeyCode> DefaultKeyBindings = new Dictionary<EInputKey, KeyCode>()
		{
			{ EInputKey.PrimaryAction, KeyCode.Mouse0 },
			{ EInputKey.SecondaryAction, KeyCode.Mouse1 },
			{ EInputKey.RotateObject, KeyCode.R },
			{ EInputKey.Escape, KeyCode.Escape },
			{ EInputKey.ToggleInventory, KeyCode.E },
			{ EInputKey.ToggleChat, KeyCode.Return },
			{ EInputKey.ToggleLight, KeyCode.F },
			{ EInputKey.ToggleColonyTab, KeyCode.Tab },
			{ EInputKey.MoveForward, KeyCode.W },
			{ EInputKey.MoveLeft, KeyCode.A },
			{ EInputKey.MoveBack, KeyCode.S },
			{ EInputKey.MoveRight, KeyCode.D },
			{ EInputKey.Jump, KeyCode.Space },
			{ EInputKey.Sprint, KeyCode.LeftShift },
			{ EInputKey.Crouch, KeyCode.LeftControl },
			{ EInputKey.Inventory1, KeyCode.Alpha1 },
			{ EInputKey.Inventory2, KeyCode.Alpha2 },
			{ EInputKey.Inventory3, KeyCode.Alpha3 },
			{ EInputKey.Inventory4, KeyCode.Alpha4 },
			{ EInputKey.Inventory5, KeyCode.Alpha5 },
			{ EInputKey.Inventory6, KeyCode.Alpha6 },
			{ EInputKey.Inventory7, KeyCode.Alpha7 },
			{ EInputKey.Inventory8, KeyCode.Alpha8 },
			{ EInputKey.Inventory9, KeyCode.Alpha9 },
			{ EInputKey.Inventory0, KeyCode.Alpha0 },
			{ EInputKey.StackCrafting, KeyCode.LeftShift },
			{ EInputKey.InventoryQuickMove, KeyCode.LeftShift },
			{ EInputKey.PlaceMultipleAreas, KeyCode.LeftShift },
			{ EInputKey.ToggleQuickStartPopup, KeyCode.F1 },
			{ EInputKey.TakeScreenshot, KeyCode.F2 },
			{ EInputKey.ToggleFlight, KeyCode.V },
			{ EInputKey.FlyFast, KeyCode.LeftShift },
			{ EInputKey.FlySlow, KeyCode.LeftAlt },
			{ EInputKey.FlyUp, KeyCode.Space },
			{ EInputKey.FlyDown, KeyCode.LeftControl },
			{ EInputKey.ToggleInterface, KeyCode.F3 },
			{ EInputKey.ToggleStats, KeyCode.F4 },
			{ EInputKey.ToggleDevMenu, KeyCode.F5 },
			{ EInputKey.IncreaseFieldOfView, KeyCode.KeypadPlus },
			{ EInputKey.DecreaseFieldOfView, KeyCode.KeypadMinus },
			{ EInputKey.ResetFieldOfView, KeyCode.KeypadMultiply },
			{ EInputKey.ToggleAutoFocus, KeyCode.F6 },
			{ EInputKey.ToggleExtraSmoothMouse, KeyCode.F7 },
			{ EInputKey.ToggleFocusPoint, KeyCode.F9 },
			{ EInputKey.ToggleDevConsole, KeyCode.BackQuote },
		};

		public string Localization = "en-US";
		public int LocaleVersion;

		/// <summary>
		/// Volumes in dB, from -80 (silent) to 0 (full).
		/// </summary>
		public float MasterVolume;
		public float EffectsVolume;
		public float AmbientVolume;
		public float TorchVolume;
		public float MenuVolume;
		public int VolumeVersion;

		/// <summary>
		/// A negative sensitivity inverts that axis.
		/// </summary>
		public float MouseSensitivityX = 1f;
		public float MouseSensitivityY = 1f;
		public float MouseSmoothingX = 0.1f;
		public float MouseSmoothingY = 0.1f;
		public bool MouseSmoothingOn;
		public bool MouseSensitivityLockAxes = true;
		public bool MouseSmoothingLockAxes = true;
		public bool EnableAdvancedFunctionKeys;

		public bool FullScreen;
		public int ResolutionX = 1920;
		public int ResolutionY = 1080;
		public int RefreshRate = 60;
		public int VSync = 1;
		public int FieldOfView = 75;

		/// <summary>
		/// Draw distance in blocks (128, 256, 512 or 1024); the enum settings below hold the
		/// ordinals of SettingsVideo's enums.
		/// </summary>
		public int DrawDistance;
		public bool ParticleEffects;
		public bool AnisotropicFiltering;
		public int ShaderQuality;
		public int SunShadowQuality;
		public int SunShadowDistance;
		public bool LightScattering;
		public bool DepthOfField;
		public bool AmbientOcclusion;
		public bool EyeAdaptation;
		public bool Bloom;
		public SettingsVideo.EAntiAliasingType AntiAliasing;
		public int Ragdoll;
		public int TextureQuality;
		public int TorchClosePassOptimizationCount = 16;

		public int ChatboxCapacity = 200;
		public float ChatboxAutoOpenAlpha = 0.35f;
		public float ChatboxManualOpenAlpha = 0.7f;

		public SavedHostingCollection SavedHostingSettings;

		/// <summary>
		/// Only the keys the player rebound; every other key uses its default.
		/// </summary>
		public Dictionary<EInputKey, KeyCode> KeyBindings = new Dictionary<EInputKey, KeyCode>();

		public Variables()
		{
			// The video settings start at the medium preset.
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Medium).Export(this);
		}

		public KeyCode GetKey(EInputKey key)
		{
			return KeyBindings.TryGetValue(key, out KeyCode code) ? code : DefaultKeyBindings.GetValueOrDefault(key);
		}

		public void SetKey(EInputKey key, KeyCode code)
		{
			KeyBindings[key] = code;
		}

		public void ResetKey(EInputKey key)
		{
			KeyBindings.Remove(key);
		}

		public void ResetAllKeys()
		{
			KeyBindings.Clear();
		}

		public bool AreAdvancedFunctionKeysEnabled()
		{
			return EnableAdvancedFunctionKeys;
		}

		/// <summary>
		/// The texture quality entry of client.json for the chosen quality.
		/// </summary>
		public GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription GetTextureQuality()
		{
			return GameManager.Instance.ClientSettings.AdvancedVideo.TextureQualities[TextureQuality];
		}

		public void Serialize()
		{
			IOHelper.CreateDirectoryFromFile(SavePath);
			JSONHelper.Serialize(SavePath, this);
		}
	}
}
