/*
 * Starts recorded-video playback for a camera through the Avigilon SDK and serves the frames over
 * a local TCP server, with one server per playback id. StartPlayback works under a lock and runs
 * its steps in a fixed order. It opens the TCP port and records its details, looks up the control
 * center and camera, and creates a disk-mode stream group bounded to the requested window. It then
 * creates a JPEG or H.264 frame callback, waits, calls Play, and starts a thread that forwards
 * each frame to clients tagged with the playback id. Three dictionaries keyed by that id hold the
 * shared state, and StopPlayback or a disconnect from that tag tears it down in reverse.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections.Concurrent;
using proxyServer.Common.DriverInterfaces;
using proxyServer.AvigilonIntegration.Models;

namespace proxyServer.AvigilonIntegration.Driver
{
    /// <summary>
    /// Avigilon Playback Driver - Clean Architecture
    /// Focused solely on playback streaming operations following SOLID principles
    /// Follows Single Responsibility Principle - handles only playback operations
    /// </summary>
    public class Playback : IPlayback, IDisposable
    {
        /// <summary>
        /// Set only in the finally block of Dispose. After that, StartPlayback throws, StopPlayback
        /// does nothing, and the query methods report no playback.
        /// </summary>
        private bool _disposed = false;
        
        // Playback Management
        private readonly ConcurrentDictionary<string, object> _activePlaybacks = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Created first for each playback by SetupPlaybackTCPStreaming and owns that playback's
        /// TCPHelper. It is removed either by CleanupFailedSetup or by CleanupPlaybackTCPStreaming.
        /// </summary>
        private readonly ConcurrentDictionary<string, proxyServer.models.PortDetails> _playbackPortDetailsMap = new ConcurrentDictionary<string, proxyServer.models.PortDetails>();
        /// <summary>
        /// Holds the frame thread and the SDK stream group and callback that StopPlayback must stop
        /// and dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, PlaybackSession> _playbackSessions = new ConcurrentDictionary<string, PlaybackSession>();
        /// <summary>
        /// Serializes start, stop and dispose. C# locks are re-entrant, so Dispose can call
        /// StopPlayback while already holding it.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Upper bound on each GetFrame poll in the frame loop.
        /// </summary>
        private readonly TimeSpan _defaultFrameTimeout = TimeSpan.FromMilliseconds(5);
        private readonly Device _owner; // Avigilon driver instance for SDK access

        /// <summary>
        /// Constructor
        /// </summary>
        public Playback() { }
        
        /// <summary>
        /// The owner supplies the connected SDK manager when it is a proxyServer.Avigilon. With the
        /// parameterless constructor it stays null, and GetSDKInstance falls back to a new
        /// instance.
        /// </summary>
        public Playback(Device owner)
        {
            _owner = owner;
        }

        // ============================ IPlayback facade ============================
        public bool Start(string cameraId, DateTime start, DateTime end, string playbackId)
        {
            return StartPlayback(cameraId, start, end, playbackId);
        }

        public void Stop(string playbackId)
        {
            StopPlayback(playbackId);
        }

        public bool IsActive(string playbackId)
        {
            return IsPlaybackActive(playbackId);
        }

        public string GetMediaAddress(string playbackId)
        {
            return GetPlaybackMediaAddress(playbackId);
        }
        
        /// <summary>
        /// Get port details for a playback session (used by PlaybackManager for mode switching)
        /// </summary>
        public proxyServer.models.PortDetails GetPortDetails(string playbackId)
        {
            if (_playbackPortDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                return portDetails;
            }
            return null;
        }
        
        /// <summary>
        /// Start playback streaming session
        /// SOLID: Single Responsibility - only playback streaming
        /// </summary>
        public bool StartPlayback(string cameraId, DateTime startTime, DateTime endTime, string playbackId)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Playback));

            try
            {
                // The whole setup, including the 7-second wait below, runs under the lock, so
                // concurrent Start, Stop and Dispose calls block until it finishes.
                lock (_lockObject)
                {
                    // Check if playback already exists
                    if (_activePlaybacks.ContainsKey(playbackId))
                    {
                        Logger.Log($"Playback already exists for ID: {playbackId}", LogType.Default);
                        // A repeated id reports success without touching the running session, and
                        // the new times are ignored.
                        return true;
                    }

                    var sdk = GetSDKInstance();
                    if (sdk == null)
                    {
                        Logger.Log("Failed to get Avigilon SDK instance for playback", LogType.Error);
                        return false;
                    }

                    // Setup TCP streaming for playback
                    if (!SetupPlaybackTCPStreaming(playbackId, cameraId))
                    {
                        Logger.Log("Failed to setup TCP streaming for playback: " + playbackId, LogType.Error);
                        return false;
                    }

                    // Get components and create streaming session
                    if (!TryGetPlaybackComponents(sdk, cameraId, out var controlCenter, out var cameraEntity))
                    {
                        // From here on every failure must call CleanupFailedSetup, because the TCP
                        // server and port details from the previous step already exist.
                        CleanupFailedSetup(playbackId);
                        return false;
                    }

                    // eDisk selects recorded footage rather than live video for this group.
                    var streamGroup = controlCenter.CreateStreamGroup(AvigilonDotNet.PlaybackMode.eDisk);

                    // Normalize seek and end time to UTC configured by outer code.
                    var seekUtc = NormalizeToUtc(startTime);
                    // For example, seek 10:00 UTC with an end of 09:00 gives an end of 10:05, the
                    // default five-minute window.
                    var endUtc = NormalizeEndTime(seekUtc, endTime);
                    // The seek time goes onto the port details so that other code holding the
                    // PortDetails can read it.
                    UpdatePlaybackSeekTime(playbackId, seekUtc);
                    TrySetCurrentPositionWithBounds(streamGroup, seekUtc, endUtc, seekUtc);

                    // If neither JPEG nor H.264 yields a callback, no session owns the stream
                    // group yet, so it is disposed here.
                    if (!TryCreateStreamCallback(controlCenter, cameraEntity, streamGroup, playbackId, out var streamCallback, out var selectedCoding))
                    {
                        try { streamGroup?.Dispose(); } catch { }
                        CleanupFailedSetup(playbackId);
                        return false;
                    }

                    streamCallback.Enable = true;
                    streamCallback.StreamPassThroughModeEnabled = true;
                    // Port details switch from RAW to H264 or MJPG to match the coding that was
                    // actually obtained.
                    UpdateStreamingMediaType(playbackId, selectedCoding);
                    // A fixed wait of 7 seconds before Play, taken while holding the lock.
                    Thread.Sleep(7000);
                    TryStartPlayback(streamGroup, seekUtc);

                    // Use LiveStream-style frame loop and TCP fanout
                    // Look up the TCPHelper that was created for this playback session
                    var session = CreatePlaybackSession(playbackId, cameraId, seekUtc, endUtc, streamGroup, streamCallback);
                    StartPlaybackThread(session);

                    // Only after these two writes can StopPlayback find and tear down this
                    // playback.
                    _playbackSessions[playbackId] = session;
                    _activePlaybacks[playbackId] = new { CameraId = cameraId, StartTime = startTime, EndTime = endTime };

                    Logger.Log($"Playback started successfully for camera: {cameraId}, playback ID: {playbackId}", LogType.Default);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the SDK or helpers is logged and reported as false.
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Setup TCP streaming specifically for playback
        /// </summary>
        private bool SetupPlaybackTCPStreaming(string playbackId, string cameraId)
        {
            try
            {
                // Create TCP helper for playback streaming
                var freePort = FindFreePort();
                // FindFreePort signals failure with -1.
                if (freePort == -1)
                {
                    Logger.Log("No free ports available for playback TCP streaming", LogType.Error);
                    return false;
                }

                var tcpHelper = new TCPHelper(false, true, 60000);
                // The handler compares the tag reported by TCPHelper with this playback id and
                // stops the playback on a match. It runs on TCPHelper's callback and waits for the
                // lock, and any error it raises is swallowed.
                tcpHelper.OnClientDisconnected += (disconnectedCamId) =>
                {
                    Logger.Log($"Client disconnected from playback TCP stream: {disconnectedCamId}", LogType.Default);
                    // If the disconnected client matches our playback ID, stop the playback
                    if (disconnectedCamId == playbackId)
                    {
                        try
                        {
                            StopPlayback(playbackId);
                        }
                        catch { }
                    }
                };
                
                // The server is started before the port details are stored, so if StartTcpServer
                // throws, nothing is recorded for this id.
                tcpHelper.StartTcpServer(freePort);
                
                // Create port details for playback (raw stream until the coding is known)
                var portDetails = new proxyServer.models.PortDetails(
                    false,
                    null,
                    cameraId,
                    proxyServer.StreamingMediaType.RAW,
                    false,
                    tcpHelper,
                    null,
                    null,
                    freePort,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null);

                // Overwrites any earlier entry for the same id.
                _playbackPortDetailsMap[playbackId] = portDetails;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error setting up playback TCP streaming: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Runs on the session's own thread until StopPlayback clears Running. Each pass waits up
        /// to 5 ms for a frame and sleeps 2 ms when none arrives. GetFrame exceptions are swallowed
        /// so that a single failed read does not end the loop.
        /// </summary>
        private void PlaybackFrameLoop(PlaybackSession session)
        {
            try
            {
                while (session != null && session.Running && session.StreamCallback != null)
                {
                    AvigilonDotNet.IFrame frame = null;
                    try { frame = session.StreamCallback.GetFrame(_defaultFrameTimeout); } catch { }
                    if (frame != null)
                    {
                        ProcessPlaybackFrame(session, frame);
                    }
                    else
                    {
                        Thread.Sleep(2);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Playback loop error " + ex.Message, LogType.Error);
            }
            finally
            {
                Logger.Log("Playback loop ended", LogType.Default);
            }
        }

        private void TryStartPlayback(AvigilonDotNet.IStreamGroup group, DateTime start)
        {
            try
            {
                group.Play();
            }
            catch { }
        }

        /// <summary>
        /// Sets the playable window and then moves to the start position. SDK errors are ignored,
        /// so playback continues from the SDK's default position.
        /// </summary>
        private void TrySetCurrentPositionWithBounds(AvigilonDotNet.IStreamGroup group, DateTime start, DateTime end, DateTime position)
        {
            try
            {
                group.SetCurrentPositionWithBounds(start, end, position);
                group.SetCurrentPosition(start);
            }
            catch { }
        }

        private int FindFreePort()
        {
            try
            {
                // Binding port 0 makes the OS choose an unused loopback port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The listener is released so that TCPHelper can bind the same port in the next
                // step.
                listener.Stop();
                return port;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error finding free port: {ex.Message}", LogType.Error);
                return -1;
            }
        }

        // ================== time helpers ==================
        // Ensures we always operate on UTC-marked DateTimes to avoid losing the time-of-day
        private DateTime NormalizeToUtc(DateTime value)
        {
            // Local values are converted; Unspecified values are relabelled as UTC without
            // shifting, so 14:00 Unspecified becomes 14:00 UTC.
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        // If no end time provided, default to start + 5 minutes (bounded playback)
        private DateTime NormalizeEndTime(DateTime startUtc, DateTime endTime)
        {
            // An unset end is default(DateTime), which becomes UTC here. It still equals default,
            // because DateTime comparison uses only ticks.
            var candidate = NormalizeToUtc(endTime);
            // If user didn't supply a valid end (e.g., zero or < start), use default window
            if (candidate == default(DateTime) || candidate < startUtc)
            {
                return startUtc.AddMinutes(5);
            }
            return candidate;
        }

        /// <summary>
        /// Stop an active playback streaming session
        /// SOLID: Single Responsibility - only handles playback cleanup
        /// </summary>
        public void StopPlayback(string playbackId)
        {
            if (_disposed)
                return;

            try
            {
                lock (_lockObject)
                {
                    // Only fully started playbacks are torn down here. Ids that failed during
                    // setup were already cleaned by CleanupFailedSetup.
                    if (_activePlaybacks.TryRemove(playbackId, out var playback))
                    {
                        // Live-style cleanup using PlaybackSession
                        if (_playbackSessions.TryRemove(playbackId, out var session))
                        {
                            // Clearing Running first lets the frame loop exit on its next check.
                            try { session.Running = false; } catch { }
                            try 
                            { 
                                var ft = session.FrameThread; 
                                // Waits up to 1.5 s for the frame thread and interrupts it if it
                                // is still running.
                                if (ft != null && ft.IsAlive && !ft.Join(1500)) 
                                { 
                                    try { ft.Interrupt(); } catch { } 
                                } 
                            } catch { }
                            // SDK objects are disposed only after the thread has stopped or been
                            // interrupted. The TCP server and port details are removed next.
                            try { session.StreamCallback?.Dispose(); } catch { }
                            try { session.StreamGroup?.Dispose(); } catch { }
                        }

                        // Clean up TCP streaming for playback
                        CleanupPlaybackTCPStreaming(playbackId);

                        Logger.Log("Playback stopped for ID: " + playbackId, LogType.Default);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping playback: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Clean up TCP streaming for playback
        /// </summary>
        private void CleanupPlaybackTCPStreaming(string playbackId)
        {
            try
            {
                // Removal and server stop happen together, so GetMediaAddress returns empty
                // afterwards.
                if (_playbackPortDetailsMap.TryRemove(playbackId, out var portDetails))
                {
                    portDetails.TCPHelper?.StopTcpServer();
                    Logger.Log($"Playback TCP streaming cleaned up for playback: {playbackId}", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error cleaning up playback TCP streaming: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Check if playback is active
        /// SOLID: Single Responsibility - only queries state
        /// </summary>
        public bool IsPlaybackActive(string playbackId)
        {
            // Reports true only between the end of a successful StartPlayback and StopPlayback or
            // Dispose.
            return !_disposed && _activePlaybacks.ContainsKey(playbackId);
        }

        /// <summary>
        /// Get playback TCP address
        /// SOLID: Single Responsibility - only provides connection information
        /// </summary>
        public string GetPlaybackMediaAddress(string playbackId)
        {
            if (_disposed)
                return string.Empty;

            try
            {
                if (_playbackPortDetailsMap.TryGetValue(playbackId, out var portDetails))
                {
                    return $"tcp://localhost:{portDetails.TCPPort}";
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting playback media address: {ex.Message}", LogType.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Get SDK manager instance from owner Avigilon driver
        /// </summary>
        private proxyServer.AvigilonIntegration.SDKManager GetSDKInstance()
        {
            try
            {
                // Try to get SDK manager from owner Avigilon driver
                if (_owner is proxyServer.Avigilon avigilonDriver)
                {
                    // The owner's manager is used when it is non-null; otherwise the fallback
                    // below applies.
                    var sdkManager = avigilonDriver.GetSDKManager();
                    if (sdkManager != null)
                    {
                        return sdkManager;
                    }
                }
                
                // Fallback: create new SDK manager instance (this will return unconnected instance)
                Logger.Log("Warning: Creating new unconnected SDK instance for playback", LogType.Warning);
                // Null is returned only when an exception occurs; otherwise the caller always gets
                // an instance, connected or not.
                return new proxyServer.AvigilonIntegration.SDKManager();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting Avigilon SDK instance: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                lock (_lockObject)
                {
                    // Stop all active playbacks
                    foreach (var playbackId in new System.Collections.Generic.List<string>(_activePlaybacks.Keys))
                    {
                        // StopPlayback still runs because _disposed becomes true only in the
                        // finally block. The keys are copied because StopPlayback removes entries
                        // during the loop.
                        StopPlayback(playbackId);
                    }

                    // Also drops port details that have no active entry, though their TCP servers
                    // are not stopped here.
                    _activePlaybacks.Clear();
                    _playbackPortDetailsMap.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during disposal: {ex.Message}", LogType.Error);
            }
            finally
            {
                _disposed = true;
            }
        }

        // ===== Helper methods to simplify StartPlayback =====
        private bool TryGetPlaybackComponents(proxyServer.AvigilonIntegration.SDKManager sdk, string cameraId, out AvigilonDotNet.IAvigilonControlCenter controlCenter, out AvigilonDotNet.IEntityCamera cameraEntity)
        {
            // Both the control center and the camera entity must be present; either one missing
            // fails the start.
            controlCenter = sdk.GetControlCenter();
            cameraEntity = sdk.GetCameraEntity(cameraId);
            if (controlCenter == null || cameraEntity == null)
            {
                Logger.Log("Playback: ControlCenter or CameraEntity not available", LogType.Error);
                return false;
            }
            return true;
        }

        private void CleanupFailedSetup(string playbackId)
        {
            // Only the TCP side is undone, because no session or active entry exists at this
            // stage.
            if (_playbackPortDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                portDetails.TCPHelper?.StopTcpServer();
                _playbackPortDetailsMap.TryRemove(playbackId, out _);
            }
        }

        private void UpdatePlaybackSeekTime(string playbackId, DateTime seekTime)
        {
            // Does nothing if the port details have already been removed.
            if (_playbackPortDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                portDetails.SeekTime = seekTime;
            }
        }

        private bool TryCreateStreamCallback(AvigilonDotNet.IAvigilonControlCenter controlCenter, AvigilonDotNet.IEntityCamera cameraEntity, AvigilonDotNet.IStreamGroup group, string playbackId, out AvigilonDotNet.IStreamCallback callback, out AvigilonDotNet.MediaCoding selectedCoding)
        {
            callback = null;
            // Prefer JPEG if supported
            selectedCoding = AvigilonDotNet.MediaCoding.eJPEG;
            // JPEG is tried first; an error or a null callback leads to one H.264 attempt.
            var error = controlCenter.CreateStreamCallback(cameraEntity, group, AvigilonDotNet.MediaCoding.eJPEG, ref callback);
            if (AvigilonDotNet.ErrorHelper.IsError(error) || callback == null)
            {
                error = controlCenter.CreateStreamCallback(cameraEntity, group, AvigilonDotNet.MediaCoding.eH264, ref callback);
                // selectedCoding always names the coding of the last attempt, which is what
                // UpdateStreamingMediaType records.
                selectedCoding = AvigilonDotNet.MediaCoding.eH264;
            }
            var sdk = GetSDKInstance();
            if (AvigilonDotNet.ErrorHelper.IsError(error))
            {
                Logger.Log("Playback: Stream callback creation failed", LogType.Error);
                sdk?.SetLastError(error);
                return false;
            }
            // The SDK error from the last attempt is recorded on both the success and failure
            // paths.
            sdk?.SetLastError(error);
            return true;
        }

        private void UpdateStreamingMediaType(string playbackId, AvigilonDotNet.MediaCoding coding)
        {
            if (_playbackPortDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                // Any coding other than H.264 is recorded as MJPG.
                portDetails.StreamingMediaType = (coding == AvigilonDotNet.MediaCoding.eH264)
                    ? proxyServer.StreamingMediaType.H264
                    : proxyServer.StreamingMediaType.MJPG;
            }
        }

        private proxyServer.AvigilonIntegration.Models.PlaybackSession CreatePlaybackSession(string playbackId, string cameraId, DateTime start, DateTime end, AvigilonDotNet.IStreamGroup group, AvigilonDotNet.IStreamCallback callback)
        {
            TCPHelper tcpHelper = null;
            // Reuses the TCPHelper created during setup, so frames go to the server whose port
            // GetMediaAddress reports.
            if (_playbackPortDetailsMap.TryGetValue(playbackId, out var pd))
            {
                tcpHelper = pd.TCPHelper;
            }
            // Running starts true so that the loop enters immediately when the thread starts.
            var session = new proxyServer.AvigilonIntegration.Models.PlaybackSession
            {
                PlaybackId = playbackId,
                CameraId = cameraId,
                StartTime = start,
                EndTime = end,
                StreamGroup = group,
                StreamCallback = callback,
                TcpHelper = tcpHelper,
                Running = true
            };
            return session;
        }

        private void StartPlaybackThread(proxyServer.AvigilonIntegration.Models.PlaybackSession session)
        {
            var thread = new Thread(() => PlaybackFrameLoop(session));
            // The thread is stored before it starts so that StopPlayback can always join it.
            session.FrameThread = thread;
            thread.Start();
        }

        private void ProcessPlaybackFrame(proxyServer.AvigilonIntegration.Models.PlaybackSession session, AvigilonDotNet.IFrame frame)
        {
            // Extract payload as array when available
            byte[] data = null;
            try { data = frame.GetAsArray(); } catch { }
            // Null or empty payloads are skipped. Sending with the playback id as tag limits
            // delivery to that playback's clients, and send errors are swallowed.
            if (data != null && data.Length > 0)
            {
                // Send to the playback tag so only playback client(s) receive it
                try { session.TcpHelper?.SendFrameToClients(data, 0, data.Length, false, session.PlaybackId); } catch { }
            }
        }
    }
}
