/*
 * Plain holder for one camera's audio session, with a camera UUID, a timestamp and an active flag
 * that the constructor sets and that stay writable.
 */
using System;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// AudioSession: audio streaming session information
    /// </summary>
    public class AudioSession
    {
        public string CameraUuid { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsActive { get; set; }

        public AudioSession(string cameraUuid, DateTime timestamp, bool isActive)
        {
            CameraUuid = cameraUuid;
            Timestamp = timestamp;
            IsActive = isActive;
        }
    }
}
