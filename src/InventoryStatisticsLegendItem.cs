/*
 * Shows one row of a statistics graph legend, bound to a GraphLegendItem copy through SetData, and
 * reports hover and clicks to ParentMenu using the item's Identifier. isValid is true only between
 * SetData and ClearData, OnDisable or OnDestroy, and it gates both hover start and clicks. Any of
 * those invalidating calls also ends an active hover first. SetData draws the icon, graph colour
 * swatch and optional text at half alpha when the entry is disabled, and shows a faint background
 * when it is highlighted.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Welremex.UI;
using Welremex.UI.Localization;
using Welremex;

public class InventoryStatisticsLegendItem : MonoBehaviour, IPointerClickHandler, IHoverScannable
{

    public InventoryStatistics ParentMenu;
    private InventoryStatisticsScrollview.GraphLegendItem data;
    private int legendIndex;
    private HoverScanner hoverScanner;
    private bool isSide;
    private bool isValid;

    private void OnDestroy() {
        OnEndHoverPrematurely();
        isValid = false;
    }

    private void OnDisable() {
        OnEndHoverPrematurely();
        isValid = false;
    }

    public void OnBeginHover(HoverScanner scanner) {
        // Ignores a new hover while one scanner already holds this item, or before SetData has
        // bound it.
        if (hoverScanner != null || !isValid) {
            return;
        }

        hoverScanner = scanner;
        if (isSide) {
            transform.SetAsLastSibling();
        }
        ParentMenu.SetBeginHover(data.Identifier);
    }

    /// <summary>
    /// Ends the hover from this side, so the scanner is told to drop the item. OnEndHover is the
    /// scanner's own ending and does not call back into it.
    /// </summary>
    public void OnEndHoverPrematurely() {
        if (hoverScanner != null) {
            hoverScanner.OnEndHoverPrematurely(this);
            hoverScanner = null;
            ParentMenu.SetEndHover(data.Identifier);
        }
    }

    public void OnEndHover() {
        if (hoverScanner != null) {
            hoverScanner = null;
            ParentMenu.SetEndHover(data.Identifier);
        }
    }

    public void OnStayHover(float timeSinceBeginHover) { }

    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.used || !isValid) {
            return;
        }

        eventData.Use();
        // data is a struct copy, so the toggle changes only this row's copy; ParentMenu learns of
        // it through SetEnabled.
        data.IsEnabled = !data.IsEnabled;

        ParentMenu.SetEnabled(legendIndex, data.Identifier, data.IsEnabled);
        if (isSide) {
            // Side items become inert after a click until the next SetData, and any hover on them
            // is dropped.
            isValid = false;
            OnEndHoverPrematurely();
        }
    }

    /// <summary>
    /// The arguments are not used; the call only unbinds the row and ends any hover.
    /// </summary>
    public void ClearData (int legendIndex, bool isSide, InventoryStatisticsScrollview.GraphLegendItem data) {
        isValid = false;
        OnEndHoverPrematurely();
    }

    public void SetData (int legendIndex, bool isSide, InventoryStatisticsScrollview.GraphLegendItem data) {
        isValid = true;
        // A hover survives rebinding only when the index, icon type and highlight data are
        // unchanged; otherwise the menu gets SetEndHover for the old identifier before the new
        // data replaces it.
        if (hoverScanner != null && 
            (
                legendIndex != this.legendIndex || 
                data.IconType != this.data.IconType || 
                data.UniqueHighlightData != this.data.UniqueHighlightData
            )
        ) {
            OnEndHoverPrematurely();
        }

        this.isSide = isSide;
        this.legendIndex = legendIndex;
        this.data = data;

        // if we are side, we should make the highlighted item in front of other bars. 
        if (isSide && data.HasHighlight) {
            transform.SetAsLastSibling();
        }

        Transform transformRoot = transform;

        Color colorImgWhite = Color.white;
        // Disabled entries are drawn at alpha 0.5 and enabled ones at 1, for the icon, swatch and
        // text alike.
        colorImgWhite.a       = data.IsEnabled ? 1f : 0.5f;
        RawImage rawImage = transformRoot.GetChild(0).GetComponent<RawImage>();
        FileTable files = GameManager.WorldContext.Files;
        rawImage.texture = ItemTypesClient.GetIconByType(
            files, data.IconType
        );
        rawImage.color = colorImgWhite;

        Color colorGraph = data.GraphColor;
        colorGraph.a = data.IsEnabled ? 1f : 0.5f;
        rawImage = transformRoot.GetChild(1).GetComponent<RawImage>();
        rawImage.color = colorGraph;

        // The third child is optional, so prototypes without a text label still work.
        if (transformRoot.childCount > 2) 
        {
            TextMeshProUGUI itemText = transformRoot.GetChild(2).GetComponent<TextMeshProUGUI>();
            if (itemText != null) {
                Color colorTextBlack = Color.black;
                colorTextBlack.a = data.IsEnabled ? 1f : 0.5f;
                itemText.color = colorTextBlack; 
                itemText.text = data.GetText();
            }
        }

        Image backgroundImage = base.GetComponent<Image>();
        Color colorBack = Color.white;
        if (data.HasHighlight) {
            // Highlighted rows get a white background at 0.33 alpha; other rows have a fully
            // transparent background.
            colorBack.a = 0.33f;
        } else {
            colorBack.a = 0f;
        }
        backgroundImage.color = colorBack;
    }
}
