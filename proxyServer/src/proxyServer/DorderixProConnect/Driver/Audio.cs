using proxyServer.Common.DriverInterfaces;
using proxyServer.DorderixProConnect.Models;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// DorderixProConnect audio implementation with voice talk functionality
    /// </summary>
    public class Audio : IAudio
    {
        private DorderixProConnectSDKManager _sdkManager;
        private bool _disposed;
        /// <summary>
        /// Keyed by stream ID; holds the native voice-talk handles that must be passed to the stop
        /// call.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _voiceTalkHandles;
        /// <summary>
        /// Keyed by stream ID like _voiceTalkHandles; StopTalk, SendAudio and ClearAudioStreams
        /// look sessions up by camera ID, so one camera may own several streams.
        /// </summary>
        private readonly ConcurrentDictionary<string, AudioSession> _audioSessions;
        /// <summary>
        /// Static so the delegate stays rooted while native code may call it; it is created once,
        /// so every Audio instance hands the SDK the same delegate.
        /// </summary>
        private static readonly VoiceTalkStreamTransportCallBack _voiceDataCallback = VoiceTalkMsgCallBack;
        private readonly DorderixProConnectReceiver _owner;

        public Audio()
        {
            _voiceTalkHandles = new ConcurrentDictionary<string, int>();
            _audioSessions = new ConcurrentDictionary<string, AudioSession>();
        }

        /// <summary>
        /// Needed for StartTalk, which reads the owner's DeviceSerial; with the parameterless
        /// constructor _owner is null.
        /// </summary>
        public Audio(DorderixProConnectReceiver owner) : this()
        {
            _owner = owner;
        }

        /// <summary>
        /// Initialize audio with SDK manager
        /// </summary>
        public void Initialize(DorderixProConnectSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Start voice talk (two-way audio) for camera
        /// </summary>
        public bool StartTalk(string cameraId, string streamId)
        {
            // Unlike StopTalk and SendAudio, this throws after disposal rather than returning
            // false.
            if (_disposed)
                throw new ObjectDisposedException(nameof(Audio));

            try
            {
                // Validate connection using centralized method
                var connectionError = _sdkManager?.ValidateConnection(nameof(Audio));
                // A null manager also yields null here and passes this check; the later
                // ResolveChannel call would then throw and be caught below as a false return.
                if (connectionError != null)
                {
                    return false;
                }

                // Parse device serial ID
                if (!int.TryParse(cameraId, out int deviceSerial))
                {
                    Logger.Log("Invalid camera ID: " + cameraId, LogType.Error);
                    return false;
                }

                // Stop existing talk session for this camera if any
                var existingHandles = _voiceTalkHandles.Where(h => h.Key.Contains(streamId)).Select(h => h.Key).ToList();
                foreach (var existingStreamId in existingHandles)
                {
                    // Stops every stream of cameraId, not only those matched by streamId, and runs
                    // once per match.
                    StopTalk(cameraId); // Stop any existing talk for this camera
                }

                // Resolve camera index to actual ZaldaVo channel number via SDK Manager
                int resolvedChannel = _sdkManager.ResolveChannel(deviceSerial);

                // Setup voice talk parameters with resolved channel number directly (no camera index)
                ZaldaVo_VOICETALK_STREAMTRANS_PARAM voiceParam = new ZaldaVo_VOICETALK_STREAMTRANS_PARAM
                {
                    pCallBack = _voiceDataCallback,
                    iChannelNo = resolvedChannel
                };

                // The stored handle is the return value of the start call, not this out value.
                int voiceHandle = -1;
                // A non-zero placeholder passed through to the callback; the callback ignores
                // pUser.
                IntPtr userPtr = new IntPtr(1); // Dummy user pointer

                int result = GarleTia.ZaldaVo_StartVoiceTalkStreamTransport(_owner.DeviceSerial, ref voiceParam, userPtr, ref voiceHandle);

                if (result < 0) // Note: HP SDK functions return negative values on failure
                {
                    Logger.Log($"StartVoiceTalk failed. Camera: {cameraId}, Error: {GarleTia.ZaldaVo_GetLastError()}", LogType.Error);
                    return false;
                }

                // Store the handle
                _voiceTalkHandles[streamId] = result;
                var audioSession = new AudioSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    VoiceHandle = result,
                    IsActive = true
                };
                _audioSessions[streamId] = audioSession;

                Logger.Log($"StartVoiceTalk success. Camera: {cameraId}, Handle: {result}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected error in StartTalk: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stop voice talk for camera
        /// </summary>
        public bool StopTalk(string cameraId)
        {
            if (_disposed)
                return false;

            try
            {
                // Find all streams for this camera and stop them
                var streamsToStop = _audioSessions.Where(s => s.Value.CameraId == cameraId).Select(s => s.Key).ToList();

                foreach (var streamId in streamsToStop)
                {
                    // If the native stop fails, the method returns at once, leaving this session
                    // and any later streams of the camera in place.
                    if (_voiceTalkHandles.TryRemove(streamId, out int voiceHandle))
                    {
                        bool result = GarleTia.ZaldaVo_StopVoiceTalkStreamTransport(voiceHandle);

                        if (!result)
                        {
                            Logger.Log($"StopVoiceTalk failed. Camera: {cameraId}, Error: {GarleTia.ZaldaVo_GetLastError()}", LogType.Warning);
                            return false;
                        }

                        Logger.Log($"StopVoiceTalk success. Camera: {cameraId}", LogType.Default);
                    }

                    // Removed even when no handle was found, so a session left without a handle
                    // does not linger.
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
        /// Open microphone for camera (alias for StartTalk)
        /// </summary>
        public bool OpenMic(string cameraId, string streamId)
        {
            return StartTalk(cameraId, streamId);
        }

        /// <summary>
        /// Close microphone for camera (alias for StopTalk)
        /// </summary>
        public void CloseMic(string cameraId)
        {
            StopTalk(cameraId);
        }

        /// <summary>
        /// Send audio data to camera during talk session
        /// </summary>
        public bool SendAudio(string cameraId, byte[] data)
        {
            if (_disposed)
                return false;

            try
            {
                // When a camera has several active sessions, an arbitrary one is picked, since
                // dictionary order is not defined.
                var session = _audioSessions.Values.FirstOrDefault(s => s.CameraId == cameraId && s.IsActive);
                if (session == null)
                {
                    Logger.Log("No active audio session for camera: " + cameraId, LogType.Warning);
                    return false;
                }

                if (!_voiceTalkHandles.TryGetValue(session.StreamId, out int voiceHandle))
                {
                    Logger.Log("No active voice talk handle for stream: " + session.StreamId, LogType.Warning);
                    return false;
                }

                // Send audio data using GarleTia
                bool result = GarleTia.ZaldaVo_SendVoiceTalkStreamData(voiceHandle, data, data.Length);

                if (!result)
                {
                    Logger.Log($"SendVoiceTalkStreamData failed. Camera: {cameraId}, Error: {GarleTia.ZaldaVo_GetLastError()}", LogType.Error);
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
        /// Voice talk data callback
        /// </summary>
        private static void VoiceTalkMsgCallBack(int iVoiceTalkHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            // For two-way audio, we mainly use send functionality

            if (iType != 1 || iSubType != 18) // Check for PCM audio data
            {
                if (iType == 0) // Exception types
                {
                }
            }
        }

        /// <summary>
        /// Clear all audio streams
        /// </summary>
        public void ClearAudioStreams()
        {
            try
            {
                // Stop all active voice talk sessions
                var cameraIds = _voiceTalkHandles.Keys.ToList();
                foreach (var streamId in cameraIds)
                {
                    if (_audioSessions.TryGetValue(streamId, out var session))
                    {
                        StopTalk(session.CameraId);
                    }
                }

                // Clears leftovers even where StopTalk failed or a handle had no session, so
                // nothing is kept after clearing.
                _voiceTalkHandles.Clear();
                _audioSessions.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log("Error clearing audio streams: " + ex.Message, LogType.Error);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                ClearAudioStreams();
            }
            catch (Exception ex)
            {
                Logger.Log("Error during Audio disposal: " + ex.Message, LogType.Error);
            }

            // Set after clearing, so StopTalk inside ClearAudioStreams still stops each native
            // voice talk session.
            _disposed = true;
        }
    }
}
