/*
 * Identifies a network peer either as a Steam account or as one of the fixed roles local host,
 * server or invalid, stored as a type tag plus a 64-bit Steam ID that only the Steam tag fills.
 * Values round-trip through a fixed nine-byte binary form via ByteReader and ByteBuilder, and
 * through a "type.id" string via ToString, Parse and TryParse. Equality and ordering both go
 * through CompareTo, and for the three fixed roles the Steam ID is ignored.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Welremex;
using Steamworks;

/// <summary>
/// Lets string values such as "1.123" convert to a NetworkID through Parse; only strings are
/// accepted as a source.
/// </summary>
[TypeConverter(typeof(NetworkID.NetworkIDConverter))]
public struct NetworkID : IComparable<NetworkID>, IEquatable<NetworkID>
{
	private class NetworkIDConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return NetworkID.Parse((string)value);
		}
	}

	public enum IDType : byte
	{
		/// <summary>
		/// Value 0, so default(NetworkID) is Invalid.
		/// </summary>
		Invalid,
		Steam,
		LocalHost,
		Server
	}

	public readonly IDType type;
	public readonly CSteamID steamID;

	public static readonly NetworkID LocalHost = new NetworkID(IDType.LocalHost);
	public static readonly NetworkID Invalid = new NetworkID(IDType.Invalid);
	public static readonly NetworkID Server = new NetworkID(IDType.Server);

	public NetworkID (CSteamID id)
	{
		type = IDType.Steam;
		steamID = id;
	}

	public NetworkID (IDType EmptyType)
	{
		type = EmptyType;
		steamID = default(CSteamID);
	}

	/// <summary>
	/// Always consumes eight bytes after the tag, matching GetBytes, so non-Steam entries keep the
	/// same nine-byte width and the reader stays aligned.
	/// </summary>
	public NetworkID (ByteReader data)
	{
		type = (IDType)data.ReadU8();
		steamID = default(CSteamID);
		switch (type)
		{
			case IDType.Steam:
			{
				steamID = new CSteamID(data.ReadU64());
				break;
			}
			default:
			{
				data.ReadU64();
				break;
			}
		}
	}

	public bool IsValid
	{
		get
		{
			switch (type) {
				case IDType.Invalid:
				{
					return false;
				}
				case IDType.Steam:
				{
					return steamID.IsValid();
				}
				// Any tag value other than Invalid and Steam, including unnamed byte values,
				// counts as valid.
				default:
				{
					return true;
				}
			}
		}
	}

	public void GetBytes(ByteBuilder b)
	{
		b.Write((byte)type);
		switch (type)
		{
			case IDType.Steam:
			{
				b.Write(steamID.m_SteamID);
				break;
			}
			default:
			{
				// Zero padding keeps every entry nine bytes long for the reader.
				b.Write((ulong)0);
				break;
			}
		}
	}

	public override bool Equals (Object obj)
	{
		return obj is NetworkID && this.Equals((NetworkID)obj);
	}

	public bool Equals (NetworkID other)
	{
		return this == other;
	}

	/// <summary>
	/// Matches ==: non-Steam values hash only their tag, since CompareTo ignores their Steam ID.
	/// </summary>
	public override int GetHashCode ()
	{
		switch (type)
		{
			case IDType.Steam:
			{
				return steamID.m_SteamID.GetHashCode();
			}
			default:
			{
				return ((byte)type).GetHashCode();
			}
		}
	}

	/// <summary>
	/// Orders by tag first, so every Steam ID (tag 1) sorts before LocalHost (2), which sorts
	/// before Server (3).
	/// </summary>
	public int CompareTo(NetworkID other)
	{
		int cmp = ((byte)type).CompareTo((byte)other.type);
		if (cmp != 0) return cmp;
		switch (type)
		{
			case IDType.Invalid:
			case IDType.LocalHost:
			case IDType.Server:
			{
				return 0;
			}
			default:
			{
				return steamID.CompareTo(other.steamID);
			}
		}
	}

	public static bool operator !=(NetworkID a, NetworkID b) => a.CompareTo(b) != 0;
	public static bool operator ==(NetworkID a, NetworkID b) => a.CompareTo(b) == 0;

	/// <summary>
	/// Without a dot, Substring(0, -1) throws; any exception is logged and rethrown. Text after the
	/// dot is ignored for non-Steam tags, so "2.0" and "2.999" both give LocalHost.
	/// </summary>
	public static NetworkID Parse(string s)
	{
		try {
			int split = s.IndexOf('.');
			IDType t = (IDType)(byte)int.Parse(s.Substring(0, split));
			switch (t) {
				case IDType.Steam:
				{
					return new NetworkID(new CSteamID(ulong.Parse(s.Substring(split + 1, s.Length - 1 - split))));
				}
				default:
				{
					return new NetworkID(t);
				}
			}
		} catch (Exception) {
			Log.WriteError("Exception parsing NetworkID " + s);
			throw;
		}
	}

	/// <summary>
	/// Missing dots and non-numeric parts return false with default(NetworkID), which is Invalid.
	/// </summary>
	public static bool TryParse(string s, out NetworkID networkID)
	{
		int split = s.IndexOf('.');
		if (split < 0)
		{
			networkID = default(NetworkID);
			return false;
		}
		int tint;
		if (!int.TryParse(s.Substring(0, split), out tint))
		{
			networkID = default(NetworkID);
			return false;
		}
		IDType t = (IDType)(byte)tint;

		switch (t)
		{
			case IDType.Steam:
			{
				ulong steamID;
				if (!ulong.TryParse(s.Substring(split + 1, s.Length - 1 - split), out steamID))
				{
					networkID = default(NetworkID);
					return false;
				}
				networkID = new NetworkID(new CSteamID(steamID));
				return true;
			}
			default:
			{
				networkID = new NetworkID(t);
				return true;
			}
		}
	}

	public override String ToString ()
	{
		// Server prints as "3.0", which Parse reads back as Server.
		return string.Format("{0}.{1}", (int)type, steamID.m_SteamID);
	}

	public string ToStringReadable()
	{
		switch (type)
		{
			case IDType.LocalHost:
			{
				return "Localhost";
			}
			case IDType.Server:
			{
				return "Server";
			}
			case IDType.Steam:
			{
				return string.Format("Steam: {0}", steamID.m_SteamID);
			}
			default:
			{
				return "Invalid";
			}
		}
	}
}
