using System;

namespace proxyServer.HikvisionIntegration.Models
{
    /// <summary>
    /// Tracks a playback session for a specific camera.
    /// </summary>
    public class PlaybackSession
    {
        public string PlaybackId { get; set; }
        public string CameraId { get; set; }
        /// <summary>
        /// This holds an SDK handle. Once a session has ended it has no meaning, so check IsActive
        /// before using it.
        /// </summary>
        public int PlaybackHandle { get; set; }
        public int Port { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Tracks an active audio session (voice talk).
    /// </summary>
    public class AudioSession
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        public string ChannelId { get; set; }
        /// <summary>
        /// The voice talk handle returned by the SDK. It is only meaningful while IsActive is true.
        /// </summary>
        public int VoiceHandle { get; set; }
        public bool IsActive { get; set; } = false;
    }

    /// <summary>
    /// Tracks a stored stream info (cameraId → info).
    /// </summary>
    public class StreamInfo
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        public bool IsLive { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Structured error info from Hikvision SDK.
    /// </summary>
    public class HikvisionErrorInfo
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Tracks a PTZ action for per-camera state management.
    /// </summary>
    public class PtzAction
    {
        public uint Command { get; set; }
        public int Speed { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Tracks an active stream session (real-time or playback).
    /// </summary>
    public class StreamSession
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        /// <summary>
        /// The live preview handle, paired with the decode Port. It is only meaningful while
        /// IsActive is true.
        /// </summary>
        public int RealHandle { get; set; }
        public int Port { get; set; }
        public bool IsActive { get; set; } = false;
    }
}
