using System;

namespace Welremex.Collections
{
	/// <summary>
	/// Bits packed in ints, bit i in Data[i / 32] at bit i % 32; Data is open so callers can work on
	/// whole ints at a time.
	/// </summary>
	public class BitArray
	{
		public readonly int[] Data;

		public BitArray(int length)
		{
			Data = new int[(length + 31) >> 5];
		}

		/// <summary>
		/// Reads (length + 7) / 8 bytes, the lowest bit of the first byte being bit 0.
		/// </summary>
		public BitArray(int length, ByteReader reader) : this(length)
		{
			int byteCount = (length + 7) >> 3;
			for (int i = 0; i < byteCount; i++)
			{
				Data[i >> 2] |= reader.ReadU8() << ((i & 3) << 3);
			}
		}

		public bool this[int index]
		{
			get { return (Data[index >> 5] & (1 << index)) != 0; }
			set
			{
				if (value)
				{
					Data[index >> 5] |= 1 << index;
				}
				else
				{
					Data[index >> 5] &= ~(1 << index);
				}
			}
		}

		/// <summary>
		/// Sets the bit; returns whether it was false before.
		/// </summary>
		public bool SetBitTrue(int index)
		{
			int mask = 1 << index;
			ref int data = ref Data[index >> 5];
			if ((data & mask) != 0)
			{
				return false;
			}
			data |= mask;
			return true;
		}

		/// <summary>
		/// The two bits from index up (index is even, so they never straddle two ints), as 0 to 3.
		/// </summary>
		public int Read2Bits(int index)
		{
			return (Data[index >> 5] >> index) & 3;
		}

		/// <summary>
		/// Fills every int of Data with the given bit pattern.
		/// </summary>
		public void SetAll(int pattern)
		{
			Array.Fill(Data, pattern);
		}

		public void SetAll(bool value)
		{
			SetAll(value ? -1 : 0);
		}
	}
}
