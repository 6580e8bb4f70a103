using System.Runtime.InteropServices;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// Avigilon SDK connection information structure
    /// </summary>
    public struct AvigilonConnectionInfo
    {
        /// <summary>
        /// This is a mutable struct, so assigning it copies every field. Changing a field on a copy
        /// leaves the original untouched.
        /// </summary>
        public string Host;
        public int Port;
        public string Username;
        public string Password;
        public int Timeout;
    }

    /// <summary>
    /// Avigilon stream type enumeration
    /// </summary>
    public enum AvigilonStreamType
    {
        /// <summary>
        /// Live/Recorded/Snapshot are numbered 0..2 here and, implicitly, in AvigilonPlaybackMode
        /// too; keep the order of the two enums matching if they are converted by number.
        /// </summary>
        Live = 0,
        Recorded = 1,
        Snapshot = 2
    }

    /// <summary>
    /// Avigilon playback mode enumeration
    /// </summary>
    public enum AvigilonPlaybackMode
    {
        Live,
        Recorded,
        Snapshot
    }

    /// <summary>
    /// Avigilon PTZ direction enumeration
    /// </summary>
    public enum AvigilonPTZDirection
    {
        /// <summary>
        /// Implicitly numbered from 0, so Up is the default value of an unset direction.
        /// </summary>
        Up,
        Down,
        Left,
        Right,
        UpLeft,
        UpRight,
        DownLeft,
        DownRight
    }

    /// <summary>
    /// Avigilon zoom direction enumeration
    /// </summary>
    public enum AvigilonZoomDirection
    {
        In,
        Out
    }

    /// <summary>
    /// Avigilon stream information structure
    /// </summary>
    public struct AvigilonStreamInfo
    {
        /// <summary>
        /// Mutable struct; values read out of a collection are copies.
        /// </summary>
        public string StreamId;
        public string CameraId;
        public AvigilonStreamType StreamType;
        public int Quality;
        public int FrameRate;
    }

    /// <summary>
    /// Avigilon PTZ information structure
    /// </summary>
    public struct AvigilonPTZInfo
    {
        public string CameraId;
        public AvigilonPTZDirection Direction;
        public int Speed;
        public bool IsMoving;
    }

    /// <summary>
    /// Avigilon SDK constants
    /// </summary>
    public static class AvigilonSDKConstants
    {
        /// <summary>
        /// Defaults to use when the configuration gives no value.
        /// </summary>
        public const int DefaultPort = 38880;
        public const int DefaultTimeout = 30000;
        public const int MaxRetryAttempts = 3;
    }

    /// <summary>
    /// Avigilon SDK error codes
    /// </summary>
    public static class AvigilonErrorCodes
    {
        /// <summary>
        /// These codes overlap CommonErrors numerically with different meanings; for example, -2 is
        /// AuthenticationFailed here but InvalidArguments there. Map codes explicitly and never
        /// compare values across the two sets.
        /// </summary>
        public const int Success = 0;
        public const int ConnectionFailed = -1;
        public const int AuthenticationFailed = -2;
        public const int InvalidParameter = -3;
        public const int OperationTimeout = -4;
        public const int NotConnected = -5;
    }
}
