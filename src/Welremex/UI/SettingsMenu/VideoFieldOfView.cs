/*
 * Binds a slider to the integer field of view. Update snaps the slider to the stored value when
 * its rounded position differs, and Set stores the rounded value and shows it in the label.
 */
using UnityEngine;
using UnityEngine.UI;
using NetworkUI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoFieldOfView : MonoBehaviour
	{
		Slider setting;
		[SerializeField]
		private Text numberText;
		void Start()
		{
			setting = GetComponent<Slider>();
		}
		private void Update()
		{
			if(SettingsVideo.FieldOfView != (int)Mathf.RoundToInt(setting.value))
			{
				setting.value = SettingsVideo.FieldOfView;
			}
		}
		public void Set(float value)
		{
			SettingsVideo.FieldOfView = Mathf.RoundToInt(value);
			numberText.text = SettingsVideo.FieldOfView.ToString();
		}
	}
}
