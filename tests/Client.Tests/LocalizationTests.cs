/*
 * Checks that the language settings page lists the locale files found on disk, switches Locale's
 * lookups to the chosen file with per-key fallback to en-US, shows that file's coverage and saves
 * the choice, and that resetting returns to en-US.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI.Localization;
using Welremex.UI.SettingsMenu;
using Xunit;

namespace Client.Tests
{
	public class LocalizationTests : TempDirectoryTest
	{
		[Fact]
		public void LanguagePageSwitchesBetweenLocaleFiles()
		{
			Directory.CreateDirectory("gamedata/localization");
			// Only en-US defines the coverage format, so after the switch to de-DE the text is
			// expected to be that format applied to de-DE's 0.5.
			File.WriteAllText("gamedata/localization/en-US.json",
				"{\"coverage\": 1, \"sentences\": {\"menu\": {\"title\": \"Title\", \"quit\": \"Quit\"}, \"settingsmenu\": {\"languagemenu\": {\"coverage\": \"{0:P0}\"}}}}");
			File.WriteAllText("gamedata/localization/de-DE.json",
				"{\"coverage\": 0.5, \"sentences\": {\"menu\": {\"title\": \"Titel\", \"quit\": \"_MISSING_\"}}}");
			new GameObject("Locale").AddComponent<Locale>();
			Locale.RefreshLocaleFromDisk();
			Assert.Equal("Title", Locale.GetTranslation("menu.title"));

			SettingsLanguage page = new GameObject("Language").AddComponent<SettingsLanguage>();
			Dropdown languages = Wire<Dropdown>(page, "languages");
			Text coverage = Wire<Text>(page, "coverageText");
			page.SetActive(true);
			// The German option is found by its text, so the test holds whatever order the files
			// are listed in.
			int german = languages.options.FindIndex(option => option.text == "de-DE");
			Assert.True(german >= 0);

			page.SetIndex(german);
			page.InstanceApply();
			Assert.Equal("Titel", Locale.GetTranslation("menu.title"));
			// A key the locale marks missing comes from en-US.
			Assert.Equal("Quit", Locale.GetTranslation("menu.quit"));
			Assert.Equal(german, languages.value);
			Assert.Equal(string.Format("{0:P0}", 0.5), coverage.text);
			// Reload reads the settings again, so this checks the stored choice, not only the live
			// one.
			Assert.Equal("de-DE", SavedVariables.Reload().Localization);

			page.ResetButton();
			Assert.Equal("Title", Locale.GetTranslation("menu.title"));
			Assert.Equal("en-US", SavedVariables.Reload().Localization);
		}
	}
}
