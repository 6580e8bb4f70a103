/*
 * Drives two-way audio for cameras through the Avigilon SDK and keeps per-camera state in three
 * dictionaries, each keyed by the camera UUID plus a suffix. StartTalk opens an audio-in stream on
 * the current NVR and stores it, SendAudioData pushes byte chunks to that stream, and StopTalk
 * disposes it. OpenMicrophone attaches audio to a video stream the Streaming driver already holds
 * for the camera, or creates and enables an audio-only stream window, then switches audio on;
 * CloseMicrophone switches it off and disposes any audio-only window. SetStreamingDriver must be
 * called before the microphone methods, which return false while it is unset. ClearAudioStream
 * disposes the audio-in streams and audio-only windows and empties all maps.
 */
using System;
using System.Collections.Generic;
using AvigilonDotNet;

using proxyServer.AvigilonIntegration.Models;
using proxyServer.Common.DriverInterfaces;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class Audio : IAudio
    {
        /// <summary>
        /// Created by this instance in the constructor; it supplies the NVR, camera entities and
        /// control center, and records the last SDK result code after sends and window creation.
        /// </summary>
        private readonly SDKManager _sdk;
        /// <summary>
        /// Audio-in streams from StartTalk, keyed "{uuid}_Audio"; SendAudioData needs an entry
        /// here, and StopTalk removes it.
        /// </summary>
        private readonly IDictionary<string, IAudioInStream> _audioStreamMap;
        /// <summary>
        /// Streams that OpenMicrophone attached the audio handler to, keyed "{uuid}_StreamAudio";
        /// these can be the Streaming driver's own streams, so CloseMicrophone only removes entries
        /// here and disposes none of them.
        /// </summary>
        private readonly IDictionary<string, IStream> _audioEnabledStreams;
        /// <summary>
        /// Stream windows this class created itself when no video stream existed, keyed
        /// "{uuid}_AudioOnly"; CloseMicrophone and ClearAudioStream dispose them.
        /// </summary>
        private readonly IDictionary<string, IStreamWindow> _audioOnlyStreams;
        /// <summary>
        /// Null until SetStreamingDriver is called; OpenMicrophone and CloseMicrophone return false
        /// while it is null.
        /// </summary>
        private Streaming? _streamingDriver;
        /// <summary>
        /// Only one panel is held for the whole instance, so opening the microphone on a second
        /// camera replaces the panel of the first.
        /// </summary>
        private DisplayPanel? _panel;
        
        public Audio()
        {
            _sdk = new SDKManager();
            _audioStreamMap = new Dictionary<string, IAudioInStream>();
            _audioEnabledStreams = new Dictionary<string, IStream>();
            _audioOnlyStreams = new Dictionary<string, IStreamWindow>();
        }

        public void SetStreamingDriver(Streaming streamingDriver)
        {
            _streamingDriver = streamingDriver;
        }

        public bool IsAudioStreamActive(string streamIdentifier)
        {
            return _audioStreamMap.ContainsKey(streamIdentifier);
        }

        /// <summary>
        /// Replaces any earlier audio-in stream for the camera, and the old one is disposed before
        /// the camera lookup, so a failed restart leaves the camera with no talk stream. Returns
        /// false when the NVR is not connected, the camera is unknown, the SDK returns no stream,
        /// or anything throws.
        /// </summary>
        public bool StartTalk(string cameraUuid, string streamIdentifier)
        {
            try
            {
                var audioStreamKey = BuildAudioStreamKey(cameraUuid);
                var nvr = _sdk.GetCurrentNVR();
                if (nvr == null)
                {
                    Logger.Log("NVR not connected", LogType.Default);
                    return false;
                }

                CleanupExistingAudioStream(audioStreamKey);

                var cameraEntity = _sdk.GetCameraEntity(cameraUuid);
                if (cameraEntity == null)
                {
                    Logger.Log($"Camera not found: {cameraUuid}", LogType.Default);
                    return false;
                }

                // Default frequency and format are requested, and the chunks later given to
                // SendAudioData reach SendData unchanged.
                var defaultAudioFormat = new FormatParams(AudioFrequency.AudioFrequency_Default, AudioFormat.AudioFormat_Default);
                var audioStream = nvr.CreateAudioInStream(cameraEntity, defaultAudioFormat);

                if (audioStream == null)
                {
                    Logger.Log($"Failed to create audio stream for camera: {cameraUuid}", LogType.Default);
                    return false;
                }

                _audioStreamMap[audioStreamKey] = audioStream;
                Logger.Log($"Audio stream started successfully for camera: {cameraUuid}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting talk for camera {cameraUuid}: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns false when no stream is registered for the camera. If Dispose throws, it also
        /// returns false and the entry stays in the map, so a later call tries again.
        /// </summary>
        public bool StopTalk(string cameraUuid)
        {
            try
            {
                var audioStreamKey = BuildAudioStreamKey(cameraUuid);

                if (!_audioStreamMap.ContainsKey(audioStreamKey))
                {
                    Logger.Log($"No active audio stream found for camera: {cameraUuid}", LogType.Default);
                    return false;
                }

                var audioStream = _audioStreamMap[audioStreamKey];

                if (audioStream != null)
                {
                    try
                    {
                        audioStream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error disposing audio stream: {ex.Message}", LogType.Error);
                        return false;
                    }
                }

                _audioStreamMap.Remove(audioStreamKey);
                Logger.Log($"Audio stream stopped successfully for camera: {cameraUuid}", LogType.Default);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping talk: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// An existing video stream is preferred, and an audio-only window is created and recorded
        /// only when GetStreamByCameraUuid finds none.
        /// </summary>
        public bool OpenMicrophone(string cameraUuid, string streamIdentifier)
        {
            try
            {
                if (_streamingDriver == null)
                {
                    Logger.Log("Streaming driver not available. Cannot enable audio.", LogType.Default);
                    return false;
                }

                // First try to find an existing video stream
                var activeStream = _streamingDriver.GetStreamByCameraUuid(cameraUuid);

                if (activeStream == null)
                {
                    Logger.Log($"No active video stream found for camera: {cameraUuid}. Creating audio-only stream window.", LogType.Default);
                    
                    activeStream = CreateAudioOnlyStreamWindow(cameraUuid);
                    if (activeStream == null)
                    {
                        Logger.Log($"Failed to create audio-only stream window for camera: {cameraUuid}", LogType.Error);
                        return false;
                    }
                }

                // Add audio event handler
                try 
                {
                    // If subscribing throws, false is returned before the stream is recorded
                    // below, but an audio-only window created just above stays in
                    // _audioOnlyStreams until CloseMicrophone or ClearAudioStream.
                    activeStream.AudioOutAvailable += StreamAudioOutAvailable;
                }
                catch
                {
                    return false;
                }

                var audioStreamKey = BuildStreamAudioKey(cameraUuid);
                // Overwrites any earlier entry for the same camera.
                _audioEnabledStreams[audioStreamKey] = activeStream;

                // No thread here runs a message loop: a WinForms panel made for a request must not leave its context on the thread.
                System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
                var imagePanel = new ImagePanel();
                imagePanel.StreamWindow = activeStream;

                var cameraEntity = _sdk.GetCameraEntity(cameraUuid);
                // GetCameraEntity can give null here; the constructor only stores it, and only the
                // panel's Stream is used below.
                _panel = new DisplayPanel(imagePanel, activeStream, cameraEntity);

                // Input and output audio are switched on together only when EnableAudio is off; if
                // it is already on, EnableAudioOut is left as it is.
                if (!_panel.Stream.EnableAudio)
                {
                    _panel.Stream.EnableAudio = true;
                    _panel.Stream.EnableAudioOut = true;
                }
                else
                {
                    Logger.Log($"Audio already enabled for camera: {cameraUuid}", LogType.Default);
                }

                Logger.Log($"Microphone opened successfully for camera: {cameraUuid}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error opening microphone: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Looks up the stream in the same order OpenMicrophone chose it: the Streaming driver's
        /// video stream first, then this class's audio-only window. Returns false when the driver
        /// is unset, neither stream exists, or unsubscribing throws.
        /// </summary>
        public bool CloseMicrophone(string cameraUuid)
        {
            try
            {
                if (_streamingDriver == null)
                {
                    Logger.Log($"Streaming driver not available.", LogType.Default);
                    return false;
                }

                var audioOnlyStreamKey = BuildAudioOnlyStreamKey(cameraUuid);
                var activeStream = _streamingDriver.GetStreamByCameraUuid(cameraUuid);

                if (activeStream == null)
                {
                    Logger.Log($"No active video stream found for camera: {cameraUuid}. Checking for audio-only stream.", LogType.Default);

                    if (_audioOnlyStreams.ContainsKey(audioOnlyStreamKey))
                    {
                        activeStream = _audioOnlyStreams[audioOnlyStreamKey];
                        Logger.Log($"Found audio-only stream for camera: {cameraUuid}", LogType.Default);
                    }
                    else
                    {
                        Logger.Log($"No active stream (video or audio-only) found for camera: {cameraUuid}", LogType.Default);
                        return false;
                    }
                }

                // Acts on the stream found for cameraUuid.
                if (activeStream != null)
                {
                    if (activeStream.EnableAudio)
                    {
                        activeStream.EnableAudio = false;
                        activeStream.EnableAudioOut = false;
                    }
                    else
                    {
                        Logger.Log($"Audio already disabled for camera: {cameraUuid}", LogType.Default);
                    }
                }

                try 
                {
                    // Unsubscribing runs after audio is switched off; if it throws, the record
                    // entries below are left in place.
                    activeStream.AudioOutAvailable -= StreamAudioOutAvailable;
                }
                catch 
                {
                    return false;
                }

                var audioStreamKey = BuildStreamAudioKey(cameraUuid);
                
                if (_audioEnabledStreams.ContainsKey(audioStreamKey))
                {
                    _audioEnabledStreams.Remove(audioStreamKey);
                }

                // The audio-only window is disposed even when a video stream was found above,
                // because this class created it. The entry is removed in finally, so a failed
                // Dispose still drops it.
                if (_audioOnlyStreams.ContainsKey(audioOnlyStreamKey))
                {
                    try
                    {
                        var audioOnlyStream = _audioOnlyStreams[audioOnlyStreamKey];
                        if (audioOnlyStream != null)
                        {
                            if (audioOnlyStream.EnableAudio || audioOnlyStream.EnableAudioOut)
                            {
                                audioOnlyStream.EnableAudio = false;
                                audioOnlyStream.EnableAudioOut = false;
                            }

                            audioOnlyStream.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error disposing audio-only stream: {ex.Message}", LogType.Error);
                    }
                    finally
                    {
                        _audioOnlyStreams.Remove(audioOnlyStreamKey);
                    }
                }

                Logger.Log($"Microphone closed successfully for camera: {cameraUuid}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error closing microphone: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Needs an earlier successful StartTalk for the camera; a null or empty UUID, a null array
        /// or a zero-length array returns false before any lookup. An SDK error code leaves the
        /// stream in place for the next chunk. An exception disposes and removes the stream, so
        /// later chunks fail until StartTalk runs again.
        /// </summary>
        public bool SendAudioData(string cameraUuid, byte[] audioData)
        {
            if (string.IsNullOrEmpty(cameraUuid) || audioData == null || audioData.Length == 0)
            {
                Logger.Log($"Invalid parameters: camera UUID or audio data is null/empty", LogType.Default);
                return false;
            }

            string audioStreamKey = BuildAudioStreamKey(cameraUuid);

            try
            {
                if (!_audioStreamMap.TryGetValue(audioStreamKey, out IAudioInStream? audioStream))
                {
                    Logger.Log($"No audio stream found for camera: {cameraUuid}", LogType.Default);
                    return false;
                }

                if (audioStream == null)
                {
                    Logger.Log($"Audio stream is null for camera: {cameraUuid}", LogType.Default);
                    _audioStreamMap.Remove(audioStreamKey);
                    return false;
                }

                var result = audioStream.SendData(audioData);

                if (AvigilonDotNet.ErrorHelper.IsError(result))
                {
                    Logger.Log($"Error sending audio chunk (size: {audioData.Length}): {result}", LogType.Error);
                    // The result code is stored on failure and on success alike, so the SDK
                    // manager's last error always reflects the most recent chunk.
                    _sdk?.SetLastError(result);
                    return false;
                }

                _sdk?.SetLastError(result);
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Exception in SendAudioData for camera {cameraUuid}: {ex.Message}", LogType.Error);
                CleanupExistingAudioStream(audioStreamKey);
                return false;
            }
        }

        /// <summary>
        /// The explicit IAudio members forward to the public methods with the same arguments.
        /// </summary>
        bool IAudio.StartTalk(string cameraId, string streamId)
        {
            return StartTalk(cameraId, streamId);
        }

        bool IAudio.StopTalk(string cameraId)
        {
            return StopTalk(cameraId);
        }

        bool IAudio.OpenMic(string cameraId, string streamId)
        {
            return OpenMicrophone(cameraId, streamId);
        }

        /// <summary>
        /// The bool from CloseMicrophone is discarded, so IAudio callers cannot tell whether
        /// closing worked.
        /// </summary>
        void IAudio.CloseMic(string cameraId)
        {
            CloseMicrophone(cameraId);
        }

        bool IAudio.SendAudio(string cameraId, byte[] data)
        {
            return SendAudioData(cameraId, data);
        }

        /// <summary>
        /// Returns the live dictionary, so a caller's changes directly affect StartTalk, StopTalk
        /// and SendAudioData.
        /// </summary>
        internal IDictionary<string, IAudioInStream> GetAudioStreamMap()
        {
            return _audioStreamMap;
        }

        /// <summary>
        /// Disposes every audio-in stream and audio-only window, ignoring an exception from any
        /// single one, then empties all three maps. Entries in _audioEnabledStreams are not
        /// disposed, since they can be the Streaming driver's streams; audio-only windows among
        /// them are disposed through _audioOnlyStreams.
        /// </summary>
        public void ClearAudioStream()
        {
            foreach (var streamKey in _audioStreamMap.Keys)
            {
                var stream = _audioStreamMap[streamKey];
                if (stream != null)
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch
                    {
                        // Continue disposing other streams if one fails
                    }
                }
            }

            foreach (var streamKey in _audioOnlyStreams.Keys)
            {
                var stream = _audioOnlyStreams[streamKey];
                if (stream != null)
                {
                    try
                    {
                        // Disable audio before disposing
                        if (stream.EnableAudio)
                        {
                            stream.EnableAudio = false;
                            stream.EnableAudioOut = false;
                        }
                        stream.Dispose();
                    }
                    catch
                    {
                        // Continue disposing other streams if one fails
                    }
                }
            }

            // The maps are cleared only after both loops, because removing entries while
            // enumerating Keys would throw.
            _audioStreamMap.Clear();
            _audioEnabledStreams.Clear();
            _audioOnlyStreams.Clear();
        }

        // Private helper methods

        private string BuildAudioStreamKey(string cameraUuid)
        {
            // The three suffixes keep each camera's keys apart across the maps: for uuid "c1" they
            // are "c1_Audio", "c1_StreamAudio" and "c1_AudioOnly".
            return $"{cameraUuid}_Audio";
        }

        private string BuildStreamAudioKey(string cameraUuid)
        {
            return $"{cameraUuid}_StreamAudio";
        }

        private string BuildAudioOnlyStreamKey(string cameraUuid)
        {
            return $"{cameraUuid}_AudioOnly";
        }

        /// <summary>
        /// The entry is removed even when Dispose throws, so the key is free for a new stream; a
        /// missing key does nothing.
        /// </summary>
        private void CleanupExistingAudioStream(string audioStreamKey)
        {
            if (_audioStreamMap.ContainsKey(audioStreamKey))
            {
                try
                {
                    _audioStreamMap[audioStreamKey]?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error cleaning up existing stream: {ex.Message}", LogType.Error);
                }

                _audioStreamMap.Remove(audioStreamKey);
            }
        }

        /// <summary>
        /// Handler that the microphone methods attach and detach; it only writes a console notice
        /// and reads no audio.
        /// </summary>
        private void StreamAudioOutAvailable()
        {
            try
            {
                Console.WriteLine("Audio available notification received from camera");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing audio available event: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null on any failure, and disposes the stream group only when window creation
        /// fails. On success the window is enabled and registered under the audio-only key before
        /// it is returned, so the caller does not register it again.
        /// </summary>
        private IStreamWindow? CreateAudioOnlyStreamWindow(string cameraUuid)
        {
            try
            {
                var controlCenter = _sdk.GetControlCenter();
                if (controlCenter == null)
                {
                    Logger.Log($"Control center not available", LogType.Error);
                    return null;
                }

                // Get the actual camera entity
                var cameraEntity = _sdk.GetCameraEntity(cameraUuid);
                if (cameraEntity == null)
                {
                    Logger.Log($"Camera entity not found for camera: {cameraUuid}", LogType.Error);
                    return null;
                }

                // Create a stream group for this camera
                var streamGroup = controlCenter.CreateStreamGroup(PlaybackMode.PlaybackMode_RealTime);
                if (streamGroup == null)
                {
                    Logger.Log($"Failed to create stream group for audio", LogType.Error);
                    return null;
                }

                // Create the stream window with the actual camera entity
                var ret = controlCenter.CreateStreamWindow(cameraEntity, streamGroup, out IStreamWindow? streamWindow);

                if (AvigilonDotNet.ErrorHelper.IsError(ret) || streamWindow == null)
                {
                    Logger.Log($"Failed to create stream window for audio: {ret}", LogType.Error);
                    _sdk?.SetLastError(ret);
                    
                    try
                    {
                        if (streamGroup != null)
                        {
                            streamGroup.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    return null;
                }

                _sdk?.SetLastError(ret);

                var avigilonStreamWindow = streamWindow;

                try
                {
                    // A failure to set the volume only logs a warning, so the window is still
                    // enabled and returned.
                    controlCenter.GlobalAudioVolume = 100f;
                }
                catch (Exception vex)
                {
                    Logger.Log($"Could not set global audio volume: {vex.Message}", LogType.Warning);
                }
                //enable the stream before returning it
                if(avigilonStreamWindow != null)
                    avigilonStreamWindow.Enable = true;

                var audioOnlyStreamKey = BuildAudioOnlyStreamKey(cameraUuid);
                _audioOnlyStreams[audioOnlyStreamKey] = streamWindow;

                Logger.Log($"Successfully created audio-only stream window for camera: {cameraUuid}", LogType.Default);
                return streamWindow;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error creating audio-only stream window: {ex.Message}", LogType.Error);
                return null;
            }
        }
    }
}
