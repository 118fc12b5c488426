/*
 * Binds a dropdown to the sun shadow quality setting: Update casts the stored enum to the dropdown
 * index on mismatch, and Set casts a picked index back.
 */
using NetworkUI;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoSunShadowQuality : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();
		}
		private void Update()
		{
			if(setting.value != (int)SettingsVideo.ActiveSettings.SunShadowQuality)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowQuality;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.SunShadowQuality = (SettingsVideo.ESunShadowQuality)value;
		}
	}
}
