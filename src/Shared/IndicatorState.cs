/*
 * Holds one NPC indicator's display state and converts it to and from a compact byte form. The
 * state is a ushort payload, how long to show it, strike-through and green flags, and its
 * indicator kind. Two constructors build Icon indicators from an item index or an item name. Two
 * take an explicit kind, with or without data, and fix strike-through off and green on. WriteTo
 * and the ByteReader constructor must keep the same field order.
 */
using System.Runtime.CompilerServices;
using Welremex;

namespace Shared
{
    public struct IndicatorState
    {
        public ushort Data;
        public float TimeToShowIndicator;
        public bool StrikeThrough;
        public bool GreenColor;
        public NPCIndicatorType IndicatorType;
        public const byte PacketUseNPCID = 0;
        public const byte PacketUseLocation = 1;

        public IndicatorState(float timeToShow, ushort iconType = 0, bool striked = false, bool green = true)
        {
            this.Data = iconType;
            this.TimeToShowIndicator = timeToShow;
            this.StrikeThrough = striked;
            this.GreenColor = green;
            this.IndicatorType = NPCIndicatorType.Icon;
        }

        public IndicatorState(float timeToShow, string iconType = "missingerror", bool striked = false, bool green = true)
        {
			// Data is filled through the out parameter of the name lookup.
			ItemTypes.IndexLookup.TryGetIndex(iconType, out this.Data);
            this.TimeToShowIndicator = timeToShow;
            this.StrikeThrough = striked;
            this.GreenColor = green;
            this.IndicatorType = NPCIndicatorType.Icon;
        }
        
        /// <summary>
        /// Data is left at 0 because this kind carries no payload.
        /// </summary>
        public IndicatorState(float timeToShow, NPCIndicatorType type)
        {
            this.IndicatorType = type;
            this.TimeToShowIndicator = timeToShow;
            this.StrikeThrough = false;
            this.GreenColor = true;
            this.Data = 0;
        }
        public IndicatorState(float timeToShow, NPCIndicatorType type, ushort data)
        {
            this.IndicatorType = type;
            this.TimeToShowIndicator = timeToShow;
            this.StrikeThrough = false;
            this.GreenColor = true;
            this.Data = data;
        }
        /// <summary>
        /// Reads u16 Data, f32 time, then one flag byte, the order WriteTo writes them. The kind is
        /// not in the payload, so the caller must already know it.
        /// </summary>
        public IndicatorState(NPCIndicatorType type, ByteReader reader)
        {
            this.IndicatorType = type;
            this.Data = reader.ReadU16();
            this.TimeToShowIndicator = reader.ReadF32();
            byte flags = reader.ReadU8();
            // Bit 0 is strike-through and bit 1 is green, so a flag byte of 3 sets both and 2 sets
            // only green.
            this.StrikeThrough = (flags & 0x1) != 0;
            this.GreenColor = (flags & 0x2) != 0;
            
        }

        public void WriteTo(ByteBuilder b)
        {
            b.Write(this.Data);
            b.Write(this.TimeToShowIndicator);
            // Packs the two flags into one byte, e.g. struck and green gives 1 + 2 = 3, which the
            // reader constructor decodes back.
            b.Write((byte)((this.StrikeThrough ? 1 : 0) + (this.GreenColor ? 2 : 0)));
        }
    }
}
