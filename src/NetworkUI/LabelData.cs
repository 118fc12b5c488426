using Welremex;
using Welremex.UI.Localization;
using UnityEngine;

namespace NetworkUI
{
	/// <summary>
	/// Text of a network UI label with its look. A colour with alpha below 0 means the menu's text
	/// colour.
	/// </summary>
	public struct LabelData
	{
		public enum ELocalizationType : byte
		{
			/// <summary>
			/// The text is shown as given.
			/// </summary>
			Default,
			/// <summary>
			/// The text is a key looked up in the localization.
			/// </summary>
			FromDataBase
		}

		public string text;
		public ELocalizationType localizationType;
		public Color color;
		public TextAnchor alignment;
		public int maxFontSize;

		public LabelData(string text, TextAnchor alignment, int maxFontSize, ELocalizationType localizationType = ELocalizationType.Default)
		{
			this.text = text;
			this.localizationType = localizationType;
			color = new Color(1f, 1f, 1f, -1f);
			this.alignment = alignment;
			this.maxFontSize = maxFontSize;
		}

		/// <summary>
		/// Reads what WriteTo writes.
		/// </summary>
		public LabelData(ByteReader reader)
		{
			text = reader.ReadString();
			localizationType = (ELocalizationType)reader.ReadU8();
			color = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
			alignment = (TextAnchor)reader.ReadU8();
			maxFontSize = reader.ReadVariableInt();
		}

		/// <summary>
		/// String text, byte localization type, four F32 colour parts, byte alignment, varint
		/// maximum font size.
		/// </summary>
		public void WriteTo(ByteBuilder b)
		{
			b.Write(text);
			b.Write((byte)localizationType);
			b.Write(color.r);
			b.Write(color.g);
			b.Write(color.b);
			b.Write(color.a);
			b.Write((byte)alignment);
			b.WriteVariable(maxFontSize);
		}

		public string GetLocalizedText()
		{
			return localizationType == ELocalizationType.FromDataBase ? Locale.GetTranslation(text) : text;
		}
	}
}
