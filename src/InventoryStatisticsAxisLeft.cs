using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Value labels beside the graph's horizontal guide lines. The prototype is anchored to the bottom
/// of this rect.
/// </summary>
public class InventoryStatisticsAxisLeft : MonoBehaviour
{
    public TextMeshProUGUI Prototype;

    private readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();

    private int usedCount;

    public void Clear()
    {
        for (int i = 0; i < labels.Count; i++)
        {
            labels[i].gameObject.SetActive(false);
        }
        usedCount = 0;
    }

    /// <summary>
    /// Adds a label for value at the height fraction percentage.
    /// </summary>
    public void Add(float percentage, int value)
    {
        if (usedCount == labels.Count)
        {
            labels.Add(Instantiate(Prototype, transform));
        }
        TextMeshProUGUI label = labels[usedCount++];
        label.gameObject.SetActive(true);
        label.text = value.ToString();
        RectTransform rect = (RectTransform)label.transform;
        rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, percentage * ((RectTransform)transform).rect.height);
    }
}
