/*
 * Binds a toggle to the eye adaptation flag. Each frame it forces the flag off and locks the
 * toggle when the system reports no compute shader support.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoEyeAdaptation : MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			// This check runs before the sync, so the toggle shows the forced false value in the
			// same frame.
			if(!SystemInfo.supportsComputeShaders)
			{
				SettingsVideo.ActiveSettings.EyeAdaptation = false;
				this.setting.interactable = false;
			}

			if(setting.isOn != SettingsVideo.ActiveSettings.EyeAdaptation)
			{
				setting.isOn = SettingsVideo.ActiveSettings.EyeAdaptation;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.EyeAdaptation = value;
		}
	}
}
