/*
 * Holds the video settings and applies them to the running game. The static ActiveSettings
 * combination is the working copy. Reload fills it and the static screen fields from saved
 * variables, and the page and the per-option toggle components edit it. Apply saves it, then
 * pushes it into the main camera, QualitySettings, the scattering and post-processing components
 * and the sky. A preset builds a whole combination from one quality level, and Update keeps the
 * texture dropdown in step with the shared copy.
 */
using System;
using Welremex.UI.DevMenu;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class SettingsVideo : MonoBehaviour
	{
		/// <summary>
		/// A value type held in the static ActiveSettings field. Other components change its fields
		/// in place through that field, and Import and Export copy it to and from saved variables.
		/// </summary>
		public struct SettingsCombination
		{
			public int DrawDistance;
			public bool ParticleEffects;
			public bool AnisotropicFiltering;
			public EShaderQuality ShaderQuality;
			public ESunShadowQuality SunShadowQuality;
			public ESunShadowQuality SunShadowDistance;
			public bool LightScattering;
			public bool DepthOfField;
			public bool AmbientOcclusion;
			public bool EyeAdaptation;
			public bool Bloom;
			public EAntiAliasingType AntiAliasing;
			public ERagdoll Ragdoll;
			public ETextureQuality TextureQuality;

            /// <summary>
            /// Order matters: the constructor compares presets with &gt;=, so each later entry is a
            /// higher quality. Custom is the lowest and gets none of the threshold features.
            /// </summary>
            public enum EPreset
            {
                Custom,
                Minimum,
                VeryLow,
                Low,
                Medium,
                High,
                VeryHigh,
                Maximum
            }

            /// <summary>
            /// Boolean features switch on at a threshold, and the rest come from the switch below.
            /// For High, anisotropic filtering, scattering, ambient occlusion, eye adaptation,
            /// bloom and TAA are on, depth of field is off, and the draw distance is 512.
            /// </summary>
            public SettingsCombination(EPreset preset)
            {
				AnisotropicFiltering = preset >= EPreset.Low;
				LightScattering = preset >= EPreset.Medium;
				DepthOfField = preset >= EPreset.VeryHigh;
				AmbientOcclusion = preset >= EPreset.Medium;
				EyeAdaptation = preset >= EPreset.Low;
				Bloom = preset >= EPreset.Low;
				ParticleEffects = true;
				if (preset >= EPreset.High)
				{
					AntiAliasing = EAntiAliasingType.TAA;
				}
				else
				{
					AntiAliasing = EAntiAliasingType.None;
				}
				// Low, VeryLow, Minimum, High, VeryHigh and Maximum have their own cases, so
				// Medium and Custom reach the default case wherever it sits in the list.
				switch (preset)
				{
					case EPreset.Maximum:
						DrawDistance = 1024;
						ShaderQuality = EShaderQuality.NormalsHeight;
						SunShadowQuality = ESunShadowQuality.Maximum;
						SunShadowDistance = ESunShadowQuality.Maximum;
						Ragdoll = ERagdoll.High;
						TextureQuality = ETextureQuality.Maximum;
						break;
					case EPreset.VeryHigh:
						DrawDistance = 512;
						ShaderQuality = EShaderQuality.NormalsHeight;
						SunShadowQuality = ESunShadowQuality.Maximum;
						SunShadowDistance = ESunShadowQuality.VeryHigh;
						Ragdoll = ERagdoll.High;
						TextureQuality = ETextureQuality.Maximum;
						break;
					case EPreset.High:
						DrawDistance = 512;
						ShaderQuality = EShaderQuality.NormalsHeight;
						SunShadowQuality = ESunShadowQuality.Maximum;
						SunShadowDistance = ESunShadowQuality.VeryHigh;
						Ragdoll = ERagdoll.Medium;
						TextureQuality = ETextureQuality.High;
						break;
					default:
						DrawDistance = 256;
						ShaderQuality = EShaderQuality.NormalsHeight;
						SunShadowQuality = ESunShadowQuality.VeryHigh;
						SunShadowDistance = ESunShadowQuality.High;
						Ragdoll = ERagdoll.Medium;
						TextureQuality = ETextureQuality.Medium;
						break;
					case EPreset.Low:
						DrawDistance = 256;
						ShaderQuality = EShaderQuality.Normals;
						SunShadowQuality = ESunShadowQuality.Medium;
						SunShadowDistance = ESunShadowQuality.Medium;
						Ragdoll = ERagdoll.Low;
						TextureQuality = ETextureQuality.Low;
						break;
					case EPreset.VeryLow:
						DrawDistance = 128;
						ShaderQuality = EShaderQuality.Normals;
						SunShadowQuality = ESunShadowQuality.Low;
						SunShadowDistance = ESunShadowQuality.Low;
						Ragdoll = ERagdoll.VeryLow;
						TextureQuality = ETextureQuality.Minimum;
						break;
					case EPreset.Minimum:
						DrawDistance = 128;
						ShaderQuality = EShaderQuality.None;
						SunShadowQuality = ESunShadowQuality.Off;
						SunShadowDistance = ESunShadowQuality.Off;
						Ragdoll = ERagdoll.Minimum;
						TextureQuality = ETextureQuality.Minimum;
						break;
				}
			}

			/// <summary>
			/// Saved integers are cast to the enums without a range check, so their meaning depends
			/// on the enum order below.
			/// </summary>
			public void Import(SavedVariables.Variables variables)
			{
				DrawDistance = variables.DrawDistance;
				AmbientOcclusion = variables.AmbientOcclusion;
				EyeAdaptation = variables.EyeAdaptation;
				Bloom = variables.Bloom;
				AnisotropicFiltering = variables.AnisotropicFiltering;
				ParticleEffects = variables.ParticleEffects;
				ShaderQuality = (EShaderQuality)variables.ShaderQuality;
				SunShadowDistance = (ESunShadowQuality)variables.SunShadowDistance;
				SunShadowQuality = (ESunShadowQuality)variables.SunShadowQuality;
				LightScattering = variables.LightScattering;
				AntiAliasing = variables.AntiAliasing;
				DepthOfField = variables.DepthOfField;
				Ragdoll = (ERagdoll)variables.Ragdoll;
				TextureQuality = (ETextureQuality)variables.TextureQuality;
			}

			/// <summary>
			/// Inverse of Import; enums are stored as their integer values.
			/// </summary>
			public void Export(SavedVariables.Variables variables)
			{
				variables.AmbientOcclusion = AmbientOcclusion;
				variables.EyeAdaptation = EyeAdaptation;
				variables.Bloom = Bloom;
				variables.ParticleEffects = ParticleEffects;
				variables.AnisotropicFiltering = AnisotropicFiltering;
				variables.ShaderQuality = (int)ShaderQuality;
				variables.SunShadowDistance = (int)SunShadowDistance;
				variables.SunShadowQuality = (int)SunShadowQuality;
				variables.LightScattering = LightScattering;
				variables.AntiAliasing = AntiAliasing;
				variables.DepthOfField = DepthOfField;
				variables.DrawDistance = DrawDistance;
				variables.Ragdoll = (int)Ragdoll;
				variables.TextureQuality = (int)TextureQuality;
			}
		}

		public enum EAntiAliasingType
		{
			None,
			FXAALow,
			FXAAMedium,
			FXAAHigh,
			TAA
		}

		/// <summary>
		/// These quality enums run from best at 0 to worst, the opposite direction from EPreset.
		/// </summary>
		public enum ERagdoll
		{
			VeryHigh,
			High,
			Medium,
			Low,
			VeryLow,
			Minimum
		}

		public enum EShaderQuality
		{
			NormalsHeight,
			Normals,
			None
		}

		public enum ESunShadowQuality
		{
			Maximum,
			VeryHigh,
			High,
			Medium,
			Low,
			VeryLow,
			Off
		}

		public enum ETextureQuality
		{
			Maximum,
			High,
			Medium,
			Low,
			Minimum
		}

		/// <summary>
		/// Shared working state read and written by the static Reload and Apply, so it outlives any
		/// page instance.
		/// </summary>
		public static SettingsCombination ActiveSettings;
		public static bool FullScreen;
		public static Vector2Int ScreenResolution;
		public static int VSync;
		public static int FieldOfView;
		public Dropdown TextureQualityUI;

		/// <summary>
		/// Pushes the shared texture quality into the dropdown each frame so that changes made
		/// elsewhere appear. It writes only on a mismatch.
		/// </summary>
		void Update()
		{
			if (TextureQualityUI.value != (int)ActiveSettings.TextureQuality)
			{
				TextureQualityUI.value = (int)ActiveSettings.TextureQuality;
			}
		}
		
		/// <summary>
		/// The dropdown index is cast straight to ETextureQuality, so the option order must follow
		/// the enum, with index 0 being Maximum.
		/// </summary>
		public void SetTextureQuality(int idx)
		{
			ActiveSettings.TextureQuality = (ETextureQuality)idx;
		}

		/// <summary>
		/// Showing the page rereads saved settings, which drops changes not yet applied.
		/// </summary>
		public void SetActive(bool state)
		{
			if (this.gameObject.activeSelf != state)
				this.gameObject.SetActive(state);
			if (state)
				Reload();
		}

		public void Clear()
		{
			UnityEngine.Object.Destroy(this.gameObject);
		}

		public void InstanceApply()
		{
			Apply();
		}

		/// <summary>
		/// Full screen comes from the current screen state rather than saved data and is copied
		/// into the variables; everything else comes from saved data.
		/// </summary>
		public static void Reload()
		{
			SavedVariables.Variables variables = SavedVariables.Reload();
			variables.FullScreen = (FullScreen = Screen.fullScreen);
			ScreenResolution.x = variables.ResolutionX;
			ScreenResolution.y = variables.ResolutionY;
			VSync = variables.VSync;
			FieldOfView = variables.FieldOfView;
			ActiveSettings.Import(variables);
		}

		/// <summary>
		/// In full screen the stored resolution is used. In a window the current size is kept, and
		/// only the mode and refresh rate are passed.
		/// </summary>
		public static void ApplyResolution()
		{
			if (FullScreen)
				Screen.SetResolution(ScreenResolution.x, ScreenResolution.y, FullScreen, SavedVariables.Get.RefreshRate);
			else
				Screen.SetResolution(Screen.width, Screen.height, FullScreen, SavedVariables.Get.RefreshRate);
		}

		/// <summary>
		/// Saves first, then applies the settings to the scene. It needs a main camera, since the
		/// camera from Camera.main is used directly below.
		/// </summary>
		public static void Apply()
		{
			Camera camera = Camera.main;
			SavedVariables.Variables variables = SavedVariables.Get;
			variables.FullScreen = FullScreen;
			variables.ResolutionX = ScreenResolution.x;
			variables.ResolutionY = ScreenResolution.y;
			variables.VSync = VSync;
			variables.FieldOfView = FieldOfView;
			ActiveSettings.Export(variables);
			variables.Serialize();

			float fogDensity;
			// Shorter draw distances get denser fog. An unlisted distance logs a warning and gets
			// the density used for 256.
			switch (variables.DrawDistance)
			{
				case 32:
				case 64:
				case 128:
					fogDensity = 0.005f;
					break;
				case 256:
					fogDensity = 0.0035f;
					break;
				case 512:
					fogDensity = 0.0025f;
					break;
				case 1024:
				case 2048:
				case 4096:
				case 8192:
					fogDensity = 0.002f;
					break;
				default:
					Log.WriteWarning("Unexpected draw distance: {0}", variables.DrawDistance);
					fogDensity = 0.0035f;
					break;
			}
			// The far plane is the draw distance times sqrt(3.3), about 1.82; for 512 that is
			// roughly 930.
			camera.farClipPlane = Math.Sqrt(1.1f * variables.DrawDistance * variables.DrawDistance * 3f);
			QualitySettings.anisotropicFiltering = ActiveSettings.AnisotropicFiltering ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable;
			ApplyResolution();
			SetShaderQuality(ActiveSettings.ShaderQuality);
			SetShadowLevels(ActiveSettings.SunShadowDistance, ActiveSettings.SunShadowQuality);
			// While the main menu is loaded, vsync is at least 1, so a saved 0 becomes 1 there; in
			// game the saved value is used.
			QualitySettings.vSyncCount = GameSceneManager.IsMainMenuLoaded ? Math.Max(1, VSync) : VSync;
			camera.fieldOfView = FieldOfView;
			// Scattering and post-processing are optional camera components and are skipped when
			// missing.
			TOD_Scattering scattering = camera.GetComponent<TOD_Scattering>();
			if (scattering != null)
			{
				scattering.enabled = ActiveSettings.LightScattering;
				scattering.GlobalDensity = fogDensity;
			}
			PostProcessingBehaviour postProcessing = camera.GetComponent<PostProcessingBehaviour>();
			if (postProcessing != null)
			{
				// Edits go to a clone of the profile, which is then assigned, so the profile asset
				// the camera started with is left unchanged.
				PostProcessingProfile postProcessingProfile = UnityEngine.Object.Instantiate(postProcessing.profile);
				postProcessingProfile.ambientOcclusion.enabled = ActiveSettings.AmbientOcclusion;
				// The model settings are structs, so each is copied out, changed and assigned
				// back; changing only the copy would not reach the profile.
				AmbientOcclusionModel.Settings ambientOcclusionSettings = postProcessingProfile.ambientOcclusion.settings;
				ambientOcclusionSettings.intensity = GameManager.Instance.ClientSettings.AdvancedVideo.AmbientOcclusionIntensity;
				postProcessingProfile.ambientOcclusion.settings = ambientOcclusionSettings;
				postProcessingProfile.eyeAdaptation.enabled = ActiveSettings.EyeAdaptation;
				postProcessingProfile.bloom.enabled = ActiveSettings.Bloom;
				BloomModel.Settings bloomSettings = postProcessingProfile.bloom.settings;
				BloomModel.BloomSettings bloom = bloomSettings.bloom;
				bloom.intensity = GameManager.Instance.ClientSettings.AdvancedVideo.BloomIntensity;
				bloomSettings.bloom = bloom;
				postProcessingProfile.bloom.settings = bloomSettings;
				postProcessingProfile.depthOfField.enabled = ActiveSettings.DepthOfField;
				// None turns anti-aliasing off. TAA and the three FXAA levels turn it on and pick
				// a method, with the FXAA levels mapping to the performance, default and quality
				// presets.
				if (ActiveSettings.AntiAliasing == EAntiAliasingType.None)
				{
					postProcessingProfile.antialiasing.enabled = false;
				}
				else
				{
					postProcessingProfile.antialiasing.enabled = true;
					AntialiasingModel.Settings antialiasingSettings = postProcessingProfile.antialiasing.settings;
					if (ActiveSettings.AntiAliasing == EAntiAliasingType.TAA)
					{
						antialiasingSettings.method = AntialiasingModel.Method.Taa;
					}
					else
					{
						antialiasingSettings.method = AntialiasingModel.Method.Fxaa;
						AntialiasingModel.FxaaSettings fxaaSettings = antialiasingSettings.fxaaSettings;
						switch (ActiveSettings.AntiAliasing)
						{
							case EAntiAliasingType.FXAALow:
								fxaaSettings.preset = AntialiasingModel.FxaaPreset.ExtremePerformance;
								break;
							case EAntiAliasingType.FXAAMedium:
								fxaaSettings.preset = AntialiasingModel.FxaaPreset.Default;
								break;
							case EAntiAliasingType.FXAAHigh:
								fxaaSettings.preset = AntialiasingModel.FxaaPreset.ExtremeQuality;
								break;
						}
						antialiasingSettings.fxaaSettings = fxaaSettings;
					}
					postProcessingProfile.antialiasing.settings = antialiasingSettings;
				}
				postProcessing.profile = postProcessingProfile;
			}
			// Falls back to a scene search when the sky has no registered instance.
			TOD_Sky sky = TOD_Sky.Instance;
			if (sky == null)
			{
				sky = UnityEngine.Object.FindObjectOfType<TOD_Sky>();
			}
			if (sky != null)
			{
				// Scaled to 5 units inside the far plane, about 925 for a 512 draw distance.
				sky.transform.localScale = Vector3.one * (camera.farClipPlane - 5f);
				// Whenever a sky is found, deferred reflections and sky reflections are turned
				// off.
				GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredReflections, BuiltinShaderMode.Disabled);
				sky.Reflection.Mode = TOD_ReflectionType.None;
			}
		}

		/// <summary>
		/// If either level is Off, both are treated as Off, so the shadow type becomes None even
		/// when the other level asks for shadows.
		/// </summary>
		static void SetShadowLevels(ESunShadowQuality distanceLevel, ESunShadowQuality qualityLevel)
		{
			if (distanceLevel == ESunShadowQuality.Off || qualityLevel == ESunShadowQuality.Off)
			{
				distanceLevel = ESunShadowQuality.Off;
				qualityLevel = ESunShadowQuality.Off;
			}
			// Even Off sets a 32 unit shadow distance, and each step up raises it, up to 445 at
			// Maximum.
			switch (distanceLevel)
			{
				case ESunShadowQuality.Off:
					QualitySettings.shadowDistance = 32f;
					break;
				case ESunShadowQuality.VeryLow:
					QualitySettings.shadowDistance = 52f;
					break;
				case ESunShadowQuality.Low:
					QualitySettings.shadowDistance = 84f;
					break;
				case ESunShadowQuality.Medium:
					QualitySettings.shadowDistance = 136f;
					break;
				case ESunShadowQuality.High:
					QualitySettings.shadowDistance = 220f;
					break;
				case ESunShadowQuality.VeryHigh:
					QualitySettings.shadowDistance = 356f;
					break;
				case ESunShadowQuality.Maximum:
					QualitySettings.shadowDistance = 445f;
					break;
			}
			// Quality sets the bias, the cascade count (none for Off and VeryLow, two for Low and
			// Medium, four from High up), the shadow map resolution and hard or soft shadows.
			switch (qualityLevel)
			{
				case ESunShadowQuality.Off:
					SetBias(0.1f);
					SetCascades();
					TimeCycle.SetShadowResolution(LightShadowResolution.Low);
					TimeCycle.SetShadows(LightShadows.None);
					break;
				case ESunShadowQuality.VeryLow:
					SetBias(0.1f);
					SetCascades();
					TimeCycle.SetShadowResolution(LightShadowResolution.Low);
					TimeCycle.SetShadows(LightShadows.Hard);
					break;
				case ESunShadowQuality.Low:
					SetBias(0.1f);
					SetCascades(0.38f);
					TimeCycle.SetShadowResolution(LightShadowResolution.Low);
					TimeCycle.SetShadows(LightShadows.Hard);
					break;
				case ESunShadowQuality.Medium:
					SetBias(0.1f);
					SetCascades(0.38f);
					TimeCycle.SetShadowResolution(LightShadowResolution.Medium);
					TimeCycle.SetShadows(LightShadows.Hard);
					break;
				case ESunShadowQuality.High:
					SetBias(0.2f);
					SetCascades(0.056f, 0.1459f, 0.38f);
					TimeCycle.SetShadowResolution(LightShadowResolution.Medium);
					TimeCycle.SetShadows(LightShadows.Soft);
					break;
				case ESunShadowQuality.VeryHigh:
					SetBias(0.15f);
					SetCascades(0.056f, 0.1459f, 0.38f);
					TimeCycle.SetShadowResolution(LightShadowResolution.High);
					TimeCycle.SetShadows(LightShadows.Soft);
					break;
				case ESunShadowQuality.Maximum:
					SetBias(0.1f);
					SetCascades(0.056f, 0.1459f, 0.38f);
					TimeCycle.SetShadowResolution(LightShadowResolution.VeryHigh);
					TimeCycle.SetShadows(LightShadows.Soft);
					break;
			}
		}

		/// <summary>
		/// NormalsHeight sets both flags, Normals sets only the second, and None sets neither. An
		/// out-of-range value from saved data is logged and changes nothing.
		/// </summary>
		static void SetShaderQuality(EShaderQuality level)
		{
			switch (level)
			{
				case EShaderQuality.NormalsHeight:
					ShaderFeatures.SetStates(true, true);
					break;
				case EShaderQuality.Normals:
					ShaderFeatures.SetStates(false, true);
					break;
				case EShaderQuality.None:
					ShaderFeatures.SetStates(false, false);
					break;
				default:
					Log.WriteError("Unexpected shader quality: {0}", level);
					break;
			}
		}

		static void SetBias(float bias)
		{
			TimeCycle.SetShadowBias(bias);
		}

		/// <summary>
		/// No split argument means no cascades; the one-split and three-split overloads below
		/// select two and four cascades.
		/// </summary>
		static void SetCascades()
		{
			QualitySettings.shadowCascades = 0;
		}

		static void SetCascades(float split)
		{
			QualitySettings.shadowCascades = 2;
			QualitySettings.shadowCascade2Split = split;
		}

		static void SetCascades(float split1, float split2, float split3)
		{
			QualitySettings.shadowCascades = 4;
			QualitySettings.shadowCascade4Split = new Vector3(split1, split2, split3);
		}
	}
}
