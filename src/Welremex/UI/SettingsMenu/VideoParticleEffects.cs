/*
 * Binds a toggle to the active particle effects flag both ways: Update copies the stored flag into
 * the toggle on mismatch, and Set stores the user's choice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoParticleEffects : MonoBehaviour
	{
		Toggle setting;
		void Start()
		{
			setting = GetComponent<Toggle>();
		}
		private void Update()
		{
			if(setting.isOn != SettingsVideo.ActiveSettings.ParticleEffects)
			{
				setting.isOn = SettingsVideo.ActiveSettings.ParticleEffects;
			}
		}
		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.ParticleEffects = value;
		}
	}
}
