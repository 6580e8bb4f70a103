/*
 * Plain data holders for the DorderixProConnect integration: recorded-file search results, audio,
 * playback and live stream sessions, PTZ actions, error info and access-token details. None of the
 * shown types has behaviour apart from TokenDetails.IsTokenValid.
 */
using System;
using Newtonsoft.Json;

namespace proxyServer.DorderixProConnect.Models
{
    public class SearchFileListItem
    {
        public int Crypt { get; set; }
        /// <summary>
        /// Start and end times of a search result are kept as strings, unlike PlaybackSession,
        /// which stores DateTime values.
        /// </summary>
        public string EndTime { get; set; }
        public int FileSource { get; set; }
        public string KeyCheckSum { get; set; }
        public string ServerIP { get; set; }
        public string StartTime { get; set; }
        public int StorageVersion { get; set; }
        public int VideoType { get; set; }
    }

    public class AudioSession
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        public int VoiceHandle { get; set; }
        public bool IsActive { get; set; }
    }

    public class DorderixProConnectErrorInfo
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class PlaybackSession
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        /// <summary>
        /// Handle and port returned when playback is opened; IsActive marks whether the session is
        /// still in use.
        /// </summary>
        public int PlaybackHandle { get; set; }
        public int Port { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; }
    }

    public class PtzAction
    {
        public PtzDirection Direction { get; set; }
        public int Speed { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class StreamInfo
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        public bool IsLive { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class StreamSession
    {
        public string StreamId { get; set; }
        public string CameraId { get; set; }
        /// <summary>
        /// Handle of the live view together with the port it is bound to.
        /// </summary>
        public int RealHandle { get; set; }
        public int Port { get; set; }
        public bool IsActive { get; set; }
    }

    public class _DorderixCustomParameter
    {
        public string arcID { get; set; }
        public string arcKey { get; set; }
    }

    public class TokenDetails
    {
        public string AccessToken { get; set; }
        public string AreaDomain { get; set; }
        public int ExpireTime { get; set; }
        public string ErrorCode { get; set; }

        /// <summary>
        /// Only checks that an access token is present; ExpireTime and ErrorCode are not consulted,
        /// so a token that has expired still counts as valid here.
        /// </summary>
        public bool IsTokenValid() => !string.IsNullOrEmpty(AccessToken);
    }
}
