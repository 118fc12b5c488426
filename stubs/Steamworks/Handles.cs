// Stand-in for Steamworks.NET's id and handle types: plain value wrappers with value equality.
namespace Steamworks
{
    /// <summary>
    /// IsValid here tests only that universe and account type are nonzero; Steamworks.NET also
    /// rejects out-of-range types and universes and individual ids with account 0.
    /// </summary>
    public readonly record struct CSteamID(ulong m_SteamID) : System.IComparable<CSteamID>
    {
        /// <summary>Valid when the id names a universe and an account type.</summary>
        public bool IsValid() => (m_SteamID >> 56) != 0 && ((m_SteamID >> 52) & 0xF) != 0;
        public AccountID_t GetAccountID() => new AccountID_t((uint)m_SteamID);
        public int CompareTo(CSteamID other) => m_SteamID.CompareTo(other.m_SteamID);
        public override string ToString() => m_SteamID.ToString();
    }

    public readonly record struct AccountID_t(uint m_AccountID);

    public readonly record struct AppId_t(uint m_AppId);

    public readonly record struct HAuthTicket(uint m_HAuthTicket);

    public readonly record struct PublishedFileId_t(ulong m_PublishedFileId) : System.IComparable<PublishedFileId_t>
    {
        public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(0);
        public int CompareTo(PublishedFileId_t other) => m_PublishedFileId.CompareTo(other.m_PublishedFileId);
        public override string ToString() => m_PublishedFileId.ToString();
    }

    public readonly record struct UGCUpdateHandle_t(ulong m_UGCUpdateHandle);

    public readonly record struct UGCQueryHandle_t(ulong m_UGCQueryHandle);

    public readonly record struct SteamAPICall_t(ulong m_SteamAPICall)
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
    }

    public readonly record struct HServerListRequest(System.IntPtr m_HServerListRequest)
    {
        public static readonly HServerListRequest Invalid = new HServerListRequest(System.IntPtr.Zero);
    }

    public readonly record struct HServerQuery(int m_HServerQuery)
    {
        public static readonly HServerQuery Invalid = new HServerQuery(-1);
    }
}
