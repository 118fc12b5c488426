/*
 * Binds a dropdown directly to the integer VSync setting, so the dropdown index and the stored
 * value are the same number.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoVSync : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();
		}
		private void Update()
		{
			if(setting.value != SettingsVideo.VSync)
			{
				setting.value = SettingsVideo.VSync;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.VSync = value;
		}
	}
}
