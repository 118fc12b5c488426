/*
 * Binds a Toggle on the same object to the shared ambient occlusion flag. Update copies the flag
 * into the toggle when they differ, and Set writes the user's changes back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAmbientOcclusion : MonoBehaviour
	{
		Toggle setting;

		void Start()
		{
			setting = GetComponent<Toggle>();
		}

		void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.AmbientOcclusion)
			{
				setting.isOn = SettingsVideo.ActiveSettings.AmbientOcclusion;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.AmbientOcclusion = value;
		}
	}
}
