namespace Shared
{
    /// <summary>
    /// Sent as the first byte of an NPCIndicator message. None removes the indicator.
    /// </summary>
    public enum NPCIndicatorType : byte
    {
        None,
        Icon,
        Science,
        Health
    }
}
