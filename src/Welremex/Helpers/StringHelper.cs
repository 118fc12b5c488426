using System;

namespace Welremex.Helpers
{
    /// <summary>
    /// String search helpers.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Binary search over keys[start .. start + count), sorted ordinally, for the key equal to
        /// str's part [strIndex .. strIndex + strLength), with no substring made. Gives its index,
        /// or a negative number when no key equals the part (keys that merely start with it do
        /// not count).
        /// </summary>
        public static int OrdinalStartsWithBinarySearch(string[] keys, int start, int count, string str, int strIndex, int strLength)
        {
            ReadOnlySpan<char> part = str.AsSpan(strIndex, strLength);
            int low = start;
            int high = start + count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int c = keys[mid].AsSpan().SequenceCompareTo(part);
                if (c == 0)
                {
                    return mid;
                }
                if (c < 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return ~low;
        }
    }
}
