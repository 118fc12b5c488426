/*
 * Lists the locale files found in gamedata/localization/ in a dropdown and applies the chosen one.
 * The chosen locale and the page instance are static, so Reload and Apply work with or without a
 * shown page. SetActive records the page, and Reload reads the saved locale and refreshes the list
 * and labels. SetIndex picks a locale from the dropdown, and Apply saves only a changed locale and
 * reloads its translations.
 */
using System.Collections.Generic;
using System.Linq;
using Welremex.Helpers;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class SettingsLanguage : MonoBehaviour
	{
		[SerializeField] private Dropdown languages;
		[SerializeField] private Text coverageText;
			
		private List<string> locales;
		private static string chosenLocale;
		private static SettingsLanguage Instance;

		private void LoadLocales()
		{
			if (locales == null)
			{
				IOHelper.CreateDirectoryFromFile("gamedata/localization/");
				// A name like en-US.json becomes en-US. The dropdown options are this list, so
				// dropdown index i selects locales[i] in SetIndex.
				locales = System.IO.Directory.GetFiles("gamedata/localization/", "*-*.json").Select(dir => System.IO.Path.GetFileNameWithoutExtension(dir)).ToList();
				languages.ClearOptions();
				languages.AddOptions(locales);
			}
		}
		public void SetActive(bool state)
		{
			Instance = this;
			if (this.gameObject.activeSelf != state)
				this.gameObject.SetActive(state);
			Reload();
		}

		public void ResetButton()
		{
			chosenLocale = "en-US";
			Apply();
			UpdateUI();
		}

		public void Clear()
		{
			Object.Destroy(this.gameObject);
		}

		public void InstanceApply()
		{
			Apply();
		}

		public void SetIndex(int i)
		{
			chosenLocale = locales[i];
		}

		private void UpdateUI()
		{
			// Falls back to the first entry when the chosen locale is not in the list.
			int idx = 0;
			for (int i = 0; i < locales.Count; i++)
			{
				if (locales[i] == chosenLocale)
				{
					idx = i;
					break;
				}
			}
			languages.value = idx;
			coverageText.text = string.Format(Locale.GetTranslation("settingsmenu.languagemenu.coverage"), Locale.Coverage);
		}

		public static void Reload() 
		{
			chosenLocale = SavedVariables.Reload().Localization;
			if (Instance != null)
			{
				Instance.LoadLocales();
				Instance.UpdateUI();
			}
		}

		public static void Apply() 
		{
			SavedVariables.Variables variables = SavedVariables.Get;

			// An unchanged locale skips the refresh, the version bump and the save.
			if (variables.Localization != chosenLocale)
            {
				Log.Write("Set locale to {0}", chosenLocale);
				variables.Localization = chosenLocale;
				variables.LocaleVersion += 1;
                if (ClientWrapper.IsAlive)
                {
                    Locale.RefreshLocaleFromServer();
                }
                else
                {
					Locale.RefreshLocaleFromDisk();
				}
				variables.Serialize();
				// The page is refreshed only when one has been shown and not destroyed.
				if (Instance != null)
					Instance.UpdateUI();
			}
        }
    }
}
