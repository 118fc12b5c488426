using System.IO;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex.Helpers;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The quick start help shown when the game starts, until the player asks not to see it again.
	/// </summary>
	public class PopupQuickStart : Popup
	{
		private const string MarkerPath = "gamedata/savegames/donotshowquickstart";

		public override string GetPopupIdentifier()
		{
			return "QuickStart";
		}

		/// <summary>
		/// The marker file that InGameMenu checks keeps the popup closed on later starts.
		/// </summary>
		public void ClosePopup(bool doNotShowAgain)
		{
			if (doNotShowAgain)
			{
				IOHelper.CreateDirectoryFromFile(MarkerPath);
				File.WriteAllText(MarkerPath, "");
			}
			ManagementObject.ClosePopup(true);
		}
	}
}
