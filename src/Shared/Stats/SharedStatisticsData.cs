using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
    /// <summary>
    /// Statistics of one colony for one time period, as the server sends them in ReceiveStatistics.
    /// </summary>
    public class SharedStatisticsData
    {
        public class DataDefinition
        {
            public enum EShownIntegerType : byte
            {
                DeltasSum,
                LastSample
            }

            public enum EGraphSortType : byte
            {
                DeltasSum,
                Maximum
            }

            public enum EScaleType : byte
            {
                Linear,
                Log
            }

            public struct DataKey
            {
                public string Key;
            }

            /// <summary>
            /// The key the client sends back in StatRequest to ask for this statistic.
            /// </summary>
            public DataKey UniqueKey;
            public string LocalizationKey;
            public EShownIntegerType ShownIntegerType;
            public EGraphSortType SortType;
            public EScaleType ScaleType;
            public bool OnlyShowChanged;
        }

        public class DataEntry
        {
            public GraphItem GraphItem = new GraphItem();
            public ushort IconType;
            /// <summary>
            /// Null or empty names the entry by its icon type.
            /// </summary>
            public string LocalizationKey;
            public ushort UniqueHighlightData;
            /// <summary>
            /// 0 keeps the entry out of the item filter.
            /// </summary>
            public ushort FilterItemType;
        }

        public class TimePeriod
        {
            /// <summary>
            /// In minutes of game time: StartSituation, then one delta per sample.
            /// </summary>
            public TimeSamples Times = new TimeSamples();
        }

        public class TimeSamples
        {
            public long StartSituation;
            /// <summary>
            /// Null until the first data arrives.
            /// </summary>
            public List<int> Samples;
        }

        public List<DataDefinition> StatisticTypes = new List<DataDefinition>();
        public List<DataEntry> Entries = new List<DataEntry>();
        public int RequestUpdateIntervalMS;
        public int SampleCapacity;
        public TimePeriod ActiveTimePeriod = new TimePeriod();

        /// <summary>
        /// Order: varint request interval, varint sample capacity; varuint count of definitions
        /// (string key, string localization key, byte shown type, byte sort type, byte scale type,
        /// bool only changed); the period's S64 start and varuint count of varint deltas; varuint
        /// count of entries (varushort icon, optional string localization key, varushort highlight
        /// data, varushort filter type, then the graph item).
        /// </summary>
        public void Deserialize(ByteReader reader)
        {
            RequestUpdateIntervalMS = reader.ReadVariableInt();
            SampleCapacity = reader.ReadVariableInt();

            StatisticTypes.Clear();
            for (uint count = reader.ReadVariableUInt(); count > 0; count--)
            {
                DataDefinition definition = new DataDefinition();
                definition.UniqueKey.Key = reader.ReadString();
                definition.LocalizationKey = reader.ReadString();
                definition.ShownIntegerType = (DataDefinition.EShownIntegerType)reader.ReadU8();
                definition.SortType = (DataDefinition.EGraphSortType)reader.ReadU8();
                definition.ScaleType = (DataDefinition.EScaleType)reader.ReadU8();
                definition.OnlyShowChanged = reader.ReadBool();
                StatisticTypes.Add(definition);
            }

            TimeSamples times = ActiveTimePeriod.Times;
            times.StartSituation = reader.ReadS64();
            times.Samples = new List<int>();
            for (uint count = reader.ReadVariableUInt(); count > 0; count--)
            {
                times.Samples.Add(reader.ReadVariableInt());
            }

            Entries.Clear();
            for (uint count = reader.ReadVariableUInt(); count > 0; count--)
            {
                DataEntry entry = new DataEntry();
                entry.IconType = reader.ReadVariableUShort();
                entry.LocalizationKey = reader.ReadOptionalString();
                entry.UniqueHighlightData = reader.ReadVariableUShort();
                entry.FilterItemType = reader.ReadVariableUShort();
                entry.GraphItem.Deserialize(reader);
                Entries.Add(entry);
            }
        }
    }
}
