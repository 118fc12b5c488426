/*
 * Sets a Text or TextMeshPro component to the translation of KeyPhrase on Awake, on SetPhrase, and
 * whenever LocaleVersion changes. For TextMeshPro, a coroutine checks after the frame whether the
 * font has each character. For any character it lacks, operating-system fonts that contain it are
 * added as fallbacks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
	public class LocalizedText : MonoBehaviour
	{
		public string KeyPhrase;
		public bool UseNorse;

		private int appliedLocaleVersion = -1;

		/// <summary>
		/// Shared across all instances, this records every character checked, not only missing
		/// ones, so each character is tested at most once per run.
		/// </summary>
		private static HashSet<char> PreviousMissingCharacters;
		private static List<TMP_FontAsset> Fonts;

		public void SetPhrase(string phrase)
		{
			KeyPhrase = phrase;
			UpdateTranslation();	
		}

		void Awake() {
			UpdateTranslation();
		}

		void Update() {
			if (appliedLocaleVersion != SavedVariables.Get.LocaleVersion) {
				appliedLocaleVersion = SavedVariables.Get.LocaleVersion;
				UpdateTranslation();
			}
		}

		void UpdateTranslation() {
			// Skipped while GameManager is absent, since the fonts come from it. The text is then
			// set only on a later SetPhrase or locale version change.
			if (string.IsNullOrEmpty(KeyPhrase) || GameManager.Instance == null) {
				return;
			}
			string trans = Locale.GetTranslation(KeyPhrase);
			bool useNorse = UseNorse;
			if (UseNorse)
			{
				//The norse font only covers characters up to 255.
				for (int i = 0; i < trans.Length; i++)
				{
					// A single character above 255 switches the whole text to the sans font.
					if (trans[i] > 255)
					{
						useNorse = false;
						break;
					}
				}
			}
			Text unityText = GetComponent<Text>();
			if (unityText != null) {
				unityText.font = useNorse ? GameManager.Instance.NorseFont : GameManager.Instance.AverageSansFont;
				unityText.text = trans;
			} else {
				TextMeshProUGUI tmpro = GetComponent<TextMeshProUGUI>();
				if (tmpro != null) {
					tmpro.font = useNorse ? GameManager.Instance.NorseFontTMP : GameManager.Instance.AverageSansTMP;
					tmpro.text = trans;
					StartCoroutine(VerifyContainsCharacters(tmpro.font, trans));
				}
			}
		}

		IEnumerator VerifyContainsCharacters(TMP_FontAsset font, string text)
		{
			// Waits until the end of the frame in which the text was set.
			yield return new WaitForEndOfFrame();

			PreviousMissingCharacters ??= new HashSet<char>();

			for (int i = 0; i < text.Length; i++)
			{
				if (PreviousMissingCharacters.Add(text[i]) && !font.HasCharacter(text[i], true))
				{
					AddCharacterUsingFallback(text[i], font);
				}
			}
		}

		static void AddCharacterUsingFallback(char c, TMP_FontAsset font)
		{
			// Built lazily and only once: one dynamic-atlas font asset per OS font path, reused
			// for all later lookups.
			Fonts ??= Font.GetPathsToOSFonts().Select(str =>
			{
				var asset = TMP_FontAsset.CreateFontAsset(new Font(str), 32, 3, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 512, 512, AtlasPopulationMode.Dynamic);
				asset.name = str;
				return asset;
			}).ToList();

			string s = c.ToString();
			int foundCount = 0;
			for (int i = 0; i < Fonts.Count; i++)
			{
				// Every OS font that can supply the character is added as a fallback, not just the
				// first, skipping fonts already listed.
				if (Fonts[i].TryAddCharacters(s, out _, false))
				{
					Log.WriteWarning($"Missing char [{c}] from font {font.name}; found in {Fonts[i].name}");
					font.fallbackFontAssetTable ??= new List<TMP_FontAsset>();
					if (!font.fallbackFontAssetTable.Contains(Fonts[i]))
					{
						font.fallbackFontAssetTable.Add(Fonts[i]);
					}
					foundCount++;
				}
			}

			if (foundCount == 0)
			{
				Log.WriteWarning($"Couldn't find char [{c}] in any OS font");
			}
		}
	}
}
