namespace Shared.Options
{
    /// <summary>
    /// Settings for a world the server creates. The field names are the keys the server reads from
    /// sp_options.json.
    /// </summary>
    public class NewWorldOptions
    {
        public string WorldName;
        public int Seed;
        public byte DayMonstersLevel;
        public byte NightMonstersLevel;
        public bool EnableHappiness;
        public EWorldType WorldType;
    }
}
