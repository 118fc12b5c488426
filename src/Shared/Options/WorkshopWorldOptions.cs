namespace Shared.Options
{
    /// <summary>
    /// A workshop scenario copied from WorkshopPath into the saved world WorldName.
    /// </summary>
    public class WorkshopWorldOptions
    {
        public string WorldName;
        public string WorkshopPath;
    }
}
