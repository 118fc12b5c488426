using Client.Happiness;
using ColonySurvival.Client.UI.Ingame;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI.Happiness
{
	/// <summary>
	/// One ration or luxury row of the happiness menu. Moving the weight slider sends the new weight;
	/// hovering shows the item's tooltip.
	/// </summary>
	public class HappinessBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField]
		private RawImage icon;
		[SerializeField]
		private Text itemName;
		[SerializeField]
		private Slider weightSlider;
		[SerializeField]
		private Slider reachedSlider;

		private HappinessItem item;
		/// <summary>
		/// Set while Set moves the slider, so that move is not sent back as the player's choice.
		/// </summary>
		private bool isSelfChange;

		public void Set(HappinessItem item)
		{
			this.item = item;
			icon.texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, item.ItemType);
			itemName.text = Locale.GetTypeTranslation(item.ItemType);
			isSelfChange = true;
			weightSlider.value = item.Weight;
			isSelfChange = false;
			reachedSlider.value = item.Reached;
		}

		/// <summary>
		/// Wired to the weight slider's value change.
		/// </summary>
		public void OnWeightChanged(float weight)
		{
			if (!isSelfChange)
			{
				item.Weight = weight;
				InventoryHappinessMenu.SetHappyWeight(item.ItemType.ItemIndex, weight);
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			InventoryHover.SetItemType(item.ItemType, InventoryHover.EItemHoverOriginType.HappinessMenu);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			InventoryHover.ResetHover();
		}
	}
}
