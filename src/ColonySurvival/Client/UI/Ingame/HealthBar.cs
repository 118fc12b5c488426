/*
 * Shows the static Health and HealthMax values as text and as a bar width, and redraws only when
 * the clamped percentage changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	public class HealthBar : MonoBehaviour
	{
		[SerializeField]
		private void Update()
		{
			// A zero maximum skips the update and avoids dividing by zero.
			if (HealthBar.HealthMax == 0f)
			{
				return;
			}
			float percentage = Mathf.Clamp(HealthBar.Health / HealthBar.HealthMax * 100f, 0f, 100f);
			if (this.activePercentage != percentage)
			{
				this.activePercentage = percentage;
				this.percentageText.text = string.Format("{0:F0} / {1:F0}", HealthBar.Health, HealthBar.HealthMax);
				// The bar width is 1.25 units per percent, so a full bar is 125 wide.
				this.existingHealth.offsetMax = new Vector2(this.activePercentage * 1.25f, 0f);
			}
		}

		public static float Health;

		public static float HealthMax;

		[SerializeField]
		private Text percentageText;

		[SerializeField]
		private RectTransform existingHealth;

		/// <summary>
		/// float.MaxValue never equals a clamped percentage, so the first Update always draws.
		/// </summary>
		private float activePercentage = float.MaxValue;
	}
}
