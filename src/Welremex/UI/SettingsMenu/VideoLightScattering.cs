/*
 * Binds a toggle to the active light scattering flag both ways: Update copies the stored flag into
 * the toggle on mismatch, and Set stores the user's choice.
 */
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoLightScattering : UnityEngine.MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			if(setting.isOn != SettingsVideo.ActiveSettings.LightScattering)
			{
				setting.isOn = SettingsVideo.ActiveSettings.LightScattering;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.LightScattering = value;
		}
	}
}
