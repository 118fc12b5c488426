/*
 * Fills a dropdown with three localized labels, high, medium and low, and binds it to the shader
 * quality enum by casting between the index and the enum. The label order must therefore match the
 * enum's numeric values.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Welremex.UI.Localization;

namespace Welremex.UI.SettingsMenu
{
	public class VideoShaderQuality : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();

			data.Clear();
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new UnityEngine.UI.Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}
		private void Update()
		{
			// The dropdown is assigned only on mismatch, so a user pick that Set has already
			// stored is not overwritten.
			if(setting.value != (int)SettingsVideo.ActiveSettings.ShaderQuality)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.ShaderQuality;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.ShaderQuality = (SettingsVideo.EShaderQuality)value;
		}

		List<UnityEngine.UI.Dropdown.OptionData> data = new List<UnityEngine.UI.Dropdown.OptionData>();
	}
}
