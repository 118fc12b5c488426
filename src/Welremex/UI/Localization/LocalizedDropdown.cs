/*
 * Keeps the option labels of a Unity or TextMeshPro dropdown translated. Options holds the keys,
 * and Update rebuilds the labels whenever the saved LocaleVersion differs from the one last
 * applied. Because the applied version starts at -1, the first Update always applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
	public class LocalizedDropdown : MonoBehaviour
	{
		public List<string> Options;

		private int appliedLocaleVersion = -1;

		private void Update()
		{
			if (appliedLocaleVersion == SavedVariables.Get.LocaleVersion)
				return;

			appliedLocaleVersion = SavedVariables.Get.LocaleVersion;

			Dropdown unityDropdown = GetComponent<Dropdown>();
			if (unityDropdown != null)
			{
				List<Dropdown.OptionData> options = new(Options.Count);
				for (int i = 0; i < Options.Count; i++)
				{
					options.Add(new(Locale.GetTranslation(Options[i])));
				}
				unityDropdown.options = options;
			}

			TMP_Dropdown tmpDropdown = GetComponent<TMP_Dropdown>();
			if (tmpDropdown != null)
			{
				tmpDropdown.options = Options.Select(str => new TMP_Dropdown.OptionData(Locale.GetTranslation(str))).ToList();
			}
		}
	}
}
