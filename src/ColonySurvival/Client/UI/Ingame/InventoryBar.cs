/*
 * Mirrors the player's first eight inventory slots and two fixed tool slots into hotbar images,
 * and moves a selection marker to a slot index. Update rebuilds the images only when
 * Inventory.IsUISynced has been cleared, then sets the flag again, so the work happens once per
 * change.
 */
using System.Collections.Generic;
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryBar : Popup
    {
        [SerializeField]
        List<GameObject> InventorySpots;
        [SerializeField]
        GameObject SpecialSpot0;
        [SerializeField]
        GameObject SpecialSpot1;
        [SerializeField]
        GameObject SelectionSpot;

        [SerializeField]
        void Update()
        {
            if (!Inventory.IsUISynced)
            {
                FileTable files = GameManager.WorldContext.Files;
                SpecialSpot0.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(files, BlockTypes.BuiltinBlocks.Types.commandtool);
                SpecialSpot1.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(files, BlockTypes.BuiltinBlocks.Types.banner);

                // InventorySpots must hold at least eight entries. A slot with no icon is drawn at
                // quarter alpha, and the count label is cleared for amounts of one or less.
                for (int i = 0; i < 8; i++)
                {
                    InventoryItem item = Inventory.GetAt(i);
                    Texture2D icon = ItemTypesClient.GetIconByType(files, item.Type);
                    InventorySpots[i].GetComponent<StockpileItem>().SetType(item.Type, StockpileItem.StockPileItemType.Inventory);
                    InventorySpots[i].GetComponent<RawImage>().texture = icon;
                    InventorySpots[i].GetComponent<RawImage>().color = icon == null ? new Color(1, 1, 1, .25f) : new Color(1, 1, 1, 1);
                    InventorySpots[i].GetComponentInChildren<Text>(true).text = item.Amount > 1 ? item.Amount.ToString() : null;
                }
                Inventory.IsUISynced = true;
            }
        }

        public void SetIndex(int newIndex)
        {
            Vector3 localPos = SelectionSpot.GetComponent<RectTransform>().localPosition;
            // Slots are 65 units apart, starting at -162, so index 3 gives 33. Negative indices
            // move an extra 50 to the left, so -1 gives -277.
            localPos.x = -162 + newIndex * 65;
            if (newIndex < 0)
            {
                localPos.x -= 50;
            }
            SelectionSpot.GetComponent<RectTransform>().localPosition = localPos;
        }

        public override string GetPopupIdentifier()
        {
            return "InventoryBar";
        }
    }
}
