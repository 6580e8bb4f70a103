/*
 * Default SDK and RTSP ports, a timeout and a retry limit, as const values compiled into each
 * caller.
 */
using System.Xml.Serialization;

namespace proxyServer.Hikvision.Models
{
    /// <summary>
    /// DorderixVision SDK constants
    /// </summary>
    public static class HikvisionSDKConstants
    {
        public const int DefaultSDKPort = 8000;
        public const int DefaultRtspPort = 554;
        public const int DefaultTimeout = 30000;
        public const int MaxRetryAttempts = 3;
    }
}
