/*
 * Binds a dropdown to the sun shadow distance setting, casting the index to and from the shadow
 * quality enum that this setting uses; Update pulls and Set pushes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoSunShadowDistance : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();
		}
		private void Update()
		{
			if(setting.value != (int)SettingsVideo.ActiveSettings.SunShadowDistance)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowDistance;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.SunShadowDistance = (SettingsVideo.ESunShadowQuality)value;
		}
	}
}
