using UnityEngine;
using UnityEngine.EventSystems;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// One tile of the stockpile grid or one slot of the inventory bar. A click moves items as the
	/// stockpile menu decides; hovering shows the item's tooltip.
	/// </summary>
	public class StockpileItem : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public enum StockPileItemType
		{
			Inventory,
			Stockpile
		}

		/// <summary>
		/// The slot an inventory tile stands for, set in the scene.
		/// </summary>
		[SerializeField]
		private int inventoryIndex;

		private ushort itemType;
		private int amount;
		private StockPileItemType tileType;

		public void SetType(ushort type, StockPileItemType tileType)
		{
			itemType = type;
			this.tileType = tileType;
		}

		public ushort GetItemType()
		{
			return itemType;
		}

		/// <summary>
		/// The amount the tile last showed; only stockpile tiles keep one.
		/// </summary>
		public int GetAmount()
		{
			return amount;
		}

		public void SetAmount(int amount)
		{
			this.amount = amount;
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (tileType == StockPileItemType.Stockpile)
			{
				InventoryStockpileMenu.OnClickStockpile(itemType, amount, eventData.button);
			}
			else
			{
				InventoryStockpileMenu.OnClickInventory(inventoryIndex, eventData.button);
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (itemType != 0)
			{
				InventoryHover.SetItemType(ItemTypes.GetType(itemType), InventoryHover.EItemHoverOriginType.InventoryStockpile);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			InventoryHover.ResetHover();
		}
	}
}
