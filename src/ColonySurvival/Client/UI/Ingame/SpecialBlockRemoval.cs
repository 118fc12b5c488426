/*
 * Keeps the block the command tool wants to remove in static fields, shows its translated name
 * when the popup enables, and on confirming builds a left-click hit on that block from the
 * player's camera for the broken-block handling.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Shared;
using Welremex;
using Welremex.UI.Localization;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Asks before the command tool removes a block marked warnRemoval; the removal then goes the
	/// way of a broken block.
	/// </summary>
	public class SpecialBlockRemoval : Popup
	{
		[UnityEngine.SerializeField]
		private Text blockName;

		/// <summary>
		/// Static, so SetBlock must run before the popup enables, or OnEnable shows the previous
		/// block's name.
		/// </summary>
		private static Vector3Int position;
		private static ushort type;

		public override string GetPopupIdentifier()
		{
			return "SpecialBlockRemoval";
		}

		public static void SetBlock(Vector3Int blockPosition, ushort blockType)
		{
			position = blockPosition;
			type = blockType;
		}

		private void OnEnable()
		{
			blockName.text = Locale.GetTypeTranslation(type);
		}

		public void ConfirmRemoval()
		{
			PlayerClickedData data = new PlayerClickedData(PlayerClickedData.EClickType.Left, PlayerBody.PositionRealCamera, PlayerBody.Forward, Inventory.GetSelectedType(), false);
			// The build position is the block itself, and the hit distance is measured from the
			// camera.
			data.SetVoxelHit(new PlayerClickedData.VoxelHit { BlockHit = position, PositionBuild = position, TypeHit = type }, UnityEngine.Vector3.Distance(PlayerBody.PositionRealCamera, position.Vector));
			ItemTypesClient.OnDestroy(data);
			ManagementObject.ClosePopup(true);
		}

		public void ClosePopup()
		{
			ManagementObject.ClosePopup(true);
		}
	}
}
