namespace Shared.Networking
{
    /// <summary>
    /// How a message is sent; the values equal Steam's EP2PSend, which NetworkSteam casts to.
    /// </summary>
    public enum NetworkMessageReliability
    {
        Unreliable = 0,
        UnreliableNoDelay = 1,
        Reliable = 2,
        ReliableWithBuffering = 3,
    }
}
