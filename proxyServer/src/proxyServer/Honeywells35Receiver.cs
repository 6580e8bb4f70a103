/*
 * Connects the generic Device request surface to a Honeywell S35 recorder through device,
 * streaming, playback, PTZ and audio wrappers built by Honeywells35Factory, answering each request
 * with JSON text. Connect opens an SDK handle that later calls pass along, and most operations
 * that reach the device first check the connected flag and refuse with "Device not connected".
 * Each live or playback session gets a generated streaming ID, a TCPHelper server on a free local
 * port, and entries under that ID in two concurrent maps: one holding the SDK stream ID, the other
 * holding the PortDetails that the streaming or playback wrapper also receives. Stop requests,
 * client disconnects, Disconnect and Dispose remove those entries again, and operations this
 * receiver does not handle answer with a fixed "Not implemented" error.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Dynamic;
using System.Diagnostics;
using proxyServer.Honeywells35.Interfaces;
using proxyServer.Honeywells35;
using proxyServer.models;
using System.Net;

namespace proxyServer
{
    /// <summary>
    /// Connection settings such as deviceIP, deviceUser, devicePassword, deviceSDKPort, port and
    /// deviceId come from Device, as do ErrorResponse, SucccessResponse and Health. A reply built
    /// by ErrorResponse with code 0 counts as success throughout this class.
    /// </summary>
    public class Honeywells35Receiver : Device
    {
        #region Fields
        /// <summary>
        /// Set to true only after ConnectDevice returns a non-zero handle. It is cleared by failed
        /// connects and by Disconnect. Most handlers test it before touching _deviceHandle.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// IntPtr.Zero means no open SDK session. Connect treats any other value as a session that
        /// must be closed before reconnecting.
        /// </summary>
        private IntPtr _deviceHandle = IntPtr.Zero;

        // Store stream IDs with their streaming IDs
        private ConcurrentDictionary<string, int> _streamIds = new ConcurrentDictionary<string, int>();

        // Store PortDetails for each stream
        private ConcurrentDictionary<string, PortDetails> _portDetails = new ConcurrentDictionary<string, PortDetails>();

        // Stream type constants
        private const int STREAM_TYPE_HD = 1;    // Main stream
        /// <summary>
        /// STREAM_TYPE_SD is the stream type Playback passes to StartPlayback. PlaybackControl
        /// sends the same value 2 as its default when options carries no streamtype.
        /// </summary>
        private const int STREAM_TYPE_SD = 2;    // Sub stream
        private const int STREAM_TYPE_SMOOTH = 3; // Smooth stream
        #endregion

        // Interface instances
        private readonly IHoneywells35Device _device;
        /// <summary>
        /// The five wrappers are assigned once in the constructor and shared by every request on
        /// this receiver. Dispose disposes the streaming and playback wrappers when they implement
        /// IDisposable and then calls Honeywells35Factory.Cleanup.
        /// </summary>
        private readonly IHoneywells35Streaming _streaming;
        private readonly IHoneywells35Playback _playback;
        private readonly IHoneywells35PTZ _ptz;
        private readonly IHoneywells35Audio _audio;

        /// <summary>
        /// Parses deviceSDKPort into the inherited port field. A null setting or text such as "abc"
        /// fails int.TryParse and leaves port at 0, which Connect then rejects as a missing
        /// parameter. When collection is null, no parsing or logging happens and port keeps the
        /// value left by the base constructor.
        /// </summary>
        public Honeywells35Receiver(NameValueCollection collection) : base(collection)
        {
            if (collection != null)
            {
                // Validate port number
                if (!int.TryParse(deviceSDKPort?.ToString(), out port))
                {
                    port = 0;
                }

                // Only the IP, port and user name are logged; the password is not part of the
                // message.
                Logger.Log($"Honeywells35Receiver initialized with IP={deviceIP}, Port={port}, User={deviceUser}", LogType.Default);
            }

            // Initialize interfaces using factory
            _device = Honeywells35Factory.CreateDevice();
            // The wrappers are created whether or not collection is null and before any Connect
            // call. No handle is given to them here; every SDK call receives _deviceHandle as an
            // argument instead.
            _streaming = Honeywells35Factory.CreateStreaming();
            _playback = Honeywells35Factory.CreatePlayback();
            _ptz = Honeywells35Factory.CreatePTZ();
            _audio = Honeywells35Factory.CreateAudio();
        }

        /// <summary>
        /// Runs in a fixed order: validate the settings, close any previous handle, initialize the
        /// SDK, then connect. status is set to true only on success and to false only in the outer
        /// catch, so the early error returns leave the caller's value as it was. eventSubscription
        /// and eventList are only written to the log.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                Logger.Log($"Honeywells35Receiver.Connect called with eventSubscription={eventSubscription}, eventList={eventList}", LogType.Default);
                Logger.Log($"Connection parameters: IP={deviceIP}, Port={port}, Username={deviceUser}", LogType.Default);

                // Validate required parameters
                if (string.IsNullOrEmpty(deviceIP) || port == 0 || string.IsNullOrEmpty(deviceUser) || string.IsNullOrEmpty(devicePassword))
                {
                    Logger.Log("Missing required connection parameters", LogType.Error);
                    return ErrorResponse("Missing required connection parameters", -1);
                }

                // Check if we already have a connection
                if (_deviceHandle != IntPtr.Zero)
                {
                    // An old session is closed before Initialize and ConnectDevice run, so a
                    // second Connect replaces the handle instead of holding two sessions. A
                    // failure while closing is only logged, so the reconnect still goes ahead.
                    try
                    {
                        _device.DisconnectDevice(_deviceHandle);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up existing connection: {ex.Message}", LogType.Default);
                    }
                    // The handle and flag are reset even when DisconnectDevice threw, so a later
                    // failure cannot leave a stale handle marked as connected.
                    _deviceHandle = IntPtr.Zero;
                    _isConnected = false;
                }

                // Initialize SDK
                if (!_device.Initialize())
                {
                    Logger.Log("Failed to initialize Honeywell S35 SDK", LogType.Error);
                    return ErrorResponse("Failed to initialize SDK", -1);
                }
                Logger.Log("SDK initialized successfully", LogType.Default);

                // Connect to device using interface
                try
                {
                    // ConnectDevice reports failure either by returning IntPtr.Zero or by
                    // throwing. Both paths reset the handle and the flag before returning an error
                    // with code -1.
                    _deviceHandle = _device.ConnectDevice(deviceIP, port, deviceUser, devicePassword);
                    if (_deviceHandle == IntPtr.Zero)
                    {
                        Logger.Log("Connection failed - device handle is null", LogType.Error);
                        _isConnected = false;
                        return ErrorResponse("Connection failed", -1);
                    }

                    // The flag is set only after a non-zero handle is stored, because the other
                    // handlers rely on it before they use _deviceHandle.
                    _isConnected = true;
                    status = true;
                    // The reply carries code 0 and the deviceId of this receiver.
                    return SucccessResponse("Connected successfully", 0, deviceId);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Connection failed: {ex.Message}", LogType.Error);
                    _deviceHandle = IntPtr.Zero;
                    _isConnected = false;
                    return ErrorResponse("Connection failed", -1);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner connect block, such as Initialize throwing.
                // The message and stack trace go to the log, and the exception text goes back to
                // the caller with code -1.
                Logger.Log($"Failed to connect to Honeywell S35 device: {ex.Message}", LogType.Error);
                Logger.Log($"Stack trace: {ex.StackTrace}", LogType.Error);
                _deviceHandle = IntPtr.Zero;
                _isConnected = false;
                status = false;
                return ErrorResponse($"Failed to connect: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Unregisters every session's PortDetails from the wrapper that owns it, empties both maps
        /// and then closes the SDK handle. The finally block clears the handle and flag whether or
        /// not a step threw, so afterwards the receiver is treated as not connected. status is set
        /// only on the success path.
        /// </summary>
        public override string Disconnect(ref bool status)
        {
            try
            {
                // The SDK quit in DisconnectDevice ends the device streams; their TCP servers are
                // stopped here.
                foreach (var entry in _portDetails)
                {
                    // IsLive true means LiveStream created the entry and registered it with
                    // _streaming. False means Playback or PlaybackControl registered it with
                    // _playback.
                    if (entry.Value.IsLive)
                        _streaming.UnregisterPortDetails(entry.Key);
                    else
                        _playback.UnregisterPortDetails(entry.Key);
                }
                // Both maps are emptied before DisconnectDevice is called, so the sessions are
                // already removed if that call throws.
                _portDetails.Clear();
                _streamIds.Clear();
                _device.DisconnectDevice(_deviceHandle);
                status = true;
                // A success reply is built with ErrorResponse and code 0, the same form the other
                // handlers use.
                return ErrorResponse("Disconnected successfully", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disconnecting from Honeywell S35 device: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to disconnect: {ex.Message}", -1);
            }
            finally
            {
                _deviceHandle = IntPtr.Zero;
                _isConnected = false;
            }
        }

        public override string LiveStream(string cameraIdentifier, bool flag, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = true)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // flag false stops the session named by streamingid. flag true starts a
                // main-stream session for cameraIdentifier, or returns the session already open
                // for it.
                if (!flag)
                {
                    // Stop stream
                    if (_streamIds.TryRemove(streamingid, out int existingStreamId))
                    {
                        _streaming.StopLiveStream(_deviceHandle, existingStreamId);
                        // The stream ID is removed from _streamIds before StopLiveStream, so a
                        // repeated stop or the client-disconnect handler finds nothing left to
                        // stop. The TCP server is stopped and the registration dropped only when
                        // the PortDetails entry still exists, because the disconnect handler may
                        // already have removed it.
                        if (_portDetails.TryRemove(streamingid, out var removedDetails))
                        {
                            removedDetails.TCPHelper.StopTcpServer();
                            _streaming.UnregisterPortDetails(streamingid);
                        }
                        return ErrorResponse("Streaming stopped successfully", 0, deviceId);
                    }
                    // An unknown or already stopped ID still gets code 0, so a repeated stop
                    // returns a normal reply rather than an error.
                    return ErrorResponse("No active stream found", 0, deviceId);
                }

                // Check if stream already exists for this camera
                var existingStream = _portDetails.Where(kvp => kvp.Value.CamID == cameraIdentifier && kvp.Value.IsLive).FirstOrDefault();
                // FirstOrDefault on a KeyValuePair yields a default pair with a null Key when no
                // live entry matches, so the Key test detects a match. One live session is kept
                // per camera string, and the match is exact: a second request for "3" gets the
                // first session back, but "03" would not match it.
                if (!string.IsNullOrEmpty(existingStream.Key))
                {
                    dynamic response = new ExpandoObject();
                    response.errorFlag = false;
                    response.errorCode = 0;
                    response.response = "Stream already exists";
                    response.pid = Process.GetCurrentProcess().Id;
                    response.DeviceID = deviceId;
                    response.streamingid = existingStream.Key;
                    response.controlPort = $"ws://localhost:{BaseServer.port}/controls";
                    response.tcpPort = existingStream.Value.TCPPort;
                    response.rtsp = $"tcp://127.0.0.1:{existingStream.Value.TCPPort}";
                    response.streamingmediatype = streamingMediaType.ToString();
                    response.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={existingStream.Key}";

                    return JsonConvert.SerializeObject(response);
                }

                // Generate unique streaming ID with camera ID and timestamp
                string newStreamingId = $"{deviceId}_{cameraIdentifier}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                // Validate channel number
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    // The camera identifier must be integer text because it becomes the SDK
                    // channel number. "3" selects channel 3, while "cam3" is rejected before any
                    // port or server is taken.
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Stream type 1 is main stream, 2 is sub stream
                int streamType = STREAM_TYPE_HD;

                // Get available port
                int port = PortHelper.GetAvailablePort();
                // PortHelper.GetAvailablePort reports failure with 0. The check comes before any
                // TCPHelper exists, so nothing needs undoing. This local port hides the inherited
                // field for the rest of the method.
                if (port == 0)
                {
                    return ErrorResponse("No available ports", -1);
                }

                // Create and configure TCP helper
                var newTcpHelper = new TCPHelper(false, disconnectCheck, 60000);
                // Cleanup runs only when the disconnect names this session's streaming ID. It then
                // stops the SDK stream if the ID is still in _streamIds and drops the PortDetails
                // entry. Each TryRemove returns false when a stop request already removed the
                // entry, so no stream is stopped twice.
                newTcpHelper.OnClientDisconnected += (disconnectedCamId) =>
                {
                    if (disconnectedCamId == newStreamingId)
                    {
                        if (_streamIds.TryRemove(newStreamingId, out int existingStreamId))
                        {
                            _streaming.StopLiveStream(_deviceHandle, existingStreamId);
                        }
                        _portDetails.TryRemove(newStreamingId, out _);
                        Logger.Log($"Stopped LiveStream for {newStreamingId} due to client disconnect.", LogType.Default);
                    }
                };
                // The server is started before StartLiveStream. If the start throws, the catch
                // below stops the server again and rethrows to the outer handler, so no server is
                // left listening without a session.
                newTcpHelper.StartTcpServer(port);

                // Start live stream
                int newStreamId;
                try
                {
                    // StartLiveStream receives the generated streaming ID. The same key later
                    // stores the PortDetails registered with _streaming and the SDK stream ID in
                    // _streamIds.
                    newStreamId = _streaming.StartLiveStream(_deviceHandle, channelNo, streamType, newStreamingId);
                }
                catch
                {
                    newTcpHelper.StopTcpServer();
                    throw;
                }
                // Stores the SDK stream ID under the streaming ID. SocketStatus, LivePlayPause and
                // the stop paths all look sessions up here.
                _streamIds[newStreamingId] = newStreamId;

                // Request I-Frame for faster image display
                _streaming.RequestIFrame(_deviceHandle, newStreamId);

                // Create and register port details
                var newPortDetails = new PortDetails(
                    true,
                    null,
                    cameraIdentifier,
                    streamingMediaType,
                    false,
                    newTcpHelper,
                    null,
                    null,
                    port
                );
                // The constructor takes true for a live session, the camera string, the media
                // type, the TCPHelper and the TCP port. These are later read back as IsLive,
                // CamID, TCPHelper and TCPPort by the reuse check, GetCamIdFromStreamingID and the
                // cleanup code. The entry is stored locally and registered with _streaming under
                // the same key.
                _portDetails[newStreamingId] = newPortDetails;
                _streaming.RegisterPortDetails(newStreamingId, newPortDetails);

                // In the reply for a new session, port holds the streaming ID and tcpPort holds
                // the numeric TCP port. The reply has no errorFlag, response or DeviceID fields,
                // unlike the reply for a reused session.
                dynamic finalResponse = new ExpandoObject();
                finalResponse.errorCode = 0;
                finalResponse.port = newStreamingId;
                finalResponse.pid = Process.GetCurrentProcess().Id;
                finalResponse.streamingid = newStreamingId;
                finalResponse.controlPort = $"ws://localhost:{BaseServer.port}/controls";
                finalResponse.tcpPort = port;
                finalResponse.rtsp = $"tcp://127.0.0.1:{port}";
                finalResponse.streamingmediatype = streamingMediaType.ToString();
                finalResponse.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={newStreamingId}";

                return JsonConvert.SerializeObject(finalResponse);
            }
            catch (Exception ex)
            {
                // Any exception from the SDK or helper calls ends here, including a rethrown
                // StartLiveStream failure. It becomes an error reply with code -1 that carries the
                // exception text.
                Logger.Log($"Failed to start streaming: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to start streaming: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Maps query keys onto the main overload. The camera comes from cameraid, then camid, then
        /// channel. control chooses start or stop and defaults to "true", and a value such as "yes"
        /// fails bool.TryParse and is rejected.
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            if (queryString == null)
            {
                return ErrorResponse("Query string cannot be null", -1);
            }

            string cameraIdentifier = queryString["cameraid"] ?? queryString["camid"] ?? queryString["channel"];
            if (string.IsNullOrEmpty(cameraIdentifier))
            {
                return ErrorResponse("Camera identifier is required", -1);
            }

            // The streamingid value is used unless it is empty or the literal "undefined", in
            // which case port is used. For ?camid=2&streamingid=undefined&port=abc, the camera is
            // "2" and the streaming ID is "abc".
            string streamingId = (!string.IsNullOrEmpty(queryString["streamingid"]) && queryString["streamingid"] != "undefined")
                ? queryString["streamingid"]
                : queryString["port"];

            bool enableControl = true;
            if (!bool.TryParse(queryString["control"] ?? "true", out enableControl))
            {
                return ErrorResponse("Invalid control flag value", -1);
            }

            // Ports are passed as 0 and the media type is always RAW. disconnectCheck keeps its
            // default of true.
            return LiveStream(cameraIdentifier, enableControl, streamingId, 0, 0, StreamingMediaType.RAW);
        }

        /// <summary>
        /// Returns true only while the ID is in _streamIds, that is, between a successful start and
        /// a stop, Disconnect or disconnect cleanup.
        /// </summary>
        public override bool SocketStatus(string streamingID)
        {
            return _streamIds.ContainsKey(streamingID);
        }

        /// <summary>
        /// Looks in _portDetails rather than _streamIds, so a playback session registered before
        /// StartPlayback already resolves here. camid is left unchanged when the ID is unknown.
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            if (_portDetails.TryGetValue(streamingID, out var details))
            {
                camid = details.CamID;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for an unknown ID. For a known ID, a pause asks the SDK for an I-frame and
        /// a resume makes no SDK call. Both return true unless RequestIFrame throws.
        /// </summary>
        public override bool LivePlayPause(string streamingID, bool isPause)
        {
            if (!_streamIds.TryGetValue(streamingID, out int streamId))
                return false;

            try
            {
                if (isPause)
                {
                    _streaming.RequestIFrame(_deviceHandle, streamId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to pause/resume stream: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public override string ProfileChange(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string LiveControl(string liveId, string cameraIdentifier, int flag, string options)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string LiveControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }
        #region Playback
        /// <summary>
        /// Starts one recorded-video session per camera string, in the same shape as LiveStream:
        /// reuse check, generated ID, free port, TCPHelper, then the SDK start. Unlike the live
        /// path, the PortDetails entry is stored and registered with _playback before StartPlayback
        /// and is removed if the start throws. The time strings go to the wrapper unchanged.
        /// </summary>
        public override string Playback(string cameraIdentifier, string startTime, string endTime)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Check if playback already exists for this camera
                var existingPlayback = _portDetails.Where(kvp => kvp.Value.CamID == cameraIdentifier && !kvp.Value.IsLive).FirstOrDefault();
                // IsLive false marks playback entries, so one camera can hold a live session and a
                // playback session at the same time.
                if (!string.IsNullOrEmpty(existingPlayback.Key))
                {
                    dynamic response = new ExpandoObject();
                    response.errorFlag = false;
                    response.errorCode = 0;
                    response.response = "Playback already exists";
                    response.pid = Process.GetCurrentProcess().Id;
                    response.DeviceID = deviceId;
                    response.streamingid = existingPlayback.Key;
                    response.controlPort = $"ws://localhost:{BaseServer.port}/controls";
                    response.tcpPort = existingPlayback.Value.TCPPort;
                    response.rtsp = $"tcp://127.0.0.1:{existingPlayback.Value.TCPPort}";
                    response.streamingmediatype = StreamingMediaType.RAW.ToString();
                    response.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={existingPlayback.Key}";

                    return JsonConvert.SerializeObject(response);
                }

                // Generate a unique playback ID with camera ID and timestamp
                string playbackId = $"{deviceId}_{cameraIdentifier}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                // Get available port for this playback stream
                int port = PortHelper.GetAvailablePort();
                // A port of 0 means none was free. Nothing has been created yet, so returning here
                // leaves no state behind.
                if (port == 0)
                {
                    return ErrorResponse("No available ports", -1);
                }

                // Create and configure TCP helper
                var newTcpHelper = new TCPHelper(false, false, 60000);
                // Same cleanup as the live handler, but it stops the session through _playback.
                // The second TCPHelper argument, which LiveStream fills from disconnectCheck, is
                // false for playback servers.
                newTcpHelper.OnClientDisconnected += (disconnectedCamId) =>
                {
                    if (disconnectedCamId == playbackId)
                    {
                        if (_streamIds.TryRemove(playbackId, out int existingStreamId))
                        {
                            _playback.StopPlayback(_deviceHandle, existingStreamId);
                        }
                        _portDetails.TryRemove(playbackId, out _);
                        Logger.Log($"Stopped Playback for {playbackId} due to client disconnect.", LogType.Default);
                    }
                };
                newTcpHelper.StartTcpServer(port);

                // Create and register port details before playback starts
                var newPortDetails = new proxyServer.models.PortDetails(
                    false,
                    null,
                    cameraIdentifier,
                    StreamingMediaType.RAW,
                    false,
                    newTcpHelper,
                    null,
                    null,
                    port
                );
                // Stored and registered under playbackId before StartPlayback runs, so the wrapper
                // already holds the PortDetails for this ID when the start call is made.
                _portDetails[playbackId] = newPortDetails;
                _playback.RegisterPortDetails(playbackId, newPortDetails);

                // Playback requests stream type 2, while ClipList queries recordings with
                // STREAM_TYPE_HD (1).
                int streamType = STREAM_TYPE_SD; // Use SD stream

                // Start playback
                int newStreamId;
                try
                {
                    newStreamId = _playback.StartPlayback(_deviceHandle, channelNo, streamType, startTime, endTime, playbackId);
                }
                catch
                {
                    // Undoes both registrations before rethrowing. The outer catch then turns the
                    // exception into an error reply with code -1.
                    _portDetails.TryRemove(playbackId, out _);
                    _playback.UnregisterPortDetails(playbackId);
                    throw;
                }
                // Only a successful start puts the ID in _streamIds, and PlaybackControl's stop,
                // pause, resume, seek and speed cases look it up there.
                _streamIds[playbackId] = newStreamId;

                // The reply has the same fields as LiveStream's new-session reply, with the media
                // type fixed to RAW.
                dynamic finalResponse = new ExpandoObject();
                finalResponse.errorCode = 0;
                finalResponse.port = playbackId;
                finalResponse.pid = Process.GetCurrentProcess().Id;
                finalResponse.streamingid = playbackId;
                finalResponse.controlPort = $"ws://localhost:{BaseServer.port}/controls";
                finalResponse.tcpPort = port;
                finalResponse.rtsp = $"tcp://127.0.0.1:{port}";
                finalResponse.streamingmediatype = StreamingMediaType.RAW.ToString();
                finalResponse.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={playbackId}";

                return JsonConvert.SerializeObject(finalResponse);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to start playback: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to start playback: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Requires cameraid, starttime and endtime. If any of them is missing, the reply is
        /// "Missing required parameters" before the device is touched.
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];

            if (cameraIdentifier == null || startTime == null || endTime == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            return Playback(cameraIdentifier, startTime, endTime);
        }

        /// <summary>
        /// flag selects the action: 1 start, 2 stop, 3 pause, 4 resume, 5 seek, 6 set speed; any
        /// other value is rejected. options is a query-style string such as
        /// "starttime=...&amp;playrate=2" parsed by ParseQueryString. Unlike Playback, the caller
        /// supplies the session key, and cameraIdentifier must be integer text for every flag.
        /// </summary>
        public override string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Parse options
                var optionsCollection = ParseQueryString(options);
                string startTime = optionsCollection["starttime"];
                string endTime = optionsCollection["endtime"];
                string seekTime = optionsCollection["seektime"];
                // streamtype defaults to 2 and playrate to 1 when absent. A non-numeric value such
                // as "fast" makes int.Parse throw, and the outer catch reports it as a control
                // failure whatever the flag.
                int streamType = int.Parse(optionsCollection["streamtype"] ?? "2"); // Default to sub stream
                int playRate = int.Parse(optionsCollection["playrate"] ?? "1"); // Default to normal speed

                switch (flag)
                {
                    case 1: // Start
                        // Only the start time is required. A missing endTime is passed to
                        // StartPlayback as null.
                        if (string.IsNullOrEmpty(startTime))
                        {
                            return ErrorResponse("Start time is required for playback", -1);
                        }

                        var existingPlayback = _portDetails.Where(kvp => kvp.Value.CamID == cameraIdentifier && !kvp.Value.IsLive).FirstOrDefault();
                        // Uses the same reuse check as Playback, but the reply carries only the
                        // existing TCP port and not the key of the existing session.
                        if (!string.IsNullOrEmpty(existingPlayback.Key))
                        {
                            dynamic response = new ExpandoObject();
                            response.errorFlag = false;
                            response.errorCode = 0;
                            response.response = "Playback already exists";
                            response.DeviceID = deviceId;
                            response.port = existingPlayback.Value.TCPPort;

                            return JsonConvert.SerializeObject(response);
                        }

                        int port = PortHelper.GetAvailablePort();
                        if (port == 0)
                        {
                            return ErrorResponse("No available ports", -1);
                        }

                        var newTcpHelper = new TCPHelper(false, false, 60000);
                        // Same disconnect cleanup as in Playback, keyed by the playbackId the
                        // caller passed in.
                        newTcpHelper.OnClientDisconnected += (disconnectedCamId) =>
                        {
                            if (disconnectedCamId == playbackId)
                            {
                                if (_streamIds.TryRemove(playbackId, out int existingStreamId))
                                {
                                    _playback.StopPlayback(_deviceHandle, existingStreamId);
                                }
                                _portDetails.TryRemove(playbackId, out _);
                                Logger.Log($"Stopped Playback for {playbackId} due to client disconnect.", LogType.Default);
                            }
                        };
                        newTcpHelper.StartTcpServer(port);
                        var newPortDetails = new proxyServer.models.PortDetails(
                            false,
                            null,
                            cameraIdentifier,
                            StreamingMediaType.RAW,
                            false,
                            newTcpHelper,
                            null,
                            null,
                            port
                        );
                        _portDetails[playbackId] = newPortDetails;
                        _playback.RegisterPortDetails(playbackId, newPortDetails);

                        int newStreamId;
                        try
                        {
                            newStreamId = _playback.StartPlayback(_deviceHandle, channelNo, streamType, startTime, endTime, playbackId);
                        }
                        catch
                        {
                            _portDetails.TryRemove(playbackId, out _);
                            _playback.UnregisterPortDetails(playbackId);
                            throw;
                        }
                        _streamIds[playbackId] = newStreamId;
                        // Success is a plain message. The TCP port and URLs are not part of this
                        // reply.
                        return ErrorResponse("Playback started successfully", 0, deviceId);

                    case 2: // Stop
                        // The ID is removed from _streamIds before StopPlayback, so a repeated
                        // stop or the disconnect handler finds nothing left to stop. The TCP
                        // server is stopped only if the PortDetails entry still exists.
                        if (_streamIds.TryRemove(playbackId, out int existingId))
                        {
                            _playback.StopPlayback(_deviceHandle, existingId);
                            if (_portDetails.TryRemove(playbackId, out var removedDetails))
                            {
                                removedDetails.TCPHelper.StopTcpServer();
                                _playback.UnregisterPortDetails(playbackId);
                            }
                            return ErrorResponse("Playback stopped successfully", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 3: // Pause
                        // Pause, resume, seek and speed only read _streamIds. They therefore apply
                        // only to sessions whose SDK start succeeded and which have not been
                        // stopped.
                        if (_streamIds.TryGetValue(playbackId, out int remId))
                        {
                            _playback.PausePlayback(_deviceHandle, remId);
                            return ErrorResponse("Playback paused successfully", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 4: // Resume
                        if (_streamIds.TryGetValue(playbackId, out int resumeId))
                        {
                            _playback.ResumePlayback(_deviceHandle, resumeId);
                            return ErrorResponse("Playback resumed successfully", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 5: // Seek
                        // seekTime comes from options and is passed to SeekPlayback as text. It is
                        // checked before the session lookup, so a missing seektime is reported
                        // even for an unknown ID.
                        if (string.IsNullOrEmpty(seekTime))
                        {
                            return ErrorResponse("Seek time is required", -1);
                        }
                        if (_streamIds.TryGetValue(playbackId, out int seekId))
                        {
                            _playback.SeekPlayback(_deviceHandle, seekId, seekTime);
                            return ErrorResponse("Playback seek successful", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 6: // Set Speed
                        if (_streamIds.TryGetValue(playbackId, out int speedId))
                        {
                            // playRate is passed exactly as parsed, so playrate=4 sends 4 to
                            // SetPlaybackSpeed.
                            _playback.SetPlaybackSpeed(_deviceHandle, speedId, playRate);
                            return ErrorResponse("Playback speed set successfully", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    default:
                        // Flags 0, 7 or higher, and negative flags end here with code -1.
                        return ErrorResponse("Invalid playback control flag", -1);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control playback: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control playback: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Requires playbackid, cameraid and flag. A missing options value becomes an empty string,
        /// which ParseQueryString turns into an empty collection.
        /// </summary>
        public override string PlaybackControl(NameValueCollection queryString)
        {
            string playbackId = queryString["playbackid"];
            string cameraIdentifier = queryString["cameraid"];
            string flagStr = queryString["flag"];
            string options = queryString["options"];

            if (playbackId == null || cameraIdentifier == null || flagStr == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            // flag must be integer text, because int.Parse runs here outside any try block.
            int flag = int.Parse(flagStr);
            return PlaybackControl(playbackId, cameraIdentifier, flag, options ?? "");
        }
        #endregion

        /// <summary>
        /// Asks the playback wrapper for the recording dates of the channel on the main stream type
        /// between startTime and endTime. The result is returned as the text of a code-0 reply.
        /// </summary>
        public override string ClipList(string cameraIdentifier, string startTime, string endTime)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Stream type 1 is main stream, 2 is sub stream
                int streamType = STREAM_TYPE_HD; // Use main stream for recordings

                // Get clip list
                string recordDates = _playback.GetRecordingDateList(_deviceHandle, channelNo, streamType, startTime, endTime);
                // The wrapper's string is placed unchanged in the message of the reply.
                return ErrorResponse(recordDates, 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to get clip list: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to get clip list: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Requires cameraid, starttime and endtime, in the same way as the Playback query
        /// overload.
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];

            if (cameraIdentifier == null || startTime == null || endTime == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            return ClipList(cameraIdentifier, startTime, endTime);
        }

        public override string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string ClipDownload(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        /// <summary>
        /// state true starts a talk session on the channel, and state false stops it. Stopping goes
        /// by channel number alone.
        /// </summary>
        public override string AudioAnnoucementControl(string cameraIdentifier, bool state)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                if (state)
                {
                    // Start talk
                    string newStreamingId = $"audio_{cameraIdentifier}_{DateTime.Now.Ticks}";
                    // The talk ID is built from the camera and the local clock's ticks, for
                    // example "audio_3_" followed by the tick count. It is handed to StartTalk and
                    // is not stored or returned.
                    _audio.StartTalk(_deviceHandle, channelNo, newStreamingId);
                    return ErrorResponse("Audio announcement started successfully", 0, deviceId);
                }
                else
                {
                    // Stop talk
                    _audio.StopTalk(_deviceHandle, channelNo);
                    return ErrorResponse("Audio announcement stopped successfully", 0, deviceId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control audio announcement: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control audio announcement: {ex.Message}", -1);
            }
        }
        /// <summary>
        /// Checks the arguments and resolves streamingId through _portDetails, so any live or
        /// playback session started by this receiver is accepted. The session's camera ID must be
        /// integer text. An empty byte array is rejected before anything is sent.
        /// </summary>
        public string SendVoiceTalkStreamData(string streamingId, byte[] data)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                if (string.IsNullOrEmpty(streamingId) || data == null || data.Length == 0)
                {
                    return ErrorResponse("Invalid parameters", -1);
                }

                // Get camera ID from streaming ID
                string camid = null;
                // A streaming ID that is unknown or already cleaned up gives "Invalid streaming
                // ID".
                if (!GetCamIdFromStreamingID(streamingId, ref camid))
                {
                    return ErrorResponse("Invalid streaming ID", -1);
                }

                // Validate camera identifier
                if (!int.TryParse(camid, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Send audio data
                _audio.SendAudioData(_deviceHandle, data);
                return ErrorResponse("Voice data sent successfully", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to send voice data: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to send voice data: {ex.Message}", -1);
            }
        }
        /// <summary>
        /// Voice data from the /audioStream websocket.
        /// </summary>
        public override bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            // Turns the string result into a bool by parsing it as JSON and testing errorCode for
            // 0. Any error reply therefore maps to false.
            return (int)Newtonsoft.Json.Linq.JObject.Parse(SendVoiceTalkStreamData(streamingId, data))["errorCode"] == 0;
        }
        public override string AudioAnnoucementControl(string cameraId, bool state, string connectionType)
        {
            return AudioAnnoucementControl(cameraId, state);
        }

        /// <summary>
        /// The channel is turned back into text, such as 5 into "5", and parsed again by the
        /// two-argument overload.
        /// </summary>
        public override string AudioAnnoucementControl(string deviceSerial, int channelNo, bool state)
        {
            return AudioAnnoucementControl(channelNo.ToString(), state);
        }

        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string state = queryString["state"];
            string connectionType = queryString["connectiontype"];

            if (cameraIdentifier == null || state == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            // bool.Parse accepts only "true" or "false" in any letter case. Any other value throws
            // to the caller, because this overload has no catch.
            return AudioAnnoucementControl(cameraIdentifier, bool.Parse(state), connectionType);
        }

        /// <summary>
        /// Starting reads the whole file into memory and sends it in a single SendAudioData call.
        /// Stopping sends one zero-filled 320-byte buffer. The file path is checked only when
        /// starting.
        /// </summary>
        public override string AudioPlayControl(string cameraIdentifier, bool state, string filePath)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                if (state)
                {
                    // Start audio playback
                    if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                    {
                        return ErrorResponse("Invalid audio file path", -1);
                    }

                    // Read audio file
                    byte[] audioData = System.IO.File.ReadAllBytes(filePath);
                    // The file length must be a multiple of 320 bytes: 640 bytes passes, while 700
                    // bytes leaves 60 over and is rejected.
                    if (audioData.Length % 320 != 0)
                    {
                        return ErrorResponse("Audio data must be a multiple of 320 bytes", -1);
                    }

                    // Send audio data
                    _audio.SendAudioData(_deviceHandle, audioData);
                    return ErrorResponse("Audio playback started successfully", 0, deviceId);
                }
                else
                {
                    // Stop audio playback by sending empty frame
                    _audio.SendAudioData(_deviceHandle, new byte[320]);
                    // Stopping ignores filePath, so it may be null in a stop request.
                    return ErrorResponse("Audio playback stopped successfully", 0, deviceId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control audio playback: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control audio playback: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Requires cameraid and state. filepath is optional here, because only a start checks it.
        /// </summary>
        public override string AudioPlayControl(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string state = queryString["state"];
            string filePath = queryString["filepath"];

            if (cameraIdentifier == null || state == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            return AudioPlayControl(cameraIdentifier, bool.Parse(state), filePath);
        }

        /// <summary>
        /// Returns the wrapper's device info text as the message of a code-0 reply.
        /// </summary>
        public override string GetDeviceInfo()
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Get device info using interface
                string deviceInfo = _device.GetDeviceInfo(_deviceHandle);

                // Return device info JSON from interface
                return ErrorResponse(deviceInfo, 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to get channel info: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to get channel info: {ex.Message}", -1);
            }
        }
        public override string Health(int healthLevel = 0)
        {
            return base.Health(healthLevel);
        }
        /// <summary>
        /// pullHealth does not change the result: this overload always asks for level 0.
        /// </summary>
        public override string Health(bool pullHealth)
        {
            return Health(0);
        }
        public override string Health(NameValueCollection queryString)
        {
            string healthLevel = queryString["level"];
            // A missing level means level 0. A non-integer level makes int.Parse throw to the
            // caller.
            return Health(healthLevel == null ? 0 : int.Parse(healthLevel));
        }

        public override string Capability(int capabilityLevel = 0)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Capability(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Status(int statusLevel = 0)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Status(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string QuadPic(string quadIdentifiers)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string QuadPic(int cameraIndex, int snapCounts)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string QuadPic(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        /// <summary>
        /// Fetches one still image with GetSnapData, using fixed resolution and quality arguments,
        /// and returns it Base64-encoded as the message of the reply.
        /// </summary>
        public override string Snapshot(string cameraIdentifier, string time = "")
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Get snapshot using interface
                int maxSnapResWidth = 2;
                int snapQuality = 9;
                byte[] snapData = _device.GetSnapData(_deviceHandle, channelNo, maxSnapResWidth, snapQuality);
                // Base64 turns every 3 bytes into 4 characters, so a 300-byte image becomes a
                // 400-character message.
                string base64Data = Convert.ToBase64String(snapData);
                return ErrorResponse(base64Data, 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to get snapshot: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to get snapshot: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Only cameraid is required. The time value is handed on as given, and may be null.
        /// </summary>
        public override string Snapshot(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string time = queryString["time"];

            if (cameraIdentifier == null)
            {
                return ErrorResponse("Missing required parameters", -1);
            }

            return Snapshot(cameraIdentifier, time);
        }

        public override string GetConfig(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Arming(int flag, bool state = true)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Arming(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Relay(string relayId, int flag, bool state = true)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Relay(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Execute(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Version(NameValueCollection queryString)
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override string Version()
        {
            return ErrorResponse("Not implemented", -1);
        }

        public override object CustomDiagnostics()
        {
            return ErrorResponse("Not implemented", -1);
        }

        /// <summary>
        /// Moves the camera to a stored preset. Both the camera identifier and the preset must be
        /// integer text, or the request is rejected before any PTZ call.
        /// </summary>
        public override string ptzControl(string cameraId, string preset)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier and preset
                if (!int.TryParse(cameraId, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                if (!int.TryParse(preset, out int presetNumber))
                {
                    return ErrorResponse("Invalid preset number", -1);
                }

                // Open PTZ channel if not already open
                try
                {
                    // OpenPTZ is called on every request, and an exception from it is only logged.
                    // A PTZ channel that is already open therefore does not block the preset call.
                    _ptz.OpenPTZ(_deviceHandle);
                }
                catch (Exception ex)
                {
                    Logger.Log($"PTZ already open or error: {ex.Message}", LogType.Default);
                }

                // Set preset
                _ptz.PresetPTZ(_deviceHandle, channelNo, presetNumber, 0b0010000); // PRESET_OPEN_PTZ
                // The fixed final argument 0b0010000 passed to PresetPTZ equals 16.
                return ErrorResponse("PTZ preset control successful", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control PTZ preset: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control PTZ preset: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Scales momemtSpeed by 32 and truncates the result: 0.25 gives 8, 1.0 gives 32 and 0.3
        /// gives 9. The value is not clamped, so 2.0 gives 64 and negative inputs give negative
        /// speeds.
        /// </summary>
        public override string ptzControl(string cameraIdentifier, string action, double momemtSpeed)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1);
            }

            try
            {
                // Validate camera identifier
                if (!int.TryParse(cameraIdentifier, out int channelNo))
                {
                    return ErrorResponse("Invalid camera identifier", -1);
                }

                // Convert moment speed to Honeywell speed (0-32)
                int speed = (int)(momemtSpeed * 32);

                // Open PTZ channel if not already open
                try
                {
                    _ptz.OpenPTZ(_deviceHandle);
                }
                catch (Exception ex)
                {
                    Logger.Log($"PTZ already open or error: {ex.Message}", LogType.Default);
                }

                // Parse action
                int ptzAction = 0;
                // Matching is case-insensitive through ToUpper, so "ul" and "UL" both map to 5. A
                // null action throws NullReferenceException, which the catch below reports as a
                // PTZ failure.
                switch (action.ToUpper())
                {
                    case "U": ptzAction = 1; break; // PTZ_MOVE_UP
                    case "D": ptzAction = 2; break; // PTZ_MOVE_DOWN
                    case "L": ptzAction = 3; break; // PTZ_MOVE_LEFT
                    case "R": ptzAction = 4; break; // PTZ_MOVE_RIGHT
                    case "UL": ptzAction = 5; break; // PTZ_MOVE_LEFT_UP
                    case "DL": ptzAction = 6; break; // PTZ_MOVE_LEFT_DOWN
                    case "UR": ptzAction = 7; break; // PTZ_MOVE_RIGHT_UP
                    case "DR": ptzAction = 8; break; // PTZ_MOVE_RIGHT_DOWN
                    case "Z+": ptzAction = 9; break; // PTZ_ZOOM_ADD
                    case "Z-": ptzAction = 10; break; // PTZ_ZOOM_SUB
                    case "F+": ptzAction = 11; break; // PTZ_FOCUS_ADD
                    case "F-": ptzAction = 12; break; // PTZ_FOCUS_SUB
                    case "I+": ptzAction = 13; break; // PTZ_IRIS_ADD
                    case "I-": ptzAction = 14; break; // PTZ_IRIS_SUB
                    case "STOP": ptzAction = 0; break; // PTZ_STOP
                    default:
                        return ErrorResponse("Invalid PTZ action", -1);
                }

                // Codes 1 to 8 go to RotatePTZ and 9 to 10 go to ZoomPTZ, each with the speed.
                // Focus and iris calls receive no speed, and 0 stops movement on the channel.
                if (ptzAction == 0) // STOP
                {
                    _ptz.StopPTZ(_deviceHandle, channelNo);
                }
                else if (ptzAction >= 1 && ptzAction <= 8) // Direction controls
                {
                    _ptz.RotatePTZ(_deviceHandle, channelNo, ptzAction, speed);
                }
                else if (ptzAction == 9 || ptzAction == 10) // Zoom controls
                {
                    _ptz.ZoomPTZ(_deviceHandle, channelNo, ptzAction, speed);
                }
                else if (ptzAction == 11 || ptzAction == 12) // Focus controls
                {
                    _ptz.FocusPTZ(_deviceHandle, channelNo, ptzAction);
                }
                else if (ptzAction == 13 || ptzAction == 14) // Iris controls
                {
                    _ptz.IrisPTZ(_deviceHandle, channelNo, ptzAction);
                }

                return ErrorResponse("PTZ control successful", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control PTZ: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control PTZ: {ex.Message}", -1);
            }
        }

        /// <summary>
        /// Requires camid. When both preset and action are present, preset wins; otherwise action
        /// selects movement, and a request with neither is rejected.
        /// </summary>
        public override string ptzControl(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["camid"];
            string action = queryString["action"];
            string preset = queryString["preset"];
            string momemtSpeed = queryString["momentSpeed"];

            if (cameraIdentifier == null)
            {
                return ErrorResponse("Missing camera ID", -1);
            }

            // If preset is provided, use preset control
            if (preset != null)
            {
                return ptzControl(cameraIdentifier, preset);
            }

            // Otherwise, use direction control
            if (action != null)
            {
                // A missing momentSpeed uses 0.25, which becomes SDK speed 8 after scaling.
                double speed = 0.25; // Default speed
                if (momemtSpeed != null)
                {
                    // A value that fails double.TryParse sets speed to 0, because TryParse writes
                    // 0 to its out argument on failure.
                    double.TryParse(momemtSpeed, out speed);
                }
                return ptzControl(cameraIdentifier, action, speed);
            }

            return ErrorResponse("Missing action or preset parameter", -1);
        }

        /// <summary>
        /// Parses "key=value" pairs separated by '&amp;' into a NameValueCollection. A null or
        /// empty query returns an empty collection, so lookups on it return null and the defaults
        /// apply.
        /// </summary>
        private static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection();

            if (string.IsNullOrEmpty(query))
                return result;

            // One leading '?' is trimmed, so "?a=1&b=2" and "a=1&b=2" both give a = "1" and b =
            // "2".
            foreach (var pair in query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split('=');
                if (parts.Length == 2)
                {
                    // Pairs are split before decoding, so "a=x%3Dy" yields a = "x=y", while a raw
                    // "a=x=y" splits into three parts and is dropped, as is a bare "a". Repeated
                    // keys are appended, and the indexer then returns the values joined by commas,
                    // so "playrate=2&playrate=4" reads as "2,4".
                    result.Add(WebUtility.UrlDecode(parts[0]), WebUtility.UrlDecode(parts[1]));
                }
            }

            return result;
        }

        /// <summary>
        /// With disposing true, disconnects if connected, stops the sessions still listed and their
        /// TCP servers, and unregisters them. It then clears the maps, disposes the streaming and
        /// playback wrappers and calls Honeywells35Factory.Cleanup before base.Dispose. Each
        /// session is cleaned up in its own try block, so one failure does not stop the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disconnect from device
                if (_isConnected)
                {
                    // Disconnect unregisters and clears both maps, so after it the loops below
                    // only process entries that exist when the receiver was not connected.
                    bool status = false;
                    Disconnect(ref status);
                }

                // Stop all streams
                foreach (var kvp in _streamIds)
                {
                    try
                    {
                        // A stream ID of 0 is skipped. The matching PortDetails' IsLive flag picks
                        // StopLiveStream or StopPlayback, and an ID without PortDetails is handled
                        // as playback.
                        if (kvp.Value != 0)
                        {
                            // Check if this is a live stream or playback
                            if (_portDetails.TryGetValue(kvp.Key, out var details) && details.IsLive)
                            {
                                _streaming.StopLiveStream(_deviceHandle, kvp.Value);
                            }
                            else
                            {
                                _playback.StopPlayback(_deviceHandle, kvp.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up stream {kvp.Key}: {ex.Message}", LogType.Error);
                    }
                }

                // Clean up port details
                foreach (var kvp in _portDetails)
                {
                    try
                    {
                        // The null-conditional call lets entries without a TCPHelper pass without
                        // an exception. Unregistration then goes to the wrapper chosen by IsLive.
                        kvp.Value.TCPHelper?.StopTcpServer();
                        // Unregister from appropriate interface
                        if (kvp.Value.IsLive)
                        {
                            _streaming.UnregisterPortDetails(kvp.Key);
                        }
                        else
                        {
                            _playback.UnregisterPortDetails(kvp.Key);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up port details {kvp.Key}: {ex.Message}", LogType.Error);
                    }
                }

                // Clear collections
                _streamIds.Clear();
                _portDetails.Clear();

                // Dispose interfaces
                (_streaming as IDisposable)?.Dispose();
                (_playback as IDisposable)?.Dispose();

                // Clean up factory
                Honeywells35Factory.Cleanup();
            }
            // base.Dispose runs whether disposing is true or false.
            base.Dispose(disposing);
        }
    }
}
