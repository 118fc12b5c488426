using System;

namespace Welremex
{
    /// <summary>
    /// An inclusive block box from min to max.
    /// </summary>
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        public Vector3Int min;
        public Vector3Int max;

        public BoundsInt(Vector3Int min, Vector3Int max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>
        /// max - min, so one less than the block count on each axis.
        /// </summary>
        public Vector3Int Size { get { return max - min; } }

        public static bool operator ==(BoundsInt a, BoundsInt b) { return a.min == b.min && a.max == b.max; }
        public static bool operator !=(BoundsInt a, BoundsInt b) { return !(a == b); }

        public bool Equals(BoundsInt other) { return this == other; }
        public override bool Equals(object obj) { return obj is BoundsInt other && this == other; }
        public override int GetHashCode() { return HashCode.Combine(min, max); }
    }
}
