namespace Shared.Options
{
    /// <summary>
    /// Stored as a number in the world settings: 0 is Base, 1 is Singleplayer and 2 is CoopHosted.
    /// </summary>
    public enum EWorldType
    {
        Base,
        Singleplayer,
        CoopHosted
    }
}
