/*
 * Binds a toggle to the fullscreen flag: Update copies the flag into the toggle on mismatch, and
 * Set stores the user's choice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoFullscreen : MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			if(setting.isOn != SettingsVideo.FullScreen)
			{
				setting.isOn = SettingsVideo.FullScreen;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.FullScreen = value;
		}
	}
}
