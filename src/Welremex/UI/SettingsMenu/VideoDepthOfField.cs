/*
 * Binds a toggle to the active depth-of-field flag both ways: Update copies the stored flag into
 * the toggle on mismatch, and Set stores the user's choice.
 */
using UnityEngine;
using UnityEngine.UI;
using NetworkUI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoDepthOfField : MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			if(setting.isOn != SettingsVideo.ActiveSettings.DepthOfField)
			{
				setting.isOn = SettingsVideo.ActiveSettings.DepthOfField;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.DepthOfField = value;
		}
	}
}
