namespace Shared.Networking
{
    /// <summary>
    /// Sent as a ushort with ConnectionRefused; 0 and unknown values show the generic text.
    /// NetworkSteam gives 4 when the client finds the server's version not connectable.
    /// </summary>
    public enum ConnectionRefusalReason : ushort
    {
        MaxPlayerCount = 1,
        BlackListed = 2,
        NotOnWhiteList = 3,
        VersionMismatchFromClient = 4,
        Incompatible = 5,
        VersionMismatchFromServer = 6,
        InvalidTicket = 7,
        InvalidPassword = 8,
    }
}
