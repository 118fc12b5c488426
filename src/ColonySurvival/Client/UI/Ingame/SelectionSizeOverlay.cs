using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Shows the command tool's name and the size of the area being selected.
	/// </summary>
	public class SelectionSizeOverlay : MonoBehaviour
	{
		[SerializeField]
		private Text text;

		public void SetActive(bool state)
		{
			gameObject.SetActive(state);
		}

		public void SetText(string text)
		{
			this.text.text = text;
		}
	}
}
