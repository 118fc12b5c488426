/*
 * Holds one selected area in a static field set before the popup is shown. Closing resets the
 * area's highlight and removing deletes the area; both clear the field and close the popup through
 * ManagementObject. Disabling the object also runs the close path.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Welremex.AI.Areas;

namespace ColonySurvival.Client.UI.Ingame
{
	public class PopupAreaSelection : Popup
	{
		static BoundsInt area;

		public static void SetArea(BoundsInt newArea)
		{
			area = newArea;
		}

		public override string GetPopupIdentifier()
		{
			return "AreaSelection";
		}

		public void ClosePopup()
		{
			AreaTracker.ResetHighlightArea(area);
			area = default(BoundsInt);
			ManagementObject.ClosePopup(true);
		}

		public void RemoveArea()
		{
			AreaTracker.RemoveArea(area);
			area = default(BoundsInt);
			ManagementObject.ClosePopup(true);
		}

		void OnDisable()
		{
			ClosePopup();
		}
	}
}
