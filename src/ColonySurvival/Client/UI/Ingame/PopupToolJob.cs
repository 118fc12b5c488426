using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Shared;
using Welremex.Tools;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Lets the player pick the kind of job area or block the command tool places.
	/// </summary>
	public class PopupToolJob : Popup
	{
		public override string GetPopupIdentifier()
		{
			return "ToolJob";
		}

		/// <summary>
		/// Wired to one button per job, with the EAreaType number as the argument.
		/// </summary>
		public void SelectAreaType(int areaType)
		{
			ToolJobs.SetAreaType(ToolJobs.AreaDescriptions[(EAreaType)areaType]);
			ManagementObject.ClosePopup(true);
		}
	}
}
