/*
 * Holds Avigilon connection and capacity settings with defaults, and checks two of them.
 */
using Newtonsoft.Json;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// AvigilonConfiguration aggregates all Avigilon configuration settings
    /// </summary>
    public class AvigilonConfiguration
    {
        public int DefaultPort { get; set; } = 8080;
        public int ConnectionTimeoutSeconds { get; set; } = 30;
        public int MaxConcurrentStreams { get; set; } = 50;
        public int MaxConcurrentPlaybacks { get; set; } = 20;
        public string PreferredMediaCoding { get; set; } = "H264";

        public static AvigilonConfiguration CreateDefault() => new AvigilonConfiguration();

        /// <summary>
        /// Validate configuration values
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            // Checks stop at the first failure and return its message, and only the timeout and
            // stream count are tested. MaxConcurrentStreams 1000 passes while 0 or 1001 fails, and
            // the port, playback limit and coding are accepted as set.
            if (ConnectionTimeoutSeconds <= 0)
            {
                errorMessage = "Connection timeout must be greater than 0";
                return false;
            }

            if (MaxConcurrentStreams <= 0 || MaxConcurrentStreams > 1000)
            {
                errorMessage = "Max concurrent streams must be between 1 and 1000";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }
    }
}
