using Newtonsoft.Json;

namespace proxyServer.EagleEyeIntegration.Models
{
    /// <summary>
    /// Feed information from Eagle Eye API
    /// </summary>
    public class FeedInfo
    {
        /// <summary>
        /// Device ID for the feed
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Feed ID (camera stream ID)
        /// </summary>
        public string FeedId { get; set; }

        /// <summary>
        /// Feed type (e.g., "video")
        /// </summary>
        public string FeedType { get; set; }

        /// <summary>
        /// Media type
        /// </summary>
        public string MediaType { get; set; }

        /// <summary>
        /// HTTPS URL for audio push operations (if available)
        /// </summary>
        public string AudioPushHttpsUrl { get; set; }
    }
}
