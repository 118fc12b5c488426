/*
 * Holds the options for a new world and keeps them in step with the new-world form. OnEnable
 * resets every value and control to its default each time the panel is shown. It also loads a mod
 * state that has no world folder and hands it to the parent menu to display. The form's UI
 * callbacks (SetSeed, SetColonyName and the others) write back into the properties. CanMake gates
 * creation, and GetOptions packs the values into NewWorldOptions. GetOptions also returns a
 * callback that saves the mod state under the chosen world name once the world exists.
 */
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.Localization;
using Shared.Options;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class GenerateWorldSettingsBehaviour : MonoBehaviour
{
	public SingleplayerMenu _ParentMenu;

	public int Seed { get; set; }
	public string WorldName { get; set; }
	public byte DayMonsters { get; set; }
	public byte NightMonsters { get; set; }

	public bool UseHappiness { get; set; }
	public InputField _SeedField;
	public RectTransform _ModMenuParent;
	public InputField _WorldNameField;
	public Dropdown _DayMonstersDropdown;
	public Dropdown _NightMonstersDropdown;
	public Toggle _UseHappinessToggle;

	private ModLoader.ModLoadingState ModState;

	private void OnEnable()
	{
		// Unity's integer Random.Range excludes its upper bound, so the seed falls in 1001 to
		// int.MaxValue - 1.
		Seed = UnityEngine.Random.Range(1001, int.MaxValue);
		WorldName = null;
		DayMonsters = 0;
		NightMonsters = 2;
		UseHappiness = true;

		_SeedField.text = Seed.ToString();
		_WorldNameField.text = null;
		_DayMonstersDropdown.value = DayMonsters;
		_NightMonstersDropdown.value = NightMonsters;
		_UseHappinessToggle.isOn = UseHappiness;

		// .Result blocks until the mod settings are loaded. A null path is passed because the
		// world has no save folder yet.
		ModState = ModLoader.GetModSettings(null, SteamManager.GetWorkshopFolders()).Result;
		_ParentMenu.SpawnModSettings(_ModMenuParent, ModState, true);
	}

	public NewWorldOptions GetOptions(SceneStateMainMenu menuState, ref Action OnCompleteWorldAction)
	{
		// The lambda reads WorldName when it runs, not when GetOptions is called, so a rename
		// between the two calls is picked up.
		OnCompleteWorldAction = () => { ModState.Serialize(WorldName, true); };
		return new NewWorldOptions
		{
			DayMonstersLevel = DayMonsters,
			EnableHappiness = UseHappiness,
			NightMonstersLevel = NightMonsters,
			Seed = Seed,
			WorldName = WorldName,
			WorldType = menuState == SceneStateMainMenu.Singleplayer ? EWorldType.Singleplayer : EWorldType.CoopHosted
		};
	}

	public bool CanMake()
	{
		if (string.IsNullOrWhiteSpace(WorldName)) return false;
		// A world name is rejected if a save folder of that name already exists. For example,
		// "Alpha" fails when gamedata/savegames/Alpha/ is present.
		if (Directory.Exists("gamedata/savegames/" + WorldName + "/")) return false;
		return true;
	}

	public void SerializeModState(string worldName, bool updateVersions)
	{
		ModState.Serialize(worldName, updateVersions);
	}

	public void SetSeed(string val)
	{
		int seedOut;
		// Input that is not an integer, such as "abc", keeps the previous seed and writes it back
		// into the field.
		if (int.TryParse(val, out seedOut))
			Seed = seedOut;
		else
			_SeedField.text = Seed.ToString();
	}

	public void SetColonyName(string name)
	{
		WorldName = name;
	}

	public void SetDayZombies(int index)
	{
		// The dropdown index is stored directly as the monster level, so option order in the
		// dropdown defines the level.
		DayMonsters = (byte)index;
	}

	public void SetNightZombies(int index)
	{
		NightMonsters = (byte)index;
	}

	public void SetEnableHappiness(bool val)
	{
		UseHappiness = val;
	}
}
