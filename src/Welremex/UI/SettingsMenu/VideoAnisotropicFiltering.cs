/*
 * Binds a Toggle on the same object to the shared anisotropic filtering flag. Update copies the
 * flag into the toggle on a mismatch, and Set stores the user's choice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAnisotropicFiltering : MonoBehaviour
	{
		Toggle setting;

		void Start()
		{
			setting = GetComponent<Toggle>();
		}

		void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.AnisotropicFiltering)
			{
				setting.isOn = SettingsVideo.ActiveSettings.AnisotropicFiltering;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.AnisotropicFiltering = value;
		}
	}
}
