using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	/// <summary>
	/// Ragdoll dropdown; option order must match the ERagdoll values.
	/// </summary>
	public class VideoRagdoll : MonoBehaviour
	{
		Dropdown setting;
		void Start()
		{
			setting = GetComponent<Dropdown>();
		}
		private void Update()
		{
			if(setting.value != (int)SettingsVideo.ActiveSettings.Ragdoll)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.Ragdoll;
			}
		}
		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.Ragdoll = (SettingsVideo.ERagdoll)value;
		}
	}
}
