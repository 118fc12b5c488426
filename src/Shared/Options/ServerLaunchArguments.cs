using System.Collections.Generic;

namespace Shared.Options
{
    /// <summary>
    /// Everything the client hands to the server process it starts, written to sp_options.json.
    /// Only one of NewOptions and LoadOptions is set.
    /// </summary>
    public class ServerLaunchArguments
    {
        public class AutoLaunchArgs
        {
            /// <summary>
            /// The server quits when this process is gone.
            /// </summary>
            public int ParentProcessID;
            /// <summary>
            /// The port the client listens on for the server to connect back to.
            /// </summary>
            public int SinglePlayerPort;
        }

        public AutoLaunchArgs AutoLaunchArguments;
        public HostingSettingsData ServerSettings;
        public NewWorldOptions NewOptions;
        public LoadWorldOptions LoadOptions;
        /// <summary>
        /// Workshop id and folder of each subscribed mod; null without Steam.
        /// </summary>
        public List<(ulong workshopID, string fileLocation)> ModLocations;
    }
}
