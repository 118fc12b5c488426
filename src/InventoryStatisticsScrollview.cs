/*
 * Hosts a pooled, scrollable list of legend rows for the inventory statistics graph. Awake builds
 * a PooledScrollRectGeneric from the sibling ScrollRect, the Prototype row, a Sizer and Capacity.
 * The Unity enable, disable, late-update and resize callbacks are then forwarded to that
 * implementation. The Sizer binds each GraphLegendItem to a row's InventoryStatisticsLegendItem as
 * a non-side entry and gives every row the same height.
 */
using UnityEngine;
using UnityEngine.UI;

using Welremex.UI;

using Shared;
using Shared.Stats;
using Welremex.UI.Localization;

[RequireComponent(typeof(ScrollRect))]
public class InventoryStatisticsScrollview : MonoBehaviour
{
    public GameObject Prototype;
    public int Capacity;

    public struct GraphLegendItem {
        public ushort IconType;
        public ushort UniqueHighlightData;
        public Color32 GraphColor;
        public int VisualAmount;
        public bool IsEnabled;
        public bool HasHighlight;
        public ushort DataIndex;
        public string LocalizationKey;
        public Shared.Stats.SharedStatisticsData.DataDefinition DataDefinition;

        /// <summary>
        /// Built fresh on each read from DataIndex and UniqueHighlightData, which identifies the
        /// entry for hover and enable calls.
        /// </summary>
        public InventoryStatistics.HighlightIdentifier Identifier {
            get {
                return new InventoryStatistics.HighlightIdentifier(DataIndex, UniqueHighlightData);
            }
        }
        /// <summary>
        /// Uses the localization key when one is set, otherwise the translation for IconType. With
        /// a translated name "Wood" and VisualAmount 12, this yields "Wood (12)".
        /// </summary>
        public string GetText() {
            if (!string.IsNullOrEmpty(LocalizationKey)) {
                return string.Format("{0} ({1})", Locale.GetTranslation(LocalizationKey), VisualAmount);
            }

            return string.Format("{0} ({1})", Locale.GetTypeTranslation(IconType), VisualAmount);
        }
    }

    public class Sizer : IScrollRectDataSizer<GraphLegendItem>
    {
        private InventoryStatisticsScrollview Parent;

        public Sizer(InventoryStatisticsScrollview parent) {
            Parent = parent;
        }

        public void ApplyData(GameObject instance, int dataIndex, GraphLegendItem data){
            // The pool's data index becomes the row's legendIndex, which the row later passes back
            // in SetEnabled.
            instance.GetComponent<InventoryStatisticsLegendItem>().SetData(dataIndex, false, data);
        }

        public float GetHeight(GraphLegendItem data, float width){
            // Every row has the same height, whatever its data or width.
            return 34f;
        }

        public void Reset(GameObject instance, int dataIndex, GraphLegendItem data){
            instance.GetComponent<InventoryStatisticsLegendItem>().ClearData(dataIndex, false, data);
        }
    }

    private PooledScrollRectGeneric<GraphLegendItem, Sizer> implementation;
    public PooledScrollRectGeneric<GraphLegendItem, Sizer> Implementation {
        get {
            return implementation;
        }
    }

    private void Awake() {
        // Runs in Awake so the implementation exists before OnEnable forwards to it.
        implementation = new PooledScrollRectGeneric<GraphLegendItem, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(this), Capacity);
    }

	private void OnEnable() {
        implementation.OnEnable();
	}

	private void OnDisable() {
        implementation.OnDisable();
    }

    private void LateUpdate()
    {
        implementation.LateUpdate();
    }

    private void OnRectTransformDimensionsChange()
    {
        // Forwards only once Awake has created the implementation.
        if (implementation != null){
            implementation.OnResize();
        }
    }
}
