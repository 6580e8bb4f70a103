/*
 * Bridges Avigilon live video to local TCP clients: for each stream identifier it opens a loopback
 * TCP server on a free port, asks the control center for a stream callback (MJPEG, falling back to
 * H.264 with embedded I-frames) and runs a dedicated thread that pulls frames from the callback
 * and sends their bytes to the connected clients. Three concurrent maps hold the shared state:
 * sessions and port details keyed by stream identifier, and a camera-to-stream index used to reuse
 * a running stream for the same camera. Starting builds everything under one lock and registers
 * the session in the maps only after its frame thread is running. Stopping, whether called
 * directly or triggered by a TCP client disconnect, tears down in the reverse order: frame thread,
 * SDK objects, camera mapping, then the TCP server.
 */
using AvigilonDotNet;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.Common.DriverInterfaces;
using proxyServer.models;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class Streaming : IStreaming
    {
        /// <summary>
        /// Port details per stream identifier. A stream counts as active only with an entry here
        /// and in _videoStreamMap, and removing an entry here is what stops its TCP server.
        /// </summary>
        private readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
        private readonly ConcurrentDictionary<string, LiveStreamSession> _videoStreamMap = new ConcurrentDictionary<string, LiveStreamSession>();
        /// <summary>
        /// Serializes StartLiveStream so two starts for the same identifier or camera cannot both
        /// pass the existence checks; Stop does not take this lock.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Wait passed to each GetFrame call; it also bounds how long the frame loop takes to
        /// notice that Running was cleared, which StopFrameThread relies on within its 2 s join.
        /// </summary>
        private readonly TimeSpan _defaultFrameTimeout = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Holds the identifier most recently started for each camera; read by
        /// TryReuseExistingStream and GetStreamByCameraUuid.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cameraToStreamId = new ConcurrentDictionary<string, string>();
        private bool _disposed = false;

        /// <summary>
        /// Passed to StartLiveStream as the device and used by GetSDKInstance; it must be an
        /// Avigilon instance, so with the parameterless constructor it is null and every start
        /// fails the device type check.
        /// </summary>
        private readonly Device _owner; // Avigilon device

        public Streaming()
        {
        }

        public Streaming(Device owner) : this()
        {
            _owner = owner;
        }

        /// <summary>
        /// Dispatches on state: true starts a live stream, false stops it and reports true;
        /// cameraUuid is only used when starting. Exceptions are logged and turned into false.
        /// </summary>
        public bool Start(string cameraUuid, string streamIdentifier, bool state)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Streaming));

            try
            {
                if (state)
                {
                    // Start streaming
                    return StartLiveStream(_owner, cameraUuid, streamIdentifier);
                }
                else
                {
                    // Stop streaming
                    Stop(streamIdentifier);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error starting video stream: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Safe to call for an unknown or already stopped identifier; the thread is stopped before
        /// the callback is disposed so the loop never calls GetFrame on a disposed callback.
        /// </summary>
        public void Stop(string streamIdentifier)
        {
            if (_disposed)
                return;

            try
            {
                // TryRemove makes the session teardown run once even when Stop is called
                // concurrently, for example by a caller and by the TCP disconnect handler.
                if (_videoStreamMap.TryRemove(streamIdentifier, out var session))
                {
                    StopFrameThread(session);
                    CleanupStreamResources(session);
                    RemoveCameraMapping(session, streamIdentifier);
                }

                // Runs even when no session was found, so port details registered without a
                // session are still released.
                CleanupPortDetails(streamIdentifier);
            }
            catch (Exception ex)
            {
                Logger.Log("Error stopping video stream: " + ex.Message, LogType.Error);
            }
        }

        public bool IsActive(string streamIdentifier)
        {
            return _videoStreamMap.ContainsKey(streamIdentifier) && _portDetailsMap.ContainsKey(streamIdentifier);
        }

        /// <summary>
        /// Builds a live stream in order: existence and reuse checks, device and NVR checks, TCP
        /// server, SDK components, stream group, callback, optional window, session and frame
        /// thread, then map registration. When the identifier already exists or the camera already
        /// has a complete stream under another identifier, it returns true without creating
        /// anything.
        /// </summary>
        private bool StartLiveStream(object device, string cameraUuid, string streamIdentifier)
        {
            lock (_lockObject)
            {
                try
                {
                    if (_videoStreamMap.ContainsKey(streamIdentifier))
                    {
                        Logger.Log("Video stream already exists for identifier: " + streamIdentifier, LogType.Default);
                        return true;
                    }

                    if (TryReuseExistingStream(cameraUuid))
                    {
                        return true;
                    }

                    Thread.Sleep(50);

                    if (!TryGetAvigilonDevice(device, out var avigilonReceiver))
                        return false;

                    if (!TryGetConnectedNVR(avigilonReceiver, out var connectedNVR))
                        return false;

                    var avigilonSDK = avigilonReceiver.GetSDKManager();
                    if (avigilonSDK == null)
                    {
                        Logger.Log("SDK manager not available", LogType.Error);
                        return false;
                    }

                    // The TCP server is started before the SDK objects are resolved, so each later
                    // failure path stops it again (here at the next check and inside
                    // TryCreateLiveStreamCallback).
                    var portDetails = SetupTCPStreaming(streamIdentifier, cameraUuid);
                    if (portDetails == null)
                    {
                        Logger.Log("Failed to setup TCP streaming for stream: " + streamIdentifier, LogType.Error);
                        return false;
                    }

                    if (!TryGetStreamingComponents(avigilonSDK, cameraUuid, out var controlCenter, out var cameraEntity))
                    {
                        portDetails.TCPHelper?.StopTcpServer();
                        return false;
                    }

                    var streamGroup = controlCenter.CreateStreamGroup(PlaybackMode.LIVE);

                    if (!TryCreateLiveStreamCallback(controlCenter, cameraEntity, streamGroup, portDetails, out var streamCallback, out var selectedCoding))
                    {
                        // The TCP server was already stopped inside TryCreateLiveStreamCallback;
                        // only the stream group remains to release.
                        try { streamGroup?.Dispose(); } catch { }
                        return false;
                    }

                    // Pass-through and frame type settings are best effort; if either throws, the
                    // callback keeps its defaults and is still enabled below.
                    try
                    {
                        streamCallback.StreamPassThroughModeEnabled = true;
                        streamCallback.StreamFrameType = selectedCoding;
                    }
                    catch { }

                    streamCallback.Enable = true;

                    // A null window is accepted; the session is created without one and GetStream
                    // then returns null.
                    var streamWindow = TryCreateStreamWindow(controlCenter, cameraEntity, streamGroup);

                    var session = CreateLiveStreamSession(streamIdentifier, cameraUuid, streamGroup, streamCallback, portDetails, cameraEntity, controlCenter, streamWindow, selectedCoding);
                    StartStreamingThread(session);

                    // Maps are written only after the thread has started, so IsActive reports
                    // false until the stream is fully set up; the camera mapping is overwritten
                    // with this identifier.
                    _videoStreamMap[streamIdentifier] = session;
                    _portDetailsMap[streamIdentifier] = portDetails;
                    _cameraToStreamId[cameraUuid] = streamIdentifier;

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error starting live stream: " + ex.Message, LogType.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns port details with a started TCP server, or null when no port could be bound
        /// after up to five attempts, each on a newly probed port.
        /// </summary>
        private PortDetails SetupTCPStreaming(string streamIdentifier, string cameraUuid)
        {
            try
            {
                int freePort = FindFreePort();
                if (freePort == -1)
                {
                    Logger.Log("No free ports available for TCP streaming", LogType.Error);
                    return null;
                }

                var tcpHelper = new TCPHelper(false, true, 60000);

                // When the helper reports a disconnect for this stream's identifier, the whole
                // stream is stopped. The handler runs on the helper's thread and calls Stop, which
                // does not take _lockObject.
                tcpHelper.OnClientDisconnected += (disconnectedCamId) =>
                {
                    Logger.Log("Client disconnected from TCP stream: " + disconnectedCamId, LogType.Default);

                    if (disconnectedCamId == streamIdentifier)
                    {
                        try
                        {
                            Stop(streamIdentifier);
                        }
                        catch { }
                    }
                };

                const int maxTcpRetries = 5;
                int tcpAttempt = 0;
                // Retry delays grow with the attempt count: after failures 1 to 4 it sleeps 150,
                // 200, 250 and 300 ms (900 ms in total); the fifth failure returns null without
                // sleeping.
                while (tcpAttempt < maxTcpRetries)
                {
                    try
                    {
                        tcpHelper.StartTcpServer(freePort);
                        Logger.Log($"TCP server started on port {freePort} for {streamIdentifier} as tcp://127.0.0.1:{freePort}", LogType.Default);
                        break;
                    }
                    catch (Exception exTcp)
                    {
                        Logger.Log($"Failed to start TCP server on port {freePort}: {exTcp.Message}", LogType.Warning);

                        // move to next attempt
                        tcpAttempt++;
                        if (tcpAttempt >= maxTcpRetries)
                        {
                            Logger.Log("Exhausted TCP server start retries.", LogType.Error);
                            return null;
                        }
                        Thread.Sleep(100 + (tcpAttempt * 50));
                        // A new port is probed because the previous one may have been taken
                        // between FindFreePort releasing it and the server binding it.
                        freePort = FindFreePort();
                        if (freePort == -1)
                        {
                            Logger.Log("No free ports found during retry.", LogType.Error);
                            return null;
                        }
                    }
                }

                // The port stored here is the one actually bound; the RAW media type is replaced
                // by TryCreateLiveStreamCallback once the coding is known.
                var portDetails = new PortDetails(
                    true,
                    null,
                    cameraUuid,
                    StreamingMediaType.RAW,
                    false,
                    tcpHelper,
                    null,
                    null,
                    freePort);

                return portDetails;
            }
            catch (Exception ex)
            {
                Logger.Log("Error setting up TCP streaming: " + ex.Message, LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Runs on the session's own thread until Running is cleared or the callback is null. A
        /// null frame means the 200 ms wait expired, so it sleeps 1 ms and polls again; an
        /// exception ends the loop and is only logged, with no cleanup here.
        /// </summary>
        private void FrameGrabLoop(LiveStreamSession session)
        {
            try
            {
                while (session != null && session.Running && session.StreamCallback != null)
                {
                    IFrame frame = session.StreamCallback?.GetFrame(_defaultFrameTimeout);

                    if (frame != null)
                    {
                        ProcessStreamFrame(session, frame);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Frame loop error: " + ex.Message, LogType.Error);
            }
            finally
            {
                Logger.Log("Frame loop ended", LogType.Default);
            }
        }

        /// <summary>
        /// Binds a listener to loopback port 0 so the OS picks an unused port, reads that port and
        /// releases it. The port is only known to be free at probe time; -1 signals failure.
        /// </summary>
        private int FindFreePort()
        {
            try
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (Exception ex)
            {
                Logger.Log("Error finding free port: " + ex.Message, LogType.Error);
                return -1;
            }
        }

        public PortDetails GetPortDetails(string streamIdentifier)
        {
            return _portDetailsMap.TryGetValue(streamIdentifier, out var details) ? details : null;
        }

        public void RequestIFrame(string streamIdentifier)
        {
            Logger.Log("I-frame requested for stream: " + streamIdentifier, LogType.Default);
        }

        public int ChangeStreamType(string streamIdentifier, int newStreamType)
        {
            Logger.Log($"Stream type changed to {newStreamType} for stream: {streamIdentifier}", LogType.Default);
            return 0;
        }

        /// <summary>
        /// Returns the session's stream window, which can be null even for an active stream when
        /// window creation failed.
        /// </summary>
        public IStreamWindow GetStream(string streamIdentifier)
        {
            if (_videoStreamMap.TryGetValue(streamIdentifier, out var session))
            {
                return session.Stream;
            }
            return null;
        }

        /// <summary>
        /// Null when the camera has no mapping or its mapped identifier no longer has a session.
        /// </summary>
        public IStreamWindow GetStreamByCameraUuid(string cameraUuid)
        {
            if (!_cameraToStreamId.TryGetValue(cameraUuid, out var streamId))
            {
                return null;
            }

            return GetStream(streamId);
        }

        #region Helper Methods for StartLiveStream

        /// <summary>
        /// True only when the camera's mapped identifier has both a session and port details.
        /// Otherwise a partial stream is stopped and the mapping dropped so a fresh start can
        /// proceed; e.g. camera C mapped to "s1" with a session but no port details leads to
        /// Stop("s1"), removal of C's mapping, and false.
        /// </summary>
        private bool TryReuseExistingStream(string cameraUuid)
        {
            if (_cameraToStreamId.TryGetValue(cameraUuid, out var existingStreamId))
            {
                bool hasSession = !string.IsNullOrEmpty(existingStreamId) && _videoStreamMap.ContainsKey(existingStreamId);
                bool hasTcp = hasSession && _portDetailsMap.ContainsKey(existingStreamId);
                if (hasSession && hasTcp)
                {
                    Logger.Log("Stream already running; reusing for camera " + cameraUuid, LogType.Default);
                    return true;
                }
                else
                {
                    try { if (hasSession) Stop(existingStreamId); } catch { }
                    _cameraToStreamId.TryRemove(cameraUuid, out _);
                }
            }
            return false;
        }

        /// <summary>
        /// The as-cast yields null both for a null device and for any other type, and both cases
        /// fail.
        /// </summary>
        private bool TryGetAvigilonDevice(object device, out Avigilon avigilonReceiver)
        {
            avigilonReceiver = device as Avigilon;
            if (avigilonReceiver == null)
            {
                Logger.Log("Invalid device type for Avigilon streaming", LogType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls HasDevices every 250 ms for up to 8 s (about 32 polls) so cameras can be resolved;
        /// the wait happens while StartLiveStream holds _lockObject, so other starts block
        /// meanwhile.
        /// </summary>
        private bool TryGetConnectedNVR(Avigilon avigilonReceiver, out INvr connectedNVR)
        {
            connectedNVR = avigilonReceiver.GetConnectedNVR();
            if (connectedNVR == null)
            {
                Logger.Log("No connected NVR available", LogType.Error);
                return false;
            }

            // Also ensure device tables are populated before resolving cameras (up to 8s)
            // Ensure device tables are populated (simple polling)
            var start = DateTime.UtcNow;
            while (!connectedNVR.HasDevices && (DateTime.UtcNow - start).TotalSeconds < 8)
            {
                Thread.Sleep(250);
            }
            if (!connectedNVR.HasDevices)
            {
                Logger.Log("Connected NVR has no devices available", LogType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both the control center and the camera entity must resolve; either being null fails the
        /// start.
        /// </summary>
        private bool TryGetStreamingComponents(SDKManager sdkManager, string cameraUuid, out IAvigilonControlCenter controlCenter, out IEntityCamera cameraEntity)
        {
            controlCenter = sdkManager.GetControlCenter();
            cameraEntity = sdkManager.GetCameraEntity(cameraUuid);
            if (controlCenter == null || cameraEntity == null)
            {
                Logger.Log("ControlCenter or CameraEntity not available", LogType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries MJPEG first and, if the SDK reports an error, retries with H.264 embedded
        /// I-frames; selectedCoding names the coding of the last attempt. On failure it stops the
        /// TCP server; on success it records the media type in the port details (H264 or MJPEG).
        /// The SDK result is stored as last error in both cases.
        /// </summary>
        private bool TryCreateLiveStreamCallback(IAvigilonControlCenter controlCenter, IEntityCamera cameraEntity, IStreamGroup streamGroup, PortDetails portDetails, out IStreamCallback streamCallback, out MediaCoding selectedCoding)
        {
            // Prefer MJPEG first, then try H.264 embedded-IFrame.
            selectedCoding = MediaCoding.MJPEG; // default MJPEG
            streamCallback = null;

            var error = controlCenter.CreateStreamCallback(cameraEntity, streamGroup, selectedCoding, ref streamCallback);

            var sdk = GetSDKInstance();
            if (ErrorHelper.IsError(error))
            {
                // Fallback to H.264 embedded-IFrame
                error = controlCenter.CreateStreamCallback(cameraEntity, streamGroup, MediaCoding.H264EmbeddedIFrame, ref streamCallback);
                selectedCoding = MediaCoding.H264EmbeddedIFrame;
            }

            if (ErrorHelper.IsError(error) || streamCallback == null)
            {
                Logger.Log("Stream callback creation failed", LogType.Error);
                sdk?.SetLastError(error);
                portDetails.TCPHelper?.StopTcpServer();
                return false;
            }
            else
            {
                sdk?.SetLastError(error);
            }
            if (portDetails != null)
            {
                portDetails.StreamingMediaType = selectedCoding == MediaCoding.H264EmbeddedIFrame ? StreamingMediaType.H264 : StreamingMediaType.MJPEG;
            }
            return true;
        }

        /// <summary>
        /// Creates, enables and returns a stream window alongside the callback and sets global
        /// audio volume to 100. Failure is not fatal: an error result returns null, while an
        /// exception thrown after creation still returns the window as created.
        /// </summary>
        private IStreamWindow TryCreateStreamWindow(IAvigilonControlCenter controlCenter, IEntityCamera cameraEntity, IStreamGroup streamGroup)
        {
            IStreamWindow streamWindow = null; // hoisted out of try
            var sdk = GetSDKInstance();
            try
            {
                var windowError = controlCenter.CreateStreamWindow(cameraEntity, streamGroup, out streamWindow);
                if (ErrorHelper.IsError(windowError) || streamWindow == null)
                {
                    Logger.Log($"Failed to create stream window for audio control: {windowError}", LogType.Warning);
                    sdk?.SetLastError(windowError);
                    return null;
                }
                else
                {
                    sdk?.SetLastError(windowError);
                }
                var stream = streamWindow;
                if (stream == null)
                {
                    Logger.Log("Could not cast IStreamWindow to IStream", LogType.Warning);
                    return streamWindow;
                }
                // A volume failure is logged and the window is still enabled.
                try { controlCenter.GlobalAudioVolume = 100f; } catch (Exception ex3) { Logger.Log("Could not set global audio volume: " + ex3.Message, LogType.Warning); }
                stream.Enable = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Could not create stream window for audio control: " + ex.Message, LogType.Warning);
            }
            return streamWindow;
        }

        /// <summary>
        /// Running starts as true so the frame loop begins pulling at once; TcpHelper is the same
        /// helper held in the port details, so stopping either stops the server frames are sent to.
        /// </summary>
        private LiveStreamSession CreateLiveStreamSession(string streamIdentifier, string cameraUuid, IStreamGroup streamGroup, IStreamCallback streamCallback, PortDetails portDetails, IEntityCamera cameraEntity, IAvigilonControlCenter controlCenter, IStreamWindow streamWindow, MediaCoding selectedCoding)
        {
            return new LiveStreamSession
            {
                StreamIdentifier = streamIdentifier,
                CameraUuid = cameraUuid,
                StreamGroup = streamGroup,
                StreamCallback = streamCallback,
                TcpHelper = portDetails.TCPHelper,
                CameraEntity = cameraEntity,
                ControlCenter = controlCenter,
                Running = true,
                Stream = streamWindow,
                MediaCoding = selectedCoding
            };
        }

        /// <summary>
        /// The thread is created with default settings, so it is a foreground thread and keeps the
        /// process alive until its loop ends.
        /// </summary>
        private void StartStreamingThread(LiveStreamSession session)
        {
            if (session == null)
            {
                return;
            }
            var thread = new Thread(() => FrameGrabLoop(session));
            session.FrameGrabThread = thread;
            thread.Start();
        }

        /// <summary>
        /// Copies the frame into a byte array and sends it to the clients tagged with the stream
        /// identifier. A conversion failure or empty buffer skips the send, send errors are logged,
        /// and the frame is disposed in every case.
        /// </summary>
        private void ProcessStreamFrame(LiveStreamSession session, IFrame frame)
        {
            byte[] buffer = null;
            try
            {
                buffer = frame.GetAsArray();
            }
            catch { }

            if (buffer != null && buffer.Length > 0)
            {
                try
                {
                    session.TcpHelper?.SendFrameToClients(buffer, 0, buffer.Length, false, session.StreamIdentifier);
                }
                catch (Exception sendEx)
                {
                    Logger.Log("TCP send error for " + session.StreamIdentifier + ": " + sendEx.Message, LogType.Warning);
                }
            }

            try
            {
                frame.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Clearing Running lets the loop exit after its current GetFrame wait; the join allows 2 s
        /// for that before Abort is attempted.
        /// </summary>
        private void StopFrameThread(LiveStreamSession session)
        {
            try
            {
                session.Running = false;
                var t = session.FrameGrabThread;
                if (t != null && t.IsAlive)
                {
                    if (!t.Join(2000))
                    {
                        try { t.Abort(); } catch { }
                    }
                }
                session.FrameGrabThread = null;
            }
            catch { }
        }

        /// <summary>
        /// Each resource is disabled before disposal and handled in its own try, so one failure
        /// does not skip the rest; the group is disposed last, after the callback and window
        /// created from it.
        /// </summary>
        private void CleanupStreamResources(LiveStreamSession session)
        {
            try
            {
                if (session.StreamCallback != null)
                {
                    session.StreamCallback.Enable = false;
                    session.StreamCallback.Dispose();
                }
            }
            catch { }

            try
            {
                if (session.Stream != null)
                {
                    session.Stream.Enable = false;
                    session.Stream?.Dispose();
                }
            }
            catch { }

            try { session.StreamGroup?.Dispose(); } catch { }
        }

        /// <summary>
        /// Removes the mapping only if it still points at this identifier; with camera C mapped to
        /// "s2", stopping "s1" for C leaves the mapping in place.
        /// </summary>
        private void RemoveCameraMapping(LiveStreamSession session, string streamIdentifier)
        {
            if (!string.IsNullOrEmpty(session.CameraUuid) &&
                _cameraToStreamId.TryGetValue(session.CameraUuid, out var currentStreamId) &&
                currentStreamId == streamIdentifier)
            {
                _cameraToStreamId.TryRemove(session.CameraUuid, out _);
            }
        }

        /// <summary>
        /// Removing the entry first means the TCP server is stopped at most once per registration.
        /// </summary>
        private void CleanupPortDetails(string streamIdentifier)
        {
            if (_portDetailsMap.TryRemove(streamIdentifier, out var details))
            {
                details.TCPHelper?.StopTcpServer();
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Prefers the owner's SDK manager, otherwise returns a new unconnected SDKManager; it
        /// returns null only if an exception occurs.
        /// </summary>
        private SDKManager GetSDKInstance()
        {
            try
            {
                var av = _owner as Avigilon;
                if (av != null)
                {
                    var sdk = av.GetSDKManager();
                    if (sdk != null)
                        return sdk;
                }
                Logger.Log("Warning: Creating new unconnected SDK instance for live", LogType.Warning);
                return new SDKManager();
            }
            catch (Exception ex) { Logger.Log("Error getting Avigilon SDK instance: " + ex.Message, LogType.Error); return null; }
        }
        #endregion
    }
}
