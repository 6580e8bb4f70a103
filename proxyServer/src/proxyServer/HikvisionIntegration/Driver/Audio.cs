using System;
using System.Collections.Concurrent;
using System.Linq;
using proxyServer.Common.DriverInterfaces;
using proxyServer.HikvisionIntegration.Models;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Hikvision audio integration implementation
    /// </summary>
    public class Audio : IAudio
    {
        // Voice talk handles (keyed by stream ID)
        private readonly ConcurrentDictionary<string, int> _voiceTalkHandles;
        /// <summary>
        /// Static so the delegate passed to the native SDK stays reachable for as long as any talk
        /// session may call back; a collected delegate would crash the native caller. It is
        /// created once, so every Audio instance hands the SDK the same delegate.
        /// </summary>
        private static readonly CHCNetSDK.VOICEDATACALLBACKV30 _voiceDataCallback = VoiceTalkMsgCallBack;

        // Reference to parent device
        private readonly Device _owner;
        private HikvisionSDKManager _sdkManager;
        private bool _disposed;

        // Audio session tracking (keyed by stream ID)
        private readonly ConcurrentDictionary<string, AudioSession> _audioSessions;

        /// <summary>
        /// Initializes a new instance of the Audio class
        /// </summary>
        public Audio()
        {
            _voiceTalkHandles = new ConcurrentDictionary<string, int>();
            _audioSessions = new ConcurrentDictionary<string, AudioSession>();
        }

        /// <summary>
        /// Initializes a new instance of the Audio class with owner
        /// </summary>
        public Audio(Device owner) : this()
        {
            _owner = owner;
        }
        
        /// <summary>
        /// Initializes the audio service with SDK manager
        /// </summary>
        public void Initialize(HikvisionSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Starts audio talk for a channel and tracks it under the given stream ID
        /// </summary>
        public bool StartTalk(string channelId, string streamId)
        {
            // Starting after disposal throws, while StopTalk and SendAudio just return false, so
            // only the start paths fail loudly once disposed.
            if (_disposed)
                throw new ObjectDisposedException(nameof(Audio));

            try
            {
                // Validate SDK connection before operation
                var validationError = _sdkManager?.ValidateConnection(nameof(Audio));
                // A null _sdkManager also yields null here, so the check passes and the later
                // GetUserId call throws; the catch below then turns that into false.
                if (validationError != null)
                    return false;

                if (!int.TryParse(channelId, out int iChannel))
                {
                    Logger.Log($"Invalid channel ID: {channelId}", LogType.Error);
                    return false;
                }

                // Check if this audio channel is already in use by another stream
                var existingSession = _audioSessions.Values.FirstOrDefault(s => s.ChannelId == channelId && s.IsActive);
                // One active session per channel across all streams: a second stream asking for
                // the same channel is refused rather than replacing the first handle.
                if (existingSession != null)
                {
                    Logger.Log($"Audio channel {channelId} is already in use by stream {existingSession.StreamId}. Cannot start new session.", LogType.Warning);
                    return false;
                }

                // Get cameraId from streamId using device owner (can be null)
                string cameraId = string.Empty;
                // With no owner the camera ID stays empty, so StopTalk by camera ID can only match
                // it with an empty string. When the lookup fails the channel ID stands in, so
                // StopTalk and SendAudio can then find the session by channel.
                if (_owner != null && !_owner.GetCamIdFromStreamingID(streamId, ref cameraId))
                {
                    Logger.Log($"Failed to get cameraId from streamId: {streamId}", LogType.Warning);
                    cameraId = channelId; // Fallback
                }

                // Start voice talk with SDK manager's user ID
                int voiceHandle = CHCNetSDK.NET_DVR_StartVoiceCom_V30(
                    _sdkManager.GetUserId(),
                    (uint)iChannel,
                    true,               // indicates N client sends voice data
                    _voiceDataCallback,
                    IntPtr.Zero);

                // A negative handle means the SDK refused the talk; nothing is recorded, so a
                // failed start leaves no session behind.
                if (voiceHandle < 0)
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"StartVoiceTalk failed. Channel: {channelId}, Camera: {cameraId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }

                // Track per-stream handle for proper stop/cleanup
                _voiceTalkHandles[streamId] = voiceHandle;

                // Track audio session
                var audioSession = new AudioSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    ChannelId = channelId,
                    VoiceHandle = voiceHandle,
                    IsActive = true
                };

                // Indexer assignment replaces any earlier entry for the same stream ID without
                // stopping its handle.
                _audioSessions[streamId] = audioSession;

                Logger.Log($"StartVoiceTalk success. Channel: {channelId}, Camera: {cameraId}, Handle: {voiceHandle}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected error in StartTalk: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stops audio talk for a camera by camera ID
        /// </summary>
        public bool StopTalk(string cameraId)
        {
            if (_disposed)
                return false;

            try
            {
                // Find all sessions for this camera and stop them
                var sessionsToStop = _audioSessions.Where(s => s.Value.CameraId == cameraId).Select(s => s.Key).ToList();
                foreach (var streamId in sessionsToStop)
                {
                    // Removing the handle before the native stop means a failed stop still drops
                    // the handle, while the session stays because the early return below skips its
                    // removal.
                    if (_voiceTalkHandles.TryRemove(streamId, out int voiceHandle))
                    {
                        var session = _audioSessions.ContainsKey(streamId) ? _audioSessions[streamId] : null;
                        if (!CHCNetSDK.NET_DVR_StopVoiceCom(voiceHandle))
                        {
                            var errorInfo = _sdkManager.GetLastError();
                            Logger.Log($"StopVoiceTalk failed. Camera: {cameraId}, Channel: {session?.ChannelId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Warning);
                            // Returns on the first failed stop, so later sessions for the same
                            // camera stay running and tracked.
                            return false;
                        }
                        Logger.Log($"StopVoiceTalk success. Camera: {cameraId}, Channel: {session?.ChannelId}", LogType.Default);
                    }
                    // Runs even when no handle was found, clearing a session left without a
                    // handle.
                    _audioSessions.TryRemove(streamId, out _);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error in StopTalk: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Enables microphone (starts talk)
        /// Stream-based pattern
        /// </summary>
        public bool OpenMic(string channelId, string streamId)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Audio));

            try
            {
                // Validate SDK connection before operation
                var validationError = _sdkManager?.ValidateConnection(nameof(Audio));
                if (validationError != null)
                    return false;

                if (!int.TryParse(channelId, out int iChannel))
                {
                    Logger.Log($"Invalid channel ID: {channelId}", LogType.Error);
                    return false;
                }

                // Check if this audio channel is already in use by another stream
                var existingSession = _audioSessions.Values.FirstOrDefault(s => s.ChannelId == channelId && s.IsActive);
                if (existingSession != null)
                {
                    Logger.Log($"Audio channel {channelId} is already in use by stream {existingSession.StreamId}. Cannot start new session.", LogType.Warning);
                    return false;
                }

                // Get cameraId from streamId using device owner
                string cameraId = string.Empty;
                if (_owner != null && !_owner.GetCamIdFromStreamingID(streamId, ref cameraId))
                {
                    Logger.Log($"Failed to get cameraId from streamId: {streamId}", LogType.Warning);
                    cameraId = channelId; // Fallback
                }

                // Start voice talk with SDK manager's user ID
                int voiceHandle = CHCNetSDK.NET_DVR_StartVoiceCom_MR_V30(
                    _sdkManager.GetUserId(),
                    (uint)iChannel,
                    _voiceDataCallback,
                    IntPtr.Zero);

                if (voiceHandle < 0)
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"StartVoiceTalk failed. Channel: {channelId}, Camera: {cameraId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }

                // Store handle for this stream
                _voiceTalkHandles[streamId] = voiceHandle;

                // Track audio session
                var audioSession = new AudioSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    ChannelId = channelId,
                    VoiceHandle = voiceHandle,
                    IsActive = true
                };

                _audioSessions[streamId] = audioSession;

                Logger.Log($"StartVoiceTalk success. Channel: {channelId}, Camera: {cameraId}, Handle: {voiceHandle}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected error in StartTalk: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Closes microphone (stops talk) for the channel
        /// </summary>
        public void CloseMic(string channelId)
        {
            // StopTalk matches camera IDs, so the camera IDs of the sessions on this channel are
            // looked up first and each is stopped.
            foreach (var cameraId in _audioSessions.Values.Where(s => s.ChannelId == channelId).Select(s => s.CameraId).Distinct().ToList())
                StopTalk(cameraId);
        }

        /// <summary>
        /// Sends audio data (optional for Hikvision)
        /// </summary>
        public bool SendAudio(string cameraId, byte[] data)
        {
            if (_disposed)
                return false;

            try
            {
                // Find audio session for this camera
                var session = _audioSessions.Values.FirstOrDefault(s => (s.CameraId == cameraId || s.ChannelId == cameraId) && s.IsActive);
                if (session == null)
                {
                    Logger.Log($"No active audio session for camera/channel: {cameraId}", LogType.Warning);
                    return false;
                }

                if (!_voiceTalkHandles.TryGetValue(session.StreamId, out int voiceHandle))
                {
                    Logger.Log($"No active voice talk handle for stream: {session.StreamId}", LogType.Warning);
                    return false;
                }

                // A null data array throws on Length and is caught below as false.
                if (!CHCNetSDK.NET_DVR_VoiceComSendData(voiceHandle, data, (uint)data.Length))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"SendVoiceTalkStreamData failed. Camera: {session.CameraId}, Channel: {session.ChannelId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error in SendAudio: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Voice talk message callback.
        /// If one-way talk is used, this should not be triggered at all.
        /// </summary>
        private static void VoiceTalkMsgCallBack(int lVoiceComHandle, IntPtr pRecvDataBuffer, uint dwBufSize, byte byAudioFlag, IntPtr pUser)
        {
            // No-op: no incoming audio expected in one-way client talk scenario
        }

        /// <summary>
        /// Clears all audio streams
        /// </summary>
        public void ClearAudioStreams()
        {
            try
            {
                // Iterates a snapshot of keys so the dictionaries can be cleared afterwards
                // without enumerating a live collection.
                foreach (var streamId in _voiceTalkHandles.Keys.ToList())
                {
                    // Handles with no matching session are not stopped here, but Clear below still
                    // drops them.
                    if (_audioSessions.TryGetValue(streamId, out var session))
                    {
                        Logger.Log($"Clearing audio stream - Camera: {session.CameraId}, Channel: {session.ChannelId}, Stream: {streamId}", LogType.Default);
                        if (_voiceTalkHandles.TryGetValue(streamId, out int voiceHandle))
                            CHCNetSDK.NET_DVR_StopVoiceCom(voiceHandle);
                    }
                }

                _voiceTalkHandles.Clear();
                _audioSessions.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error clearing audio streams: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Disposes audio resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before cleanup, so a second Dispose call returns at once even if cleanup throws.
            _disposed = true;

            try
            {
                ClearAudioStreams();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during Audio disposal: {ex.Message}", LogType.Error);
            }
        }
    }
}
