using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
    /// <summary>
    /// One series of a statistic. Samples are deltas: sample i is StartSituation plus the deltas
    /// up to and including i.
    /// </summary>
    public class GraphItem
    {
        public int StartSituation;
        public readonly List<int> Samples = new List<int>();

        public int SampleCount => Samples.Count;

        /// <summary>
        /// True when any sample differs from the one before it.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                for (int i = 0; i < Samples.Count; i++)
                {
                    if (Samples[i] != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The bounds take the start situation as well, since the drawn line starts there. With no
        /// samples all four values come from the start situation.
        /// </summary>
        public void GetData(out int min, out int max, out int last, out int deltasSum)
        {
            min = max = last = StartSituation;
            deltasSum = 0;
            for (int i = 0; i < Samples.Count; i++)
            {
                deltasSum += Samples[i];
                last += Samples[i];
                min = Math.Min(min, last);
                max = Math.Max(max, last);
            }
        }

        public int GetLastDataEntry()
        {
            GetData(out _, out _, out int last, out _);
            return last;
        }

        /// <summary>
        /// Varint start, then a varuint count of varint deltas.
        /// </summary>
        public void Deserialize(ByteReader reader)
        {
            StartSituation = reader.ReadVariableInt();
            Samples.Clear();
            for (uint count = reader.ReadVariableUInt(); count > 0; count--)
            {
                Samples.Add(reader.ReadVariableInt());
            }
        }
    }
}
