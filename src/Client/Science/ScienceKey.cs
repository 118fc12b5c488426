using System;

namespace Client.Science
{
	/// <summary>
	/// Identifies a researchable; sorts by index.
	/// </summary>
	public struct ScienceKey : IComparable<ScienceKey>, IEquatable<ScienceKey>
	{
		public uint Index { get; private set; }

		public ScienceKey(uint index)
		{
			Index = index;
		}

		/// <summary>
		/// Null when no science has been received or the key is unknown.
		/// </summary>
		public Researchable Researchable
		{
			get
			{
				ScienceManager science = GameManager.WorldContext.Science;
				if (science != null && science.Researchables.TryGetValue(this, out Researchable researchable))
				{
					return researchable;
				}
				return null;
			}
		}

		public int CompareTo(ScienceKey other)
		{
			return Index.CompareTo(other.Index);
		}

		public bool Equals(ScienceKey other)
		{
			return Index == other.Index;
		}

		public override bool Equals(object obj)
		{
			return obj is ScienceKey other && Equals(other);
		}

		public override int GetHashCode()
		{
			return Index.GetHashCode();
		}
	}
}
