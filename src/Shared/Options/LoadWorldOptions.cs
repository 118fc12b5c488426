namespace Shared.Options
{
    /// <summary>
    /// Names the saved world the server loads.
    /// </summary>
    public class LoadWorldOptions
    {
        public string WorldName;
    }
}
