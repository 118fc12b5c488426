/*
 * Binds a toggle to the active bloom flag both ways: Update pushes the stored flag into the toggle
 * when they differ, and Set stores the user's choice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoBloom : MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			if(setting.isOn != SettingsVideo.ActiveSettings.Bloom)
			{
				setting.isOn = SettingsVideo.ActiveSettings.Bloom;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.Bloom = value;
		}
	}
}
