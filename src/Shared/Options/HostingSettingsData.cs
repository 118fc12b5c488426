namespace Shared.Options
{
    /// <summary>
    /// Hosting settings of one world, saved per world by the client and passed to the server. The
    /// initial values are the defaults of a fresh "{}".
    /// </summary>
    public class HostingSettingsData
    {
        public EServerNetworkType NetworkType;
        public string ServerName;
        public string ServerPassword;
        public ushort ServerGamePort = 42060;
    }
}
