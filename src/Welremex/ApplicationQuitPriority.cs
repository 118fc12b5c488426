namespace Welremex
{
    /// <summary>
    /// Named priorities for Application.OnQuit; hooks run from low to high.
    /// </summary>
    public static class ApplicationQuitPriority
    {
        public const int Last = int.MaxValue;
    }
}
