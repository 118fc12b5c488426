/*
 * Shows draw distance as four localized quality labels and maps between the dropdown index and the
 * stored distance. Update converts the current index to a distance and, when it differs from the
 * stored one, moves the dropdown to the index for the stored distance. Set stores the distance for
 * the picked index.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Welremex.UI.Localization;

namespace Welremex.UI.SettingsMenu
{
	public class VideoDrawDistance : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();

			data.Clear();
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}
		private void Update()
		{
			// Comparing in distance units rather than indices lets both mapping functions absorb
			// unknown values.
			if(IndexToValue(setting.value) != SettingsVideo.ActiveSettings.DrawDistance)
			{
				setting.value = ValueToIndex(SettingsVideo.ActiveSettings.DrawDistance);
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.DrawDistance = IndexToValue(value);
		}

		/// <summary>
		/// Indices 0 to 3 map to 1024, 512, 256 and 128; any other index, such as -1, falls back to
		/// 256, the medium entry.
		/// </summary>
		private static int IndexToValue(int index)
		{
			switch (index)
			{
				case 0:
				return 1024;
				case 1:
				return 512;
				case 3:
				return 128;
				case 2:
				default:
				return 256;
			}
		}

		/// <summary>
		/// This is the inverse of IndexToValue, so a stored distance outside the four known values,
		/// such as 300, is displayed as index 0, the very high entry.
		/// </summary>
		private static int ValueToIndex(int value)
		{
			switch (value)
			{
				case 512:
				return 1;
				case 256:
				return 2;
				case 128:
				return 3;
				case 1024:
				default:
				return 0;
			}
		}

		List<UnityEngine.UI.Dropdown.OptionData> data = new List<UnityEngine.UI.Dropdown.OptionData>();
	}
}
