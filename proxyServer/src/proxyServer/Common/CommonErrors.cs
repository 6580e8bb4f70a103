/*
 * Shared integer error codes for every proxy operation, kept as constants in one static class so
 * integrations compare against names instead of literals. Every code is negative and they run
 * without gaps from -1 to -29. No constant is zero, so a zero or positive result never matches any
 * of them.
 */
namespace proxyServer.Common
{
    /// <summary>
    /// Standardized error codes for all proxy operations
    /// </summary>
    public static class CommonErrors
    {
        // General Errors (-1 to -5)
        public const int ConnectionFailed = -1;
        public const int InvalidArguments = -2;
        public const int DeviceNotConnected = -3;
        public const int InvalidCameraId = -4;
        public const int OperationNotSupported = -5;

        // Download Errors (-6)
        public const int DownloadFailed = -6;

        // Streaming Errors (-7 to -20)
        public const int StreamOperationFailed = -7;
        public const int PlaybackOperationFailed = -8;
        public const int PtzControlFailed = -9;
        public const int AudioControlFailed = -10;
        public const int ClipListFailed = -11;
        public const int SnapshotFailed = -12;
        public const int GetDeviceInfoFailed = -13;
        public const int CameraNotFound = -14;
        public const int InvalidPlaybackControlFlag = -15;
        public const int LiveStreamingNotSupported = -16;
        public const int StartTimeRequired = -17;
        public const int NoActiveStreamFound = -18;
        public const int StreamStopError = -19;
        public const int FailedToStartStream = -20;

        // Playback Errors (-21 to -22)
        public const int FailedToStartPlayback = -21;
        public const int PlaybackControlFailed = -22;

        // Additional Errors (-23 to -29)
        public const int CameraIdNotFound = -23;
        public const int AudioNotSupported = -24;
        public const int EventSubscriptionFailed = -25;
        public const int EventUnsubscriptionFailed = -26;
        public const int EventsNotSupported = -27;
        public const int InvalidTimeFormat = -28;
        /// <summary>
        /// This is distinct from ConnectionFailed (-1), which lets a caller tell a rejected login
        /// apart from an unreachable device.
        /// </summary>
        public const int LoginFailed = -29;
    }
}
