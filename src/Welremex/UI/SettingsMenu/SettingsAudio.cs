/*
 * Holds five volume levels in decibels as statics shared by every instance, maps them to and from
 * 0–1 sliders, and moves them between the UI and the saved settings. The slider callbacks only
 * change the statics. Apply writes them into the saved variables and serializes them, while Reload
 * and SetActive read the saved values back and refresh the sliders, which discards any changes not
 * yet applied.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsAudio : MonoBehaviour
    {
        [SerializeField] Slider masterVolume;
        [SerializeField] Slider effectsVolume;
        [SerializeField] Slider ambientVolume;
        [SerializeField] Slider torchVolume;
        [SerializeField] Slider menuVolume;

        static float MasterVolume;
        static float EffectsVolume;
        static float AmbientVolume;
        static float TorchVolume;
        static float MenuVolume;

        /// <summary>
        /// The last instance to run Awake; it lets the static Reload refresh that instance's
        /// sliders.
        /// </summary>
        static SettingsAudio Instance;

        void Awake()
        {
            Instance = this;
        }

        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }
            Reload();
            if (state)
            {
                UpdateUI();
            }
        }

        /// <summary>
        /// Sets every channel to 0 dB, the top of the range, saves, and moves the sliders to 1.
        /// </summary>
        public void Reset()
        {
            MasterVolume = 0;
            EffectsVolume = 0;
            AmbientVolume = 0;
            TorchVolume = 0;
            MenuVolume = 0;
            Apply();
            UpdateUI();
        }

        public void Clear()
        {
            Destroy(gameObject);
        }

        public void InstanceApply()
        {
            Apply();
        }

        void UpdateUI()
        {
            masterVolume.value = TranslateDecibelToSlider(MasterVolume);
            effectsVolume.value = TranslateDecibelToSlider(EffectsVolume);
            ambientVolume.value = TranslateDecibelToSlider(AmbientVolume);
            torchVolume.value = TranslateDecibelToSlider(TorchVolume);
            menuVolume.value = TranslateDecibelToSlider(MenuVolume);
        }

        /// <summary>
        /// Square-root curve from slider to decibels: 0 gives −80 dB, 0.25 gives −40 dB, and 1
        /// gives 0 dB.
        /// </summary>
        static float TranslateSliderToDecibel(float s)
        {
            s = Mathf.Sqrt(Math.Clamp(s, 0, 1));
            return (s * 80f) - 80f;
        }

        /// <summary>
        /// Inverse of the slider curve: −40 dB gives (40 / 80)² = 0.25, and values outside −80..0
        /// are clamped first.
        /// </summary>
        static float TranslateDecibelToSlider(float d)
        {
            d = ((Math.Clamp(d, -80f, 0f) + 80f) / 80f);
            return d * d;
        }

        public void SetMenuVolume(float f)
        {
            MenuVolume = TranslateSliderToDecibel(f);
        }

        public void SetMasterVolume(float f)
        {
            MasterVolume = TranslateSliderToDecibel(f);
        }

        public void SetEffectsVolume(float f)
        {
            EffectsVolume = TranslateSliderToDecibel(f);
        }

        public void SetAmbientVolume(float f)
        {
            AmbientVolume = TranslateSliderToDecibel(f);
        }

        public void SetTorchVolume(float f)
        {
            TorchVolume = TranslateSliderToDecibel(f);
        }

        public static void Reload()
        {
            var temp = SavedVariables.Reload();
            MasterVolume = temp.MasterVolume;
            EffectsVolume = temp.EffectsVolume;
            AmbientVolume = temp.AmbientVolume;
            TorchVolume = temp.TorchVolume;
            MenuVolume = temp.MenuVolume;
            if (Instance != null)
            {
                Instance.UpdateUI();
            }
        }

        public static void Apply()
        {
            SavedVariables.Variables temp = SavedVariables.Get;
            temp.MasterVolume = MasterVolume;
            temp.EffectsVolume = EffectsVolume;
            temp.AmbientVolume = AmbientVolume;
            temp.TorchVolume = TorchVolume;
            temp.MenuVolume = MenuVolume;
            // VolumeVersion goes up on every Apply, even when no value changed.
            temp.VolumeVersion++;
            temp.Serialize();
        }
    }
}
