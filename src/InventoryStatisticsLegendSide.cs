using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Legend rows beside the graph, each at the height where its series ends. The prototype is
/// anchored to the bottom of this rect.
/// </summary>
public class InventoryStatisticsLegendSide : MonoBehaviour
{
    public InventoryStatisticsLegendItem Prototype;

    private readonly List<InventoryStatisticsLegendItem> items = new List<InventoryStatisticsLegendItem>();

    /// <summary>
    /// Shows row index for legend entry legendIndex at the height fraction y.
    /// </summary>
    public void SetEntry(int index, int legendIndex, ref InventoryStatisticsScrollview.GraphLegendItem entry, float y)
    {
        while (items.Count <= index)
        {
            items.Add(Instantiate(Prototype, transform));
        }
        InventoryStatisticsLegendItem item = items[index];
        item.gameObject.SetActive(true);
        RectTransform rect = (RectTransform)item.transform;
        rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y * ((RectTransform)transform).rect.height);
        item.SetData(legendIndex, true, entry);
    }

    /// <summary>
    /// Hides the rows from index on.
    /// </summary>
    public void Clear(int index)
    {
        for (int i = index; i < items.Count; i++)
        {
            items[i].gameObject.SetActive(false);
        }
    }
}
