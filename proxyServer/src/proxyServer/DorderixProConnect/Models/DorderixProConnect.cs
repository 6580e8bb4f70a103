using System.Xml.Serialization;

namespace proxyServer.DorderixProConnect.Models
{
    /// <summary>
    /// DorderixProConnect SDK message type codes
    /// </summary>
    internal enum MessageType
    {
        /// <summary>
        /// These are SDK message numbers, and they are not contiguous; 6–12 and others are absent,
        /// so do not treat them as a dense range.
        /// </summary>
        INS_PLAY_EXCEPTION = 0,                 // Failed to play
        INS_PLAY_RECONNECT = 1,                 // Reconnecting the stream
        INS_PLAY_RECONNECT_EXCEPTION = 2,       // Failed to reconnect the stream
        INS_PLAY_START = 3,                     // Start playback
        INS_PLAY_STOP = 4,                      // Playback stopped
        INS_PLAY_ARCHIVE_END = 5,               // Playback ended
        INS_DOWNLOAD_START = 13,                // Start download
        INS_DOWNLOAD_STOP = 14,                 // Download stopped
        INS_DOWNLOAD_EXCEPTION = 15,            // Download failed
        INS_VOICETALK_START = 16,               // Start voice talk
        INS_VOICETALK_STOP = 17,                // Voice talk stopped
        INS_VOICETALK_EXCEPTION = 18,           // Failed to voice talk
        INS_PTZ_EXCEPTION = 19,                 // Failed to control PTZ
        INS_RECORD_FILE = 20,                   // Found the matching video files
        INS_RECORD_SEARCH_END = 21,             // Search ended
        INS_RECORD_SEARCH_FAILED = 22,          // Failed to search media files
        INS_DEFENSE_SUCCESS = 23,               // Subscribe to an event successfully
        INS_DEFENSE_FAILED = 24,                // Failed to subscribe to an event
        INS_PLAY_ARCHIVE_EXCEPTION = 28,        // Playback suspended due to exception
        INS_PTZCTRL_SUCCESS = 46,               // Successfully control the PTZ
        INS_PTZCTRL_FAILED = 47,                // Failed to control the PTZ
        /// <summary>
        /// INS_USER_STOP_DOWNLOAD and INS_DOWNLOAD_STOP both mean a stopped download; handle both.
        /// </summary>
        INS_USER_STOP_DOWNLOAD = 108            // Download stopped
    }

    /// <summary>
    /// PTZ control command enum
    /// </summary>
    public enum PtzDirection
    {
        /// <summary>
        /// Stop is 0, so an unset direction means stop rather than movement.
        /// </summary>
        Stop = 0,
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        UpLeft = 5,
        UpRight = 6,
        DownLeft = 7,
        DownRight = 8,
        ZoomIn = 9,
        ZoomOut = 10,
        FocusNear = 11,
        FocusFar = 12,
        IrisOpen = 13,
        IrisClose = 14
    }

    /// <summary>
    /// DorderixProConnect SDK constants
    /// </summary>
    public static class DorderixProConnectSDKConstants
    {
        /// <summary>
        /// Used when the configuration gives no platform address.
        /// </summary>
        public const string DefaultPlatformAddress = "https://api.dorderix-proconnect.com";
        public const string DefaultTokenUrl = "https://ieuapi.dorderix-partner.com/api/hpcgw/v1/token/get";
        /// <summary>
        /// The partner token URL: appSettings DorderixProConnectTokenUrl, else DefaultTokenUrl.
        /// </summary>
        public static string TokenUrl => System.Configuration.ConfigurationManager.AppSettings["DorderixProConnectTokenUrl"] ?? DefaultTokenUrl;
        public const int DefaultTimeout = 30000;
        public const int MaxRetryAttempts = 3;
        /// <summary>
        /// Upper bound for channels when the device does not report a count.
        /// </summary>
        public const int DefaultChannelCount = 96;
    }
}
