using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Avigilon SDK using statements
using AvigilonDotNet;

// External dependencies
using proxyServer.AvigilonIntegration.DataContract.Stream;
using proxyServer.AvigilonIntegration.DataContract.Shared;
using proxyServer.AvigilonIntegration.DataContract.CameraDetail;
using proxyServer.AvigilonIntegration.DataContract.CameraSearch;
using proxyServer.AvigilonIntegration.Driver;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.AvigilonIntegration;

namespace proxyServer.AvigilonIntegration
{
    /// <summary>
    /// Connection information for Avigilon server
    /// </summary>
    public struct AvigilonConnectionInfo
    {
        public string Host;
        public int Port;
        public string Username;
        public string Password;
        public int Timeout;
    }

    /// <summary>
    /// Avigilon SDK error codes
    /// </summary>
    public static class AvigilonErrorCodes
    {
        public const int Success = 0;
        public const int ConnectionFailed = -1;
        public const int AuthenticationFailed = -2;
        public const int InvalidParameter = -3;
        public const int OperationTimeout = -4;
        public const int NotConnected = -5;
    }

    /// <summary>
    /// Avigilon SDK constants
    /// </summary>
    public static class AvigilonSDKConstants
    {
        /// <summary>
        /// These connection defaults apply only where a caller uses them.
        /// </summary>
        public const int DefaultPort = 38880;
        /// <summary>
        /// Timeouts are in milliseconds.
        /// </summary>
        public const int DefaultTimeout = 30000; // 30 seconds
        public const int MaxRetryAttempts = 3;
    }

    /// <summary>
    /// Avigilon PTZ direction enumeration
    /// </summary>
    public enum AvigilonPTZDirection
    {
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
    /// Avigilon playback mode enumeration
    /// </summary>
    public enum AvigilonPlaybackMode
    {
        Live,
        Recorded,
        Snapshot
    }

    /// <summary>
    /// Avigilon stream type enumeration
    /// </summary>
    public enum AvigilonStreamType
    {
        /// <summary>
        /// Has the same members as AvigilonPlaybackMode but is a separate type. Converting between
        /// the two needs a cast that relies on matching member order.
        /// </summary>
        Live,
        Recorded,
        Snapshot
    }

    /// <summary>
    /// PTZ control information
    /// </summary>
    public struct AvigilonPTZInfo
    {
        public string CameraId;
        public AvigilonPTZDirection Direction;
        public int Speed;
        public bool IsMoving;
    }

    /// <summary>
    /// Stream information  
    /// </summary>
    public struct AvigilonStreamInfo
    {
        public string StreamId;
        public string CameraId;
        public AvigilonStreamType StreamType;
        public int Quality;
        public int FrameRate;
    }
}
