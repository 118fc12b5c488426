/*
 * Mirrors the active anti-aliasing setting in a dropdown: Update copies the stored enum into the
 * dropdown index when they differ, and Set casts a picked index back to the enum.
 */
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAntiAliasing : UnityEngine.MonoBehaviour
	{
		Dropdown setting;

		void Start()
		{
			setting = GetComponent<Dropdown>();
		}
		private void Update()
		{
			if(setting.value != (int)SettingsVideo.ActiveSettings.AntiAliasing)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.AntiAliasing;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.AntiAliasing = (SettingsVideo.EAntiAliasingType)value;
		}
	}
}
