using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;
using Welremex.UI;
using Welremex.Collections;
using Shared;
using Shared.Stats;
using Welremex.UI.Localization;
using Unity.Collections;

using Shared.Networking;
using Welremex.Helpers;
using Math = Welremex.Math;
using Time = Welremex.Time;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryStatistics : MonoBehaviour
{
    private const float LOG_SCALE_POWER = 0.33f;

    private static InventoryStatistics Instance;

    // https://colorbrewer2.org/#type=qualitative&scheme=Set1&n=6
    private static readonly string[] colorStrings = new string[] { "#e41a1c", "#377eb8", "#4daf4a", "#984ea3", "#ff7f00", "#ffff33" };
    private static Color[] colorPalette;

    public RawImage UIImage;
    public TMP_InputField Scale;
    public TMP_InputField SearchFilterField;

    public Toggle AutoScale;
    public Toggle OnlyChanged;
    public Button LinearScaleToggle;

    public TMP_Dropdown ColonySelectionDropdown;
    public TMP_Dropdown DataSelectionDropdown;

    public InventoryStatisticsScrollview LegendScrollview;

    public InventoryStatisticsLegendSide LegendSide;

    public InventoryStatisticsAxisLeft AxisLeft;

    private Texture2D texture;

    private bool hasData = false;

    private long timeSendNextRequest = 0;

    private int periodIndex = 0;

    /// <summary>
    /// Current index into <see cref="SharedStatisticsData.StatisticTypes"/> 
    /// of the data type shown in the UI.
    /// </summary>
    private int dataTypePacketIndex = 0;

    // if the graph should be rebuilt, this bool is set and then
    //      the graph is updated in LateUpdate.
    private bool shouldUpdateImage = false;

    /// <summary>
    /// After clicking a new filter, should legend entires scroll to the graph with the largest amount?
    /// </summary>
    private bool shouldScrollToTop = false;

    /// <summary>
    /// Active colony ID to show statistics for
    /// </summary>
    private int colonyID = -1;

    private HashSet<HighlightIdentifier> highlightedItem = new HashSet<HighlightIdentifier>();

    private HashSet<HighlightIdentifier> disabledItems = new HashSet<HighlightIdentifier>();

    private StructList<GraphDataTemp> Graphs = new StructList<GraphDataTemp>(10);

    // parsed version of filter rq
    private ItemFilter itemFilter;

    // ie. parsed = null. value != parsed
    private string itemFilterRaw;

    private List<int> ColonySelectionDropdownOptions = new List<int>();

    private SharedStatisticsData ModDataPacket = new SharedStatisticsData();

    private readonly Dictionary<int, VisualizationSettings> SettingsPerDataType = new Dictionary<int, VisualizationSettings>();

    [System.Serializable]
    /// <summary>
    /// Identifies a unique data point in the legend
    /// Eg data index vs item type index
    /// </summary>
    public struct HighlightIdentifier : IEquatable<HighlightIdentifier>
    {
        /// <summary>
        /// Data index - corresponds to <see cref="SharedStatisticsData.StatisticTypes"/>
        /// </summary>
        public ushort DataIndex;

        /// <summary>
        /// A unique data value for that identifier.
        /// </summary>
        public ushort DataValue;

        public HighlightIdentifier(ushort dataIndex, ushort dataValue)
        {
            DataValue = dataValue;
            DataIndex = dataIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is HighlightIdentifier identifier && Equals(identifier);
        }

        public bool Equals(HighlightIdentifier other)
        {
            return DataValue == other.DataValue && DataIndex == other.DataIndex;
        }

        public override int GetHashCode()
        {
            // Standard combined hash of both fields; equality also needs both to match.
            var hashCode = -1569316897;
            hashCode = hashCode * -1521134295 + DataValue.GetHashCode();
            hashCode = hashCode * -1521134295 + DataIndex.GetHashCode();
            return hashCode;
        }

        public static bool operator==(HighlightIdentifier identifier1, HighlightIdentifier identifier2)
        {
            return identifier1.Equals(identifier2);
        }

        public static bool operator !=(HighlightIdentifier identifier1, HighlightIdentifier identifier2)
        {
            return !(identifier1 == identifier2);
        }
    }

    public struct GraphDataTemp
    {
        public ushort IconType;

        public GraphItem GraphItem;
        public int Minimum;
        public int Maximum;
        public int LastSample;
        public int DeltasSum;

        /// <summary>
        /// The <see cref="SharedStatisticsData.DataDefinition"/> used to fill in additional metadata.
        /// It is NOT strictly necessary as <see cref="SharedStatisticsData.DataEntry"/> 
        /// also stores similar data.
        /// </summary>
        public SharedStatisticsData.DataDefinition DataDefinition;

        public string LocalizationKey;

        /// <summary>
        /// The data value used to highlight the item
        /// </summary>
        public ushort UniqueHighlightData;

        public ushort DataIndex;

        public HighlightIdentifier Identifier => new HighlightIdentifier(DataIndex, UniqueHighlightData);
        
        public GraphDataTemp(GraphItem graphItem, SharedStatisticsData.DataDefinition dataDefinition, ushort iconType = 0, string localizationKey = null, ushort uniqueHighlightData = 0, ushort dataIndex = 0)
        {
            UniqueHighlightData = uniqueHighlightData;
            GraphItem = graphItem;
            graphItem.GetData(out Minimum, out Maximum, out int lastData, out int outDeltasSum);

            LastSample = lastData;
            DeltasSum = outDeltasSum;

            DataDefinition = dataDefinition;
            IconType = iconType;
            LocalizationKey = localizationKey;

            DataIndex = dataIndex;
        }
        public int GetVisualAmount()
        {
            switch (DataDefinition.ShownIntegerType)
            {
                case SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum: return DeltasSum;
                case SharedStatisticsData.DataDefinition.EShownIntegerType.LastSample: return LastSample;
                default: return 0;
            }
        }
        public int GetSortAmount()
        {
            switch (DataDefinition.SortType)
            {
                case SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum: return DeltasSum;
                case SharedStatisticsData.DataDefinition.EGraphSortType.Maximum: return Maximum;
                default: return 0;
            }
        }
    }

    void OnEnable()
    {
        shouldUpdateImage = false;

        ApplyDataTypeVisualSettings();
        UpdateDataSelectionDropdown();

        Instance = this;
        if (!Graphs.IsAllocated)
        {
            Graphs = new StructList<GraphDataTemp>(10);
        }

        SetupColonySelectionDropdown();

        SendRequest();

        var rtransform = UIImage.GetComponent<RectTransform>().rect;

        // The texture size follows the RawImage rect when the screen is enabled; a resize
        // afterwards has no effect until the next enable.
        texture = new Texture2D((int)rtransform.width, (int)rtransform.height, TextureFormat.RGBA32, false, true);

        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        UIImage.texture = texture;
        UIImage.color = Color.black;

        if (colorPalette == null)
        {
            // convert hex strings into color object
            colorPalette = colorStrings.Select(str =>
            {
                UnityEngine.ColorUtility.TryParseHtmlString(str, out var col);
                return col;
            }).ToArray();
        }
        hasData = false;
    }

    void OnDisable()
    {
        itemFilter?.Filters.Clear();
        itemFilterRaw = null;
        SearchFilterField.SetTextWithoutNotify("");

        Instance = null;

        // The texture is created in OnEnable and destroyed here, so every enable makes a new one.
        Destroy(texture);
    }

    void Update()
    {
        // Polling only runs after the first reply; before that, only explicit requests are sent.
        if (hasData && Time.MillisecondsSinceStartThisFrame > timeSendNextRequest)
        {
            SendRequest();

            timeSendNextRequest = Time.MillisecondsSinceStartThisFrame + ModDataPacket.RequestUpdateIntervalMS;
        }
    }

    /// <summary>
    /// Build the texture/graph of the statistics
    /// </summary>
    void LateUpdate()
    {
        if (shouldUpdateImage)
        {
            shouldUpdateImage = false;

            if (hasData)
            {
                // The selected index can run past the list of statistic types from the server; the
                // update is dropped until the index is valid again.
                if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count)
                {
                    // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
                    return;
                }

                var settings = SettingsPerDataType[dataTypePacketIndex];

                Graphs.Clear();

                // null means the bounds come from the data; otherwise the manual scale fixes them.
                int? fixedScale = settings.AutoScale ? null : (int?)settings.Scale;

                var dataDefinition = ModDataPacket.StatisticTypes[dataTypePacketIndex];

                for (int i = 0; i < ModDataPacket.Entries.Count; i++)
                {
                    SharedStatisticsData.DataEntry entry = ModDataPacket.Entries[i];

                    if (settings.OnlyChanged && !entry.GraphItem.HasChanged) continue;

                    var temp = new GraphDataTemp(entry.GraphItem, dataDefinition, entry.IconType, entry.LocalizationKey, entry.UniqueHighlightData, (ushort)dataTypePacketIndex);

                    // Only entries that carry an item type are filtered; entries with
                    // FilterItemType 0 are always shown.
                    if (entry.FilterItemType != 0 && itemFilter != null)
                    {
                        // game area statistic
                        int amount = temp.GetVisualAmount();
                        if (!itemFilter.PassesFilter(global::ItemTypes.GetType(entry.FilterItemType), amount, Locale.GetTypeTranslation))
                        {
                            // dont show if fails
                            continue;
                        }
                    }
                    Graphs.Add(temp);
                }

                // Sorted descending, so the largest amounts are first in the legend and take the
                // first palette colours.
                Graphs.Sort((a, b) => b.GetSortAmount().CompareTo(a.GetSortAmount()));
                GetGraphsBounds(fixedScale, ref Graphs, disabledItems, highlightedItem, out int min, out int max, (ushort)dataTypePacketIndex);
                // Storing the computed max means switching auto-scale off keeps the current view
                // as the manual scale.
                if (settings.AutoScale)
                {
                    // set scale such that the highest number is on the graph
                    settings.Scale = max;
                    SettingsPerDataType[dataTypePacketIndex] = settings;
                    Scale.text = max.ToString();
                }

                FillStatsStockpile(ModDataPacket, min, max, texture, Graphs, LegendScrollview.Implementation, LegendSide, disabledItems, highlightedItem, settings.ScaleType, AxisLeft, (ushort)dataTypePacketIndex);

                // on filter change, scroll to item with largest amounts
                if (shouldScrollToTop)
                {
                    LegendScrollview.Implementation.ScrollToTop();
                    shouldScrollToTop = false;
                }
            }

            shouldUpdateImage = false;
        }
    }

    /// <summary>
    /// Construct dropdown with labels as localization keys without queuing 
    /// updates to the graph.
    /// </summary>
    void UpdateDataSelectionDropdown()
    {
        var options = DataSelectionDropdown.options;
        void AddLocalizedOption(string key)
        {
            options.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation(key)));
        }
        if (options == null)
        {
            options = new List<TMP_Dropdown.OptionData>();
        }

        bool isInitialSetup = options.Count == 0;

        options.Clear();

        var dataDefinitions = ModDataPacket.StatisticTypes;
        if (dataDefinitions.Count > 0)
        {
            for (int i = 0; i < dataDefinitions.Count; i++)
            {
                AddLocalizedOption(dataDefinitions[i].LocalizationKey);
            }
        }
        if (isInitialSetup)
        {
            // makes dropdowns actually work for some reason
            // if refresh shown value is never called, the dropdown bugs out
            DataSelectionDropdown.RefreshShownValue();
        }
    }

    /// <summary>
    /// Listener for ColonySelectionDropdown
    /// </summary>
    /// <param name="idx"></param>
    public void OnSelectedColonyIndex(int idx)
    {
        if (idx >= 0 && idx < ColonySelectionDropdownOptions.Count)
        {
            colonyID = ColonySelectionDropdownOptions[idx];
            SendRequest();
        }
    }
    void SetupColonySelectionDropdown()
    {
        ColonySelectionDropdownOptions.Clear();
        var options = ColonySelectionDropdown.options;
        if (options == null)
        {
            options = new List<TMP_Dropdown.OptionData>();
        }
        options.Clear();

        var colonies = GameManager.WorldContext.Colonies;
        for (int i = 0; i < colonies.Count; i++)
        {
            options.Add(new TMP_Dropdown.OptionData(colonies[i].Name));
            ColonySelectionDropdownOptions.Add(colonies[i].ColonyID);
        }

        ColonySelectionDropdown.options = options;
        
        // find active colony, have dropdown show that instead of just set to 0th choice
        if (TryGetSelectedColonyID(out int selectedColonyBeforeDropdown))
        {
            for (int i = 0; i < colonies.Count; i++)
            {
                if (colonies[i].ColonyID == selectedColonyBeforeDropdown)
                {
                    ColonySelectionDropdown.value = i;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Attempt to find a valid colony for this stockpile section.
    /// </summary>
    /// <param name="id"><c>-1</c> if this fails - otherwise any int id.</param>
    /// <returns><c>false</c> if no colonies are found. otherwise true.</returns>
    bool TryGetSelectedColonyID(out int id)
    {
        var worldContext = GameManager.WorldContext;
        // A colony chosen earlier is kept while it still exists; otherwise the active colony is
        // used, then the first colony in the list.
        if (colonyID >= 0)
        {
            // was already opened previously - try reselect the colony 
            // that was previously selected
            for (int i = 0; i < worldContext.Colonies.Count; i++)
            {
                if (worldContext.Colonies[i].ColonyID == colonyID)
                {
                    id = colonyID;
                    return true;
                }
            }
        }
        if (worldContext.ActiveColony != null)
        {
            // always select active colony first, if it exists
            colonyID = id = worldContext.ActiveColony.ColonyID;
            return true;
        }

        if (worldContext.Colonies.Count > 0)
        {
            // selected first colony otherwise
            colonyID = id = worldContext.Colonies[0].ColonyID;
            return true;
        }

        // no active colony - cancel this request
        colonyID = id = -1;
        return false;
    }

    public void SetFilter(string newFilter)
    {
        // The change callback fires on every keystroke; identical text is skipped so it is not
        // parsed again.
        if (newFilter == itemFilterRaw)
        {
            // text field spam - dont reserialize the string
            return;
        }
        itemFilterRaw = newFilter;
        if (string.IsNullOrEmpty(newFilter))
        {
            // clear button pressed
            SearchFilterField.text = "";
        }
        if (itemFilter == null)
        {
            itemFilter = new ItemFilter();
        }
        else
        {
            itemFilter.Filters.Clear();
        }
        ItemFilter.TryParse(newFilter, itemFilter);

        QueueUpdate(false);
    }

    public void ToggleLinearScale()
    {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count)
        {
            // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
            return;
        }

        var settings = SettingsPerDataType[dataTypePacketIndex];

        switch (settings.ScaleType)
        {
            case SharedStatisticsData.DataDefinition.EScaleType.Linear:
                settings.ScaleType = SharedStatisticsData.DataDefinition.EScaleType.Log;
                break;
            case SharedStatisticsData.DataDefinition.EScaleType.Log:
                settings.ScaleType = SharedStatisticsData.DataDefinition.EScaleType.Linear;
                break;
        }

        SettingsPerDataType[dataTypePacketIndex] = settings;

        SetScaleText(settings.ScaleType);
        QueueUpdate(false);
    }

    public void SetBeginHover(HighlightIdentifier id)
    {
        if (highlightedItem.Add(id))
        {
            QueueUpdate(false);
        }
    }

    public void SetEndHover(HighlightIdentifier id)
    {
        if (highlightedItem.Remove(id))
        {
            QueueUpdate(false);
        }
    }
    public void SetAutoScale(bool enabled)
    {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count)
        {
            // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
            return;
        }
        var settings = SettingsPerDataType[dataTypePacketIndex];

        if (settings.AutoScale != enabled)
        {
            settings.AutoScale = enabled;
            SettingsPerDataType[dataTypePacketIndex] = settings;
            QueueUpdate(false);
        }
    }

    public void SetOnlyChanged(bool enabled)
    {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count)
        {
            // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
            return;
        }
        var settings = SettingsPerDataType[dataTypePacketIndex];
        if (settings.OnlyChanged != enabled)
        {
            settings.OnlyChanged = enabled;
            SettingsPerDataType[dataTypePacketIndex] = settings;
            QueueUpdate(false);
        }
    }

    public void SetDataType(int index)
    {
        if (index >= ModDataPacket.StatisticTypes.Count)
        {
            return;
        }

        int castInd = index;

        if (dataTypePacketIndex != castInd)
        {
            // Clearing hasData blocks redraws until the reply for the new type arrives.
            // QueueUpdate does nothing while hasData is false.
            hasData = false;
            dataTypePacketIndex = index;

            ApplyDataTypeVisualSettings();

            SendRequest();
            QueueUpdate(true);
        }
    }

    void SetScaleText(SharedStatisticsData.DataDefinition.EScaleType type)
    {
        switch (type)
        {
            case SharedStatisticsData.DataDefinition.EScaleType.Linear:
                LinearScaleToggle.GetComponentInChildren<TextMeshProUGUI>().text = Locale.GetTranslation("popup.inventory.stats.scale-log");
                break;
            case SharedStatisticsData.DataDefinition.EScaleType.Log:
                LinearScaleToggle.GetComponentInChildren<TextMeshProUGUI>().text = Locale.GetTranslation("popup.inventory.stats.scale-linear");
                break;
        }
    }

    /// <summary>
    /// Some statistics should be visually displayed differently
    /// </summary>
    void ApplyDataTypeVisualSettings()
    {
        if (dataTypePacketIndex >=  ModDataPacket.StatisticTypes.Count)
        {
            // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
            return;
        }
        var settings = SettingsPerDataType[dataTypePacketIndex];

        SetScaleText(settings.ScaleType);
        Scale.text = settings.Scale.ToString();
        AutoScale.isOn = settings.AutoScale;
        OnlyChanged.isOn = settings.OnlyChanged;
    }

    public void SetScale(string numberStr)
    {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count)
        {
            // invalid index - happens occasionally when switching a filter using keyboard vs dropdown
            return;
        }

        if (int.TryParse(numberStr, out int scale))
        {
            var settings = SettingsPerDataType[dataTypePacketIndex];
            // Values of 9 or below are ignored. Entering any accepted scale turns auto-scale off.
            if (scale > 9 && settings.Scale != scale)
            {
                settings.AutoScale = false;
                AutoScale.isOn = false;
                settings.Scale = scale;
                SettingsPerDataType[dataTypePacketIndex] = settings;
                QueueUpdate(false);
            }
        }
    }

    public void SetPeriod(int periodIdx)
    {
        if (periodIndex != periodIdx)
        {
            periodIndex = periodIdx;
            hasData = false;
            SendRequest();
            QueueUpdate(false);
        }
    }

    public void ShowAll()
    {
        if (hasData)
        {
            var legendIter = LegendScrollview.Implementation;
            int count = legendIter.GetEntryCount();
            for (int i = 0; i < count; i++)
            {
                ref var e = ref legendIter.EntryStartEdit(i);
                if (!e.IsEnabled)
                {
                    e.IsEnabled = true;
                    legendIter.EntryFinishEdit(i);
                }
            }
#pragma warning disable IDE0200
            // lambda
            disabledItems.RemoveWhere((item) => item.DataIndex == dataTypePacketIndex);
#pragma warning restore IDE0200
            highlightedItem.Clear();
            QueueUpdate(false);
        }
    }

    public void HideAll()
    {
        if (hasData)
        {
            var legendIter = LegendScrollview.Implementation;
            int count = legendIter.GetEntryCount();
            for (int i = 0; i < count; i++)
            {
                ref var e = ref legendIter.EntryStartEdit(i);
                if (e.IsEnabled)
                {
                    e.IsEnabled = false;
                    disabledItems.Add(e.Identifier);
                    legendIter.EntryFinishEdit(i);
                }
            }
            highlightedItem.Clear();
            QueueUpdate(false);
        }
    }

    public void SetEnabled(int legendIndex, HighlightIdentifier id, bool enabled)
    {
        // The legend entry is updated right away so the toggle shows the change before the redraw.
        LegendScrollview.Implementation.EntryStartEdit(legendIndex).IsEnabled = enabled;
        if (enabled)
        {
            if (disabledItems.Remove(id))
            {
                QueueUpdate(false);
            }
        }
        else
        {
            if (disabledItems.Add(id))
            {
                QueueUpdate(false);
            }
        }
    }

    private void InstanceReceiveData(ByteReader r)
    {
        bool hadDataBefore = hasData;
        hasData = true;

        var colonyIndex = r.ReadVariableInt();

        // Settings are added once for each new type index and are then kept for the component's
        // lifetime, so user choices survive each refresh.
        bool hadDataTypes = ModDataPacket.StatisticTypes.Count > 0;

        ModDataPacket.Deserialize(r);

        for (int i = 0; i < ModDataPacket.StatisticTypes.Count; i++)
        {
            // add on 
            if (!SettingsPerDataType.ContainsKey(i))
            {
                var dataDefinitionAddMissing = ModDataPacket.StatisticTypes[i];
                // Defaults for a new type: auto scale, a scale of 100, and the change filter and
                // scale type from the server's definition.
                SettingsPerDataType[i] = new VisualizationSettings()
                {
                    AutoScale = true,
                    OnlyChanged = dataDefinitionAddMissing.OnlyShowChanged,
                    Scale = 100,
                    ScaleType = dataDefinitionAddMissing.ScaleType
                };
            }
        }

        UpdateDataSelectionDropdown();
        // if no other data was before hand, apply settings here
        if (!hadDataTypes)
        {
            // first packet should always contain at least the welremex stockpile
            // could also just look for stockpile in the stat types list
            ApplyDataTypeVisualSettings();

        }

        QueueUpdate(false);

        // The image is black until the first data arrives.
        UIImage.color = Color.white;

        if (!hadDataBefore)
        {
            shouldScrollToTop = true;
        }

        timeSendNextRequest = Time.MillisecondsSinceStartThisFrame + ModDataPacket.RequestUpdateIntervalMS;
    }

    /// <summary>
    /// Queue the next update call to update image / legend. 
    /// </summary>
    /// <remarks>Updates are called in <see cref="LateUpdate"/></remarks>
    /// <param name="shouldScrollToTop">Should legend scroll to top</param>
    void QueueUpdate(bool shouldScrollToTop)
    {
        if (hasData)
        {
            shouldUpdateImage = true;
            this.shouldScrollToTop = shouldScrollToTop;
        }
    }

    // Graph parameters has changed
    // Manual refresh by end user
    // time has passed
    public static void ReceiveStats(ByteReader r)
    {
        // The server reply is dropped when the screen is closed or inactive.
        if (Instance == null || !Instance.gameObject.activeInHierarchy)
        {
            return;
        }

        Instance.InstanceReceiveData(r);
    }

    public void SendRequest()
    {
        if (TryGetSelectedColonyID(out var id))
        {
            using (var message = ByteBuilder.Get())
            {
                message.Write(ServerMessageType.StatRequest);
                // Leading version field that the server reads before the colony ID.
                message.WriteVariable(0); // colonyid Version, for future proofing

                message.WriteVariable(id);
                if (dataTypePacketIndex < ModDataPacket.StatisticTypes.Count)
                {
                    message.WriteOptionalString(ModDataPacket.StatisticTypes[dataTypePacketIndex].UniqueKey.Key);
                }
                else if (ModDataPacket.StatisticTypes.Count == 0)
                {
                    // defaults to tracking the welremex stockpile.
                    message.WriteOptionalString("welremex.stockpile");
                }
                else
                {
                    // should never run - index smaller than stat types length
                    message.WriteOptionalString(null);
                }

                message.WriteVariable(periodIndex);

                ClientWrapper.Send(message, NetworkMessageReliability.ReliableWithBuffering);
            }

            // Before any data arrives, a fixed 10 s is used as the retry interval because the
            // server interval is not known yet.
            int requestInterval = hasData ? ModDataPacket.RequestUpdateIntervalMS : 10000;

            timeSendNextRequest = Time.MillisecondsSinceStartThisFrame + requestInterval;
        }
    }

    public static void FillStatsStockpile(
        SharedStatisticsData dataPacket,
        int minValue,
        int maxValue,
        Texture2D image,
        StructList<GraphDataTemp> graphsBuffer,
        IScrollRectNoSizer<InventoryStatisticsScrollview.GraphLegendItem> legend,
        InventoryStatisticsLegendSide legendSide,
        HashSet<HighlightIdentifier> disabledItems,
        HashSet<HighlightIdentifier> highlightedItems,
        SharedStatisticsData.DataDefinition.EScaleType scaleType,
        [NotNull] InventoryStatisticsAxisLeft axisLeft, 
        ushort dataTypeIndex)
    {
        // A floor of 10 on the maximum keeps the range non-empty, and a cap of 0 on the minimum
        // keeps zero always inside the view.
        maxValue = Math.Max(10, maxValue); // ensure valid dimensions
        minValue = Math.Min(0, minValue); // allow negative dimensions (stockpiles, happinees)

        // Resize the legend to the graph count before filling it. Entries are removed from the end
        // so the indices of the remaining entries stay stable.
        while (legend.GetEntryCount() > graphsBuffer.Count)
        {
            int ind = legend.GetEntryCount() - 1;
            legend.EntryStartEdit(ind);
            legend.RemoveAt(legend.GetEntryCount() - 1);
        }

        while (legend.GetEntryCount() < graphsBuffer.Count)
        {
            legend.AppendEntry(new InventoryStatisticsScrollview.GraphLegendItem());
        }

        // Per-frame scratch buffer cleared to transparent; lines add colour into it, and it is
        // converted into the texture at the end.
        var tempCols = new NativeArray<Color>(image.width * image.height, Allocator.Temp, NativeArrayOptions.ClearMemory);

        // conceptually, black is set in the emitted-light context
        // black cannot have light added to it - Instance, black text is hard to see. - thus, transparency is used.
        // When Color32 is sent to <see cref="Texture2D.Apply"/>, colors are automatically overlayed onto black background by drawing system.

        void DrawHorizontalGuideLines()
        {
            axisLeft.Clear();

            // Guide spacing is chosen from whichever side of zero reaches furthest, so a mostly
            // negative range still gets sensible steps.
            int visualMaximum = Math.Max(maxValue, -minValue);

            int graphiclinesFrequency = 1;
            // Reduce to a 1..40 leading figure while tracking the power of ten. Example: 3500
            // becomes 35 with step 100, and the default case then makes the step 600.
            while(visualMaximum > 40)
            {
                visualMaximum /= 10;
                graphiclinesFrequency *= 10;
            }

            switch (visualMaximum)
            {
                // Integer division can make the step 0 here (1 / 5 == 0) when the maximum is
                // small, and the loop below would then redraw the same zero line on every pass.
                // maxValue is raised to at least 10 above, which keeps the leading figure at 10 or
                // more and avoids this.
                case 1: graphiclinesFrequency /= 5; break;
                case 2: graphiclinesFrequency /= 3; break;
                case 3: graphiclinesFrequency /= 2; break;

                case 4:
                case 5:
                case 6:
                case 7: break;

                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15: graphiclinesFrequency *= 2; break;

                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                case 23:
                case 24:
                case 25:
                case 26:
                case 27:
                case 28:
                case 29:
                case 30: graphiclinesFrequency *= 4; break;

                default: graphiclinesFrequency *= 6; break;
            }

            Color lineColor = new Color(0.1f, 0.1f, 0.1f, 0.3f);

            // Try draw negative line vs positive line. Negative exists in
            // welremex stockpile
            bool TryAddLinePosNeg(int sample)
            {
                bool succPos = TryAddLine(sample);
                bool succNeg = TryAddLine(-sample);
                return succPos || succNeg;
            }

            // try add one positive line, only returns variable 
            // after drawing. can use logical or bitflag checks
            // to determine if this sample was in-range at any point,
            // so drawing one not-in-range line doesnt cancel 
            // remaining sample drawing, which skips in-between
            // lines and draws a half-used graph
            bool TryAddLine(int sample)
            {
                float p = GetGraphYCoordinate(minValue, maxValue, scaleType, sample);
                if (p >= 0 && p <= 1)
                {
                    AddLine(p, sample);
                    return true;
                }
                return false;
            }

            void AddLine(float percentage, int value)
            {
                axisLeft.Add(percentage, value);
                int ind = Mathf.FloorToInt(percentage * image.height);
                DrawHorizontalBackgroundLine(tempCols, image.width, image.height, ind, lineColor);
            }

            // since log scaling skews when 10 needs to be drawn,
            // use shifting range for smaller sections
            if (scaleType == SharedStatisticsData.DataDefinition.EScaleType.Log && graphiclinesFrequency >= 10)
            {
                if (TryAddLinePosNeg(graphiclinesFrequency / 2))
                {
                    if (graphiclinesFrequency >= 20)
                    {
                        if (TryAddLinePosNeg(graphiclinesFrequency / 4))
                        {
                            if (graphiclinesFrequency >= 40)
                                TryAddLinePosNeg(graphiclinesFrequency / 8);
                        }
                    }
                }
            }

            int startFrom = graphiclinesFrequency;
            int limit = 0;
            // At most 20 multiples are drawn on each side of zero; the loop stops at the first
            // multiple that lies outside the range on both sides.
            while (limit++ < 20)
            {
                if (!TryAddLinePosNeg(startFrom))
                    break;

                startFrom = startFrom + graphiclinesFrequency;
            }

            if (limit >= 20)
            {
                Log.WriteWarning($"Cancelled drawing guidelines - drawn 20 for min-max {minValue} {maxValue}");
            }


            // A zero baseline is only needed when negative values are shown; otherwise zero is the
            // bottom edge.
            if (minValue < 0)
            {
                AddLine(GetGraphYCoordinate(minValue, maxValue, scaleType, 0), 0);
            }
        }

        // iterates from latest to oldest 
        void DrawVerticalGuideLines()
        {
            var samples = dataPacket.ActiveTimePeriod.Times.Samples;
            if (samples == null)
            {
                return;
            }
            long startSampleCount = dataPacket.ActiveTimePeriod.Times.StartSituation;
            // Samples are in minutes (1440 per day); a vertical line is drawn wherever consecutive
            // absolute times fall on different days.
            long day = startSampleCount / 1440;
            // Integer division: a texture narrower than SampleCapacity gives a step of 0 and
            // stacks every line at the right edge.
            int sampleStep = image.width / dataPacket.SampleCapacity; 
            Color lineColor = new Color(0.1f, 0.1f, 0.1f, 0.3f);

            int sampleCount = samples.Count;
            for (int i = 0; i < sampleCount; i++)
            {
                // Times are stored as deltas, so each absolute time builds on the previous one.
                long currentSample = startSampleCount + samples[i];
                long day2 = currentSample / 1440;
                if (day != day2)
                {
                    int x = image.width - sampleStep * (sampleCount - i);
                    DrawVerticalBackgroundLine(tempCols, image.width, image.height, x, lineColor);
                }
                day = day2;
                startSampleCount = currentSample;
            }
        }

        int currentIndex = 0;
        for (int l = 0; l < graphsBuffer.Count; l++)
        {
            var graphItem = graphsBuffer[l];
            // Colours repeat every six graphs. Since graphs are sorted, the colour belongs to the
            // sort position, not to the item.
            Color col = colorPalette[l % colorPalette.Length];

            bool isEnabled = true;
            bool hasHighlight = false;
            if (disabledItems.Contains(graphItem.Identifier))
            {
                isEnabled = false;
            }

            if (highlightedItems.Count > 0)
            {
                // used is hovering over any of the graph items
                if (!highlightedItems.Contains(graphItem.Identifier))
                {
                    // remove color - graph is not hovered
                    col *= 0.15f;
                }
                else
                {
                    hasHighlight = true;
                }
            }

            ref var entry = ref legend.EntryStartEdit(l);
            entry.GraphColor = (Color32)col;
            entry.IsEnabled = isEnabled;
            entry.HasHighlight = hasHighlight;
            entry.IconType = graphItem.IconType;
            entry.VisualAmount = graphItem.GetVisualAmount();
            entry.UniqueHighlightData = graphItem.UniqueHighlightData;
            entry.DataDefinition = graphItem.DataDefinition;
            entry.LocalizationKey = graphItem.LocalizationKey;
            entry.DataIndex = dataTypeIndex;
            if (entry.IsEnabled || entry.HasHighlight)
            {
                // show graphs which are enabled OR are highlighted
                // if highlight, remove other graphs but keep highlight
                // if not highlight, highlight should be false
                EGraphDrawType type = entry.HasHighlight ? EGraphDrawType.Clamped : EGraphDrawType.OnlyVisible;
                DrawGraph(scaleType, tempCols, image.width, image.height, dataPacket.SampleCapacity, minValue, maxValue, graphItem.GraphItem, col, type);

                if (graphItem.GraphItem.SampleCount > 0)
                {
                    int lastSample = graphItem.GraphItem.GetLastDataEntry();

                    float y = GetGraphYCoordinate(minValue, maxValue, scaleType, lastSample);
                    if (type == EGraphDrawType.Clamped)
                    {
                        // clamp
                        y = Mathf.Clamp01(y);
                        legendSide.SetEntry(currentIndex++, l, ref entry, y);
                    }
                    else if (type == EGraphDrawType.OnlyVisible)
                    {
                        if (y >= 0 && y <= 1)
                        {
                            // dont show in legend if outside bounds
                            legendSide.SetEntry(currentIndex++, l, ref entry, y);
                        }
                    }
                }


            }

            legend.EntryFinishEdit(l);
        }

        // Side labels placed this frame are 0..currentIndex-1; the rest are cleared.
        legendSide.Clear(currentIndex);

        // Guide lines are drawn after the graphs because background lines only fill pixels with
        // alpha below 1, so they never paint over a solid graph.
        DrawHorizontalGuideLines();
        DrawVerticalGuideLines();

        TransformColors(image, tempCols);

        image.Apply(false, false);
    }
    /// <summary>
    /// Given an integer on a y-axis from <paramref name="minValue"/> to <paramref name="maxValue"/>, 
    /// return the height fraction of this value given the exponential scale function specified.
    /// </summary>
    /// <param name="minValue">Intercept of lowest value</param>
    /// <param name="maxValue">Intercept of highest value</param>
    /// <param name="scaleType">Exponential function to manipulate graph height</param>
    /// <param name="sample">Integer to convert</param>
    /// <returns><inheritdoc/></returns>
    public static float GetGraphYCoordinate(int minValue, int maxValue, SharedStatisticsData.DataDefinition.EScaleType scaleType, int sample)
    {
        // Position as a 0..1 fraction of the range; values outside min..max give fractions below 0
        // or above 1, which callers use to skip or clamp. On the log scale only in-range fractions
        // are reshaped, so out-of-range results stay linear.
        float point = Math.InverseLerp(minValue, maxValue, sample);
        if (scaleType == SharedStatisticsData.DataDefinition.EScaleType.Log)
        {
            if (point >= 0 && point <= 1)
            {
                if (minValue < 0)
                {
                    // When the range crosses zero, zero becomes a fixed pivot and each side is
                    // reshaped separately so the zero line does not move. Example: min -100, max
                    // 300 puts zero at 0.25.
                    float middlePoint = Math.InverseLerp(minValue, maxValue, 0);

                    if (sample < 0)
                    {
                        // from 0 to middle
                        float newPoint = 1 - Math.InverseLerp(0, middlePoint, point);
                        newPoint = 1 - Mathf.Pow(newPoint, LOG_SCALE_POWER);
                        point = Math.Lerp(0, middlePoint, newPoint);
                    }
                    else if (sample > 0)
                    {
                        // middle to 1
                        float newPoint = Math.InverseLerp(middlePoint, 1, point);
                        newPoint = Mathf.Pow(newPoint, LOG_SCALE_POWER);
                        point = Math.Lerp(middlePoint, 1, newPoint);
                    }

                }
                else
                {
                    // With power 0.33, a value at 1% of the range lands near 0.22 of the height,
                    // so small amounts stay visible next to large ones.
                    point = Mathf.Pow(point, LOG_SCALE_POWER);
                }
            }
        }
        return point;
    }

    public static void GetGraphsBounds(int? scale, ref StructList<GraphDataTemp> graphs, HashSet<HighlightIdentifier> disabledItems, HashSet<HighlightIdentifier> highlightedItems, out int min, out int max, ushort dataIndex)
    {
        // Bounds take only lines that are enabled or highlighted, then add a 5% margin. Example: a
        // maximum of 200 becomes 210. A minimum is never above 0, and a negative maximum falls
        // back to 100.
        max = int.MinValue;
        min = int.MaxValue;

        if (graphs.Count == 0)
        {
            min = 0;
            max = 100;
        }
        else
        {
            for (int i = 0; i < graphs.Count; i++)
            {
                ref var graph = ref graphs.GetAt(i);

                var itemIdentifier = graph.Identifier;

                if (!disabledItems.Contains(itemIdentifier) || highlightedItems.Contains(itemIdentifier))
                {
                    max = Mathf.Max(graph.Maximum, max);
                    min = Mathf.Min(graph.Minimum, min);
                }
            }

            // Every line was excluded, so a symmetric default range is used.
            if (min == int.MaxValue)
                min = -(scale ?? 100);
            else
                min = Mathf.RoundToInt(min * (1 + 0.05f));


            if (max == int.MinValue)
                max = scale ?? 100;
            else
                max = Mathf.RoundToInt(max * (1 + 0.05f));

            if (max < 0)
                max = 100;

            if (min > 0)
                min = 0;
        }

        // A fixed scale pins the top to that value and limits the bottom to minus that value.
        if (scale != null)
        {
            min = Mathf.Max(min, -scale.Value);
            max = scale.Value;
        }
    }

    // simple transparent pixels blend

    public static void DrawHorizontalBackgroundLine(
        NativeArray<Color> colors,
        int width,
        int height,
        int lineY,
        Color lineColor)
    {
        if (lineY >= height || lineY < 0)
        {
            return;
        }

        for (int x = 0; x < width; x++)
        {
            int i = x + width * lineY;
            Color c = colors[i];
            // Guide colour only fills whatever alpha is left, so opaque pixels stay as they are.
            if(c.a < 1)
                colors[i] = c + (1 - c.a) * lineColor;
        }
    }

    public static void DrawVerticalBackgroundLine(
        NativeArray<Color> colors,
        int width,
        int height,
        int lineX,
        Color lineColor)
    {
        if (lineX >= width || lineX < 0)
        {
            return;
        }

        for (int y = 0; y < height; y++)
        {
            int i = lineX + width * y;
            Color c = colors[i];
            if (c.a < 1)
                colors[i] = c + (1 - c.a) * lineColor;
        }
    }

    /// <summary>
    /// Sets all pixels to one mutation before submitting to GPU:
    /// <para> Color32 { r = 0, g = 0, b = 0, a = 1 } if pixel is transparent</para> 
    /// or
    /// <para> Color32 { r = <see langword="in"/>, g = <see langword="in"/>, b = <see langword="in"/>, a = <see langword="in"/> } if pixel has alpha.</para>
    /// 
    /// By disabling blend mode when submitting to GPU, shaders apply black background to render pipeline.
    /// </summary>
    /// <param name="image"></param>
    /// <param name="tempCols"></param>
    public static void TransformColors(Texture2D image, NativeArray<Color> tempCols)
    {
        // Writes straight into the RGBA32 raw data; the index matches the scratch buffer because
        // both are width*height in the same row order.
        var rawInto = image.GetRawTextureData<Color32>();
        for (int i = 0; i < rawInto.Length; i++)
        {
            var data = tempCols[i];
            Color32 col;
            // Untouched pixels become opaque black. Any other colour is made opaque without
            // premultiplying, which draws it over black at full strength.
            if (data.a == 0)
            {
                col = new Color32(0, 0, 0, 255);
            }
            else if (data.a <= 1)
            {
                data.a = 1;
                col = data;
            }
            else
            {
                // this likely should never run, blending cant exceed 1
                float multiplier = 1 / data.a;
                data.r *= multiplier;
                data.g *= multiplier;
                data.b *= multiplier;
                data.a = 1;
                col = data;
            }

            rawInto[i] = col;
        }
    }

    /// <summary>
    /// How a graph should be drawn
    /// </summary>
    enum EGraphDrawType
    {
        /// <summary>
        /// Allow end points of the graph to be drawn outside of the bounds.
        /// </summary>
        Clamped,          
        
        /// <summary>
        /// Only draw graph if a single point of the graph resides inside the bounds.
        /// </summary>
        OnlyVisible
    }

    /// <summary>
    /// Controls how the graph is displayed, eg controlled by checkboxes/toggles in the UI
    /// Is serialized to/from UI attributes.
    /// </summary>
    public struct VisualizationSettings
    {
        public int Scale;
        public bool AutoScale;
        public SharedStatisticsData.DataDefinition.EScaleType ScaleType;
        public bool OnlyChanged;
    }

    /// <summary>
    /// Draws one graph into the color buffer, within the bounds <paramref name="minValue"/> to <paramref name="maxValue"/>.
    /// </summary>
    /// <param name="scaleType">Vertical Y "linear" interpolation to use</param>
    /// <param name="data">Color buffer to draw into</param>
    /// <param name="width">Displayed image width</param>
    /// <param name="height">Displayed image height</param>
    /// <param name="sampleCapacity">Total number of samples</param>
    /// <param name="minValue">Minimum value in samples</param>
    /// <param name="maxValue">Maximum value in samples</param>
    /// <param name="graphItem">Graph data</param>
    /// <param name="color">Graph color</param>
    /// <param name="drawType">Draw mode to use</param>
    static void DrawGraph(
        SharedStatisticsData.DataDefinition.EScaleType scaleType,
        NativeArray<Color> data,
        int width,
        int height,
        int sampleCapacity,
        int minValue,
        int maxValue,
        GraphItem graphItem,
        Color color,
        EGraphDrawType drawType)
    {

        // Xiaolin Wu's line algorithm

        float fpart(float a)
        {
            return a - Mathf.Floor(a);
        }

        float rfpart(float a)
        {
            return 1 - (a - Mathf.Floor(a));
        }
        int sampleCount = graphItem.SampleCount;
        if (sampleCount <= 0)
        {
            return;
        }

        if (drawType == EGraphDrawType.OnlyVisible)
        {
            graphItem.GetData(out int min, out int max, out _, out _);
            if (min > maxValue || max < minValue)
                return; // kill if entirely out of bounds
        }
        

        // The newest sample sits at the right edge, and shorter histories start further right.
        int sampleStep = width / sampleCapacity;
        int maxY = height - 1;
        int previousSample = graphItem.StartSituation;
        float startY = GetGraphYCoordinate(minValue, maxValue, scaleType, previousSample) * (float)maxY;
        float startX = width - sampleStep * sampleCount;

        void AddPixel(int x, int y, float strength)
        {
            switch (drawType)
            {
                case EGraphDrawType.OnlyVisible:
                    if (x >= width || y >= height || x < 0 || y < 0)
                        return;
                    break;
                case EGraphDrawType.Clamped:
                    if (x >= width || x < 0)
                        return;
                    // clamp y
                    if (y < 0)
                        y = 0;
                    else if (y >= height)
                        y = height - 1;
                    break;
            }

            int index = x + y * width;
            // Additive blending: where lines overlap, their values add up and alpha can go above
            // 1, which TransformColors later normalises.
            data[index] = data[index] + strength * color;
        }
        void DrawLine(float endX, float endY)
        {
            // Variable names are swapped on purpose: the x0/y0 pairs hold the Y values and x1/y1
            // hold the X values. The code below keeps this mapping, so renaming them must be done
            // throughout.
            float x0 = startY;
            float y0 = endY;
            float x1 = startX;
            float y1 = endX;

            bool steep = Mathf.Abs(y0 - x0) > Mathf.Abs(y1 - x1);

            if (steep)
            {
                Helper.Swap(ref x1, ref x0);
                Helper.Swap(ref y1, ref y0);
            }
            if (x1 > y1)
            {
                Helper.Swap(ref x1, ref y1);
                Helper.Swap(ref x0, ref y0);
            }

            float dx = y1 - x1;
            float dy = y0 - x0;

            float gradient;
            // A vertical segment of zero length gets an arbitrary gradient to avoid a division by
            // zero.
            if (dx == 0)
                gradient = 1;
            else
                gradient = dy / dx;

            // handle first endpoint

            int xEnd = (int)Mathf.Round(x1);
            float yEnd = x0 + gradient * (xEnd - x1);
            float xGap = rfpart(x1 + 0.5f);
            int xpxl1 = xEnd; // x-tile 0
            int ypxl1 = Mathf.FloorToInt(yEnd);
            if (steep)
            {
                AddPixel(ypxl1, xpxl1, rfpart(yEnd) * xGap);
                AddPixel(ypxl1 + 1, xpxl1, fpart(yEnd) * xGap);
            }
            else
            {
                AddPixel(xpxl1, ypxl1, rfpart(yEnd) * xGap);
                AddPixel(xpxl1, ypxl1 + 1, fpart(yEnd) * xGap);
            }

            float intery = yEnd + gradient; // first x-intersection for the main loop

            // handle second endpoint

            xEnd = (int)Mathf.Round(y1);
            yEnd = y0 + gradient * (xEnd - y1);
            xGap = fpart(y1 + 0.5f);
            int xpxl2 = xEnd; // y-tile N
            int ypxl2 = Mathf.FloorToInt(yEnd);
            if (steep)
            {
                AddPixel(ypxl2, xpxl2, rfpart(yEnd) * xGap);
                AddPixel(ypxl2 + 1, xpxl2, fpart(yEnd) * xGap);
            }
            else
            {
                AddPixel(xpxl2, ypxl2, rfpart(yEnd) * xGap);
                AddPixel(xpxl2, ypxl2 + 1, fpart(yEnd) * xGap);
            }


            // main loop
            if (steep)
                for (int x = xpxl1 + 1; x < xpxl2; x++)
                {
                    AddPixel(Mathf.FloorToInt(intery), x, rfpart(intery));
                    AddPixel(Mathf.FloorToInt(intery) + 1, x, fpart(intery));
                    intery += gradient;
                }
            else
                for (int x = xpxl1 + 1; x < xpxl2; x++)
                {
                    AddPixel(x, Mathf.FloorToInt(intery), rfpart(intery));
                    AddPixel(x, Mathf.FloorToInt(intery) + 1, fpart(intery));
                    intery += gradient;
                }
        }

        // samples are stored as deltas, starting from the start situation,
        // meaning that the first sample will be startSample + sample[0]
        for (int i = 0; i < sampleCount; i++)
        {
            // Samples are deltas from the previous value, starting at StartSituation.
            int sample = graphItem.Samples[i] + previousSample;

            float sampleY = GetGraphYCoordinate(minValue, maxValue, scaleType, sample) * maxY;
            float sampleX = startX + sampleStep;

            DrawLine(sampleX, sampleY);

            previousSample = sample;
            startY = sampleY;
            startX = sampleX;
        }

    }
}
