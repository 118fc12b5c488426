/*
 * Shows a description text at full opacity for 3 seconds, fades it over 1 second, and then
 * deactivates the object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InventoryBarDescription : MonoBehaviour
	{
		public void SetText(string text)
		{
			if (text == null)
			{
				// Null text moves the start time back so that the fade begins now; Math.Min keeps
				// a fade already under way. Example: text shown 1 s ago has its start set to now −
				// 3, so the next Update begins fading.
				this.TimeEnabled = Math.Min(Welremex.Time.SecondsSinceStartDoubleThisFrame - VisualTime, this.TimeEnabled);
				return;
			}
			base.gameObject.SetActive(true);
			this.descriptionText.text = text;
			this.TimeEnabled = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			this.SetAlpha(1f);
		}

		private void SetAlpha(float alpha)
		{
			this.descriptionText.color = new Color(1f, 1f, 1f, alpha);
			this.descriptionImage.color = new Color(0f, 0f, 0f, alpha * 0.7f);
		}

		[SerializeField]
		private void Update()
		{
			float elapsed = (float)(Welremex.Time.SecondsSinceStartDoubleThisFrame - this.TimeEnabled);
			if (elapsed < VisualTime)
			{
				return;
			}
			if (elapsed < VisualTotalTime)
			{
				// Alpha falls linearly over the fade window. Example: 3.5 s elapsed gives 1 − 0.5
				// / 1 = 0.5.
				this.SetAlpha(1f - (elapsed - VisualTime) / FadeOutTime);
				return;
			}
			base.gameObject.SetActive(false);
		}

		private const float VisualTime = 3f;

		private const float FadeOutTime = 1f;

		private const float VisualTotalTime = 4f;

		[SerializeField]
		private Text descriptionText;

		[SerializeField]
		private Image descriptionImage;

		private double TimeEnabled;
	}
}
