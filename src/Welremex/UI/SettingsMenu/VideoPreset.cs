/*
 * Presents seven video presets plus a leading custom entry in a dropdown. Each frame, Update
 * compares the active settings with every preset and selects the first match, or custom when none
 * match, so edits made through the other settings controls switch this dropdown to custom. Set
 * replaces the active settings with the chosen preset, offset by one for the custom entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI.Localization;

namespace Welremex.UI.SettingsMenu
{
	public class VideoPreset : MonoBehaviour
	{
		/// <summary>
		/// The order must match the labels added in Start after the custom label: list index i is
		/// dropdown index i + 1.
		/// </summary>
		static List<SettingsVideo.SettingsCombination> Presets = new List<SettingsVideo.SettingsCombination>{
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Maximum),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryHigh),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.High),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Medium),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Low),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryLow),
			new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Minimum)
		};

		private Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();

			data.Clear();
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitycustom")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymaximum")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityverylow")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityminimum")));
			setting.options = data;
		}
		private void Update()
		{
			int currentIndex = MatchExistingToIndex();
			if(setting.value != currentIndex)
			{
				setting.value = currentIndex;
			}
		}
		public void Set(int value)
		{
			// Picking custom (index 0) changes nothing, and on the next Update the dropdown moves
			// back to whatever preset the active settings match.
			if(value != 0)
			{
				SettingsVideo.ActiveSettings = Presets[value - 1];
			}
		}

		/// <summary>
		/// Returns the dropdown index of the first preset equal to the active settings, so a match
		/// at list position 2 (High) gives 3. With no match it returns 0 for custom. Matching
		/// depends on the Equals implementation of the preset type.
		/// </summary>
		private static int MatchExistingToIndex()
		{
			for (int i = 0; i < Presets.Count; i++)
			{
				if(Presets[i].Equals(SettingsVideo.ActiveSettings))
				{
					return i + 1;
				}
			}
			return 0;
		}

		List<UnityEngine.UI.Dropdown.OptionData> data = new List<UnityEngine.UI.Dropdown.OptionData>();

	}
}
