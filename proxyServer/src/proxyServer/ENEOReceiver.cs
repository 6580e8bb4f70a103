/*
 * Turns query requests from the proxy into calls on device, streaming, playback, PTZ and snapshot
 * modules created by ENEOFactory, and returns JSON text for each. Each query-string overload reads
 * its parameters from a NameValueCollection and calls the typed overload of the same name. A
 * stream start first picks a free port and opens a TCPHelper server on it, then gets a handle from
 * the module and records the stream under its streaming id. Stop requests, TCP client disconnects,
 * a lost connection and Dispose all remove entries from the same concurrent maps. Device calls
 * pass the _deviceHandle that a successful Connect sets, and the static SDK events are filtered
 * against that handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Newtonsoft.Json;
using proxyServer.ENEO;
using proxyServer.ENEO.Interfaces;
using proxyServer.models;

namespace proxyServer
{
    /// <summary>
    /// Exposes one networked video recorder through the Device API. Every live stream or playback
    /// gets its own streaming id, a device handle in _streamIds and a local TCP server in
    /// _portDetails. Playbacks also store their time range in _playbackTimeRanges.
    /// </summary>
    public class ENEOReceiver : Device
    {
        /// <summary>
        /// Set true only by a successful Connect or by a connected callback for this handle.
        /// Disconnect, a failed Connect and a disconnected callback clear it. Most public
        /// operations return "Device not connected" while it is false.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// IntPtr.Zero means no open session. Connect replaces it, Disconnect resets it, and both
        /// event handlers compare the incoming handle against it.
        /// </summary>
        private IntPtr _deviceHandle = IntPtr.Zero;
        /// <summary>
        /// Maps a streaming id to the integer handle returned by StartLiveStream or StartPlayback.
        /// SocketStatus reports whether an id is here. The stop paths use TryRemove on this map to
        /// decide which single caller stops the device stream.
        /// </summary>
        private ConcurrentDictionary<string, int> _streamIds = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Holds, for the same streaming ids, the TCP server, camera id, port and live flag. The
        /// existing-stream lookups scan this map by CamID and IsLive, so it must be filled for a
        /// stream to be found and reused.
        /// </summary>
        private ConcurrentDictionary<string, PortDetails> _portDetails = new ConcurrentDictionary<string, PortDetails>();
        /// <summary>
        /// Playback ranges are compared as exact strings, so the same moment written in two formats
        /// counts as two different ranges and does not match for reuse.
        /// </summary>
        private ConcurrentDictionary<string, (string startTime, string endTime)> _playbackTimeRanges = new ConcurrentDictionary<string, (string startTime, string endTime)>();
        /// <summary>
        /// Only Playback(string, string, string) takes this lock. The live paths, PlaybackControl
        /// and the disconnect handlers change the maps without it.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// The five module fields are readonly and are filled once, in the constructor. Dispose
        /// later disposes _streaming and _playback when they implement IDisposable.
        /// </summary>
        private readonly IENEODevice _device;
        private readonly IENEOStreaming _streaming;
        private readonly IENEOPlayback _playback;
        private readonly IENEOPTZ _ptz;
        private readonly IENEOSnapshort _snapshort;

        /// <summary>
        /// The base constructor reads the collection first, so deviceSDKPort, srNo and deviceUser
        /// are already set when they are used here. The modules are created and the handlers
        /// attached even when collection is null.
        /// </summary>
        public ENEOReceiver(NameValueCollection collection) : base(collection)
        {
            if (collection != null)
            {
                // A missing or non-numeric SDK port falls back to 0.
                if (!int.TryParse(deviceSDKPort?.ToString(), out port))
                {
                    port = 0;
                }
                // Only the device id, SDK port and user are logged. The password is not written to
                // the log.
                Logger.Log($"Eneo initialized with deviceId={srNo}, Port={deviceSDKPort}, User={deviceUser}", LogType.Default);
            }

            // Each receiver gets its own module instances, created before any connection exists.
            // Every later method uses these fields rather than calling the factory again.
            _device = ENEOFactory.CreateDevice();
            _streaming = ENEOFactory.CreateStreaming();
            _playback = ENEOFactory.CreatePlayback();
            _ptz = ENEOFactory.CreatePTZ();
            _snapshort = ENEOFactory.CreateSnapshort();

            // These events are static, so this receiver hears callbacks for every connected
            // device. The handlers compare the handle with _deviceHandle and ignore the others.
            ENEO.Implementations.ENEODevice.ConnectionStatusChanged += OnConnectionStatusChanged;
            // Alarm callbacks go to OnAlarmTriggered. Like the connection handler, it drops
            // callbacks whose handle is not this receiver's.
            ENEO.Implementations.ENEODevice.AlarmTriggered += OnAlarmTriggered;
        }

        /// <summary>
        /// Runs whenever the static connection event fires. A false status for this handle tears
        /// down every tracked stream. A true status only sets the flag again.
        /// </summary>
        private void OnConnectionStatusChanged(IntPtr deviceHandle, bool isConnected)
        {
            // Only callbacks for this receiver's own handle count. A handle of another device
            // would otherwise flip _isConnected and tear down streams that belong to someone else.
            if (deviceHandle == _deviceHandle)
            {
                // The flag follows the callback both ways. A reconnect reported by the SDK sets
                // _isConnected true again without a new Connect call, and with the same handle.
                _isConnected = isConnected;
                Logger.Log($"ENEOReceiver: Connection status changed to {isConnected} for device {deviceId}", LogType.Default);
                if (!isConnected)
                {
                    // Streams are torn down here, but _deviceHandle stays set. Disconnect, by
                    // contrast, also resets the handle to IntPtr.Zero.
                    CleanupStreamsOnDisconnection();
                }
            }
        }

        /// <summary>
        /// Stops every tracked stream on the device, stops its TCP server and unregisters it from
        /// the matching module. It then empties _streamIds and _portDetails. It is called by the
        /// disconnect callback and by Disconnect. _playbackTimeRanges is not touched here.
        /// </summary>
        private void CleanupStreamsOnDisconnection()
        {
            Logger.Log("Connection lost - cleaning up all active streams", LogType.Default);
            // ToList iterates over a snapshot. The loop can finish even if TCP disconnect
            // callbacks remove entries at the same time.
            foreach (var streamEntry in _streamIds.ToList())
            {
                try
                {
                    var streamId = streamEntry.Key;
                    var handle = streamEntry.Value;
                    // A stream that has a handle but no port details is only logged. Without the
                    // details there is no IsLive flag to pick the module, so no stop call is made
                    // for it.
                    if (_portDetails.TryGetValue(streamId, out var portDetail))
                    {
                        // IsLive picks the module. Live streams stop through _streaming and
                        // playbacks through _playback. The unregister call below uses the same
                        // choice.
                        if (portDetail.IsLive)
                            _streaming.StopLiveStream(_deviceHandle, handle);
                        else
                            _playback.StopPlayback(_deviceHandle, handle);

                        // The TCP server is stopped after the device stream. The null-conditional
                        // call lets a PortDetails without a TCPHelper pass through without an
                        // exception.
                        portDetail.TCPHelper?.StopTcpServer();
                        if (portDetail.IsLive)
                            _streaming.UnregisterPortDetails(streamId);
                        else
                            _playback.UnregisterPortDetails(streamId);
                    }
                    Logger.Log($"Cleaned up stream {streamId} due to connection loss", LogType.Default);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error cleaning up stream {streamEntry.Key}: {ex.Message}", LogType.Error);
                }
            }
            // Both maps are cleared after the loop, so an entry whose stop call threw is still
            // dropped. Its error is only logged.
            _streamIds.Clear();
            _portDetails.Clear();
        }

        /// <summary>
        /// Checks the credentials, closes any earlier session, initializes the SDK and opens a new
        /// session. On success both status and _isConnected become true, and the reply carries
        /// deviceId. Early error returns leave status as the caller passed it. Only the outer catch
        /// sets it to false.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                Logger.Log("ENEOReceiver.Connect called", LogType.Default);
                Logger.Log($"Connection parameters: ,ID={srNo} , Username={deviceUser},eventSubscription={eventsubscriptions}", LogType.Default);

                // srNo, user and password are all required. Port may be 0 when deviceSDKPort does
                // not parse.
                if (string.IsNullOrEmpty(srNo) ||
                    string.IsNullOrEmpty(deviceUser) || string.IsNullOrEmpty(devicePassword))
                {
                    Logger.Log("Missing required connection parameters", LogType.Error);
                    return ErrorResponse("Missing required connection parameters", -1, "");
                }

                // An old handle is closed before a new connect, so a repeated Connect never leaves
                // two open device sessions.
                if (_deviceHandle != IntPtr.Zero)
                {
                    try
                    {
                        // An error while closing the old session is logged and ignored, so the new
                        // connect still goes ahead.
                        _device.DisconnectDevice(_deviceHandle);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up existing connection: {ex.Message}", LogType.Default);
                    }
                    // Reset even when the disconnect threw, so a stale handle is never reused for
                    // the new session.
                    _deviceHandle = IntPtr.Zero;
                    _isConnected = false;
                }

                // The SDK must be initialized before ConnectDevice. A failure returns here with
                // _deviceHandle still IntPtr.Zero.
                if (!_device.Initialize())
                {
                    Logger.Log("Failed to initialize ENEO device", LogType.Error);
                    return ErrorResponse("Failed to initialize ENEO device", -1, "");
                }
                Logger.Log("SDK initialized successfully", LogType.Default);

                try
                {
                    // Passes the serial, SDK port value, credentials and the inherited
                    // eventsubscriptions value. The returned handle is what every later device,
                    // streaming, playback, PTZ and snapshot call receives.
                    _deviceHandle = _device.ConnectDevice(srNo, deviceSDKPort, deviceUser, devicePassword, eventsubscriptions);
                    Logger.Log($"_deviceHandle_ after calling connet in reciver: {_deviceHandle}", LogType.Default);

                    // IntPtr.Zero from ConnectDevice means the connection failed. Zero is also the
                    // "not connected" marker used everywhere else.
                    if (_deviceHandle == IntPtr.Zero)
                    {
                        Logger.Log("Connection failed - device handle is null", LogType.Error);
                        _isConnected = false;
                        return ErrorResponse("Connection failed", -1, "");
                    }

                    // The flag and the caller's status are set only after a non-zero handle has
                    // been confirmed.
                    _isConnected = true;
                    status = true;
                    return SucccessResponse("Connected successfully", 0, deviceId);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Connection failed: {ex.Message}", LogType.Error);
                    _device.DisconnectDevice(_deviceHandle);
                    _deviceHandle = IntPtr.Zero;
                    _isConnected = false;
                    return ErrorResponse("Connection failed", -1, "");
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside the inner try throws, such as Initialize, or when
                // DisconnectDevice in the inner catch throws. This is the only path that sets
                // status to false.
                Logger.Log($"Failed to connect to ENEO device: {ex.Message}", LogType.Error);
                Logger.Log($"Stack trace: {ex.StackTrace}", LogType.Error);
                _deviceHandle = IntPtr.Zero;
                _isConnected = false;
                status = false;
                return ErrorResponse($"Failed to connect: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// Passes the session handle and srNo to the device module and returns its channel text
        /// unchanged as the response message.
        /// </summary>
        public override string GetDeviceInfo()
        {
            Logger.Log("GetDeviceInfo parameters: ,ID=" + srNo + " , Username=" + deviceUser, LogType.Default);

            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                string channelInfo = _device.GetDeviceInfo(_deviceHandle, srNo);
                Logger.Log("channelInfo: " + channelInfo, LogType.Default);
                // This method replies through ErrorResponse, but error code 0 marks a success.
                return ErrorResponse(channelInfo, 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to get channel info: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to get channel info: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// Streams are cleaned up first, while _deviceHandle still holds the session, because the
        /// stop calls need it. After that the session is closed. This runs even when the receiver
        /// is not connected.
        /// </summary>
        public override string Disconnect(ref bool status)
        {
            try
            {
                CleanupStreamsOnDisconnection();
                _device.DisconnectDevice(_deviceHandle);
                status = true;
                return ErrorResponse("Disconnected successfully", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disconnecting from  Eneo device: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to disconnect: {ex.Message}", -1, "");
            }
            finally
            {
                // The handle and the flag are reset even when DisconnectDevice throws, so the next
                // Connect starts fresh.
                _deviceHandle = IntPtr.Zero;
                _isConnected = false;
            }
        }

        public override string LiveStream(string cameraIdentifier,
bool flag, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = true)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                // Handle stop flag
                if (!flag)
                {
                    // TryRemove is atomic, so only one caller gets the handle. A stop request
                    // racing the client-disconnect callback stops the device stream once.
                    if (_streamIds.TryRemove(streamingid, out int handle))
                    {
                        // The device stream is stopped before the TCP server.
                        // CleanupStreamsOnDisconnection uses the same order.
                        _streaming.StopLiveStream(_deviceHandle, handle);
                        if (_portDetails.TryRemove(streamingid, out var portDetail))
                        {
                            portDetail.TCPHelper.StopTcpServer();
                            _streaming.UnregisterPortDetails(streamingid);
                        }
                        return ErrorResponse("Streaming stopped successfully", 0, deviceId);
                    }
                    // An unknown or already stopped id still returns error code 0. Stopping twice,
                    // or stopping after a client disconnect, is therefore not reported as an
                    // error.
                    return ErrorResponse("No active stream found", 0, deviceId);
                }

                // Find existing live stream for this camera
                var existingStream = _portDetails
                    .Where(kvp => kvp.Value.CamID == cameraIdentifier && kvp.Value.IsLive)
                    .FirstOrDefault();

                // Only check for existing stream if it exists
                if (!string.IsNullOrEmpty(existingStream.Key))
                {
                    // A live stream already open for this camera is shared. The caller gets its id
                    // and port instead of a second device stream. FirstOrDefault on the dictionary
                    // yields a default pair with a null Key when nothing matches, which is why the
                    // Key is tested. The media type echoed back is the one in this request, not
                    // the stored one.
                    var errorResponse = new
                    {
                        errorFlag = false,
                        errorCode = 0,
                        response = "Stream already exists",
                        pid = Process.GetCurrentProcess().Id,
                        DeviceID = deviceId,
                        streamingid = existingStream.Key,
                        controlPort = $"ws://localhost:{BaseServer.port}/controls",
                        tcpPort = existingStream.Value.TCPPort,
                        rtsp = $"tcp://127.0.0.1:{existingStream.Value.TCPPort}",
                        streamingmediatype = streamingMediaType.ToString(),
                        socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={existingStream.Key}"
                    };
                    return JsonConvert.SerializeObject(errorResponse);
                }

                // Generate unique streaming ID
                string newStreamingId = $"{deviceId}_{cameraIdentifier}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                // Validate and parse camera identifier
                if (!int.TryParse(cameraIdentifier, out int channel))
                {
                    // A non-numeric camera returns here, before any port, server or device stream
                    // is created. The id built just above joins deviceId, camera and the UTC
                    // millisecond count with underscores. For device D1 and camera 3, it looks
                    // like D1_3_ followed by the milliseconds.
                    return ErrorResponse("Invalid camera identifier", -1, "");
                }

                // Use default stream type (primary stream - 0)
                int streamType = 0;

                // Get available port from helper
                int tcpPort = PortHelper.GetAvailablePort();
                // GetAvailablePort returns 0 when no port is free.
                if (tcpPort == 0)
                {
                    return ErrorResponse("No available ports", -1, "");
                }

                // Initialize TCP server
                var tcpUtils = new TCPHelper(false, disconnectCheck, 60000);
                // TCPHelper reports the id of the disconnected client. Only the event for this
                // stream's own id tears it down.
                tcpUtils.OnClientDisconnected += (disconnectedCamId) =>
                {
                    // The handler runs later, when TCPHelper reports a client gone, and it
                    // captures newStreamingId. It removes the handle from _streamIds first. A stop
                    // request racing it then finds nothing and returns "No active stream found"
                    // with code 0.
                    if (disconnectedCamId == newStreamingId)
                    {
                        if (_streamIds.TryRemove(newStreamingId, out int handle))
                        {
                            _streaming.StopLiveStream(_deviceHandle, handle);
                        }
                        _portDetails.TryRemove(newStreamingId, out _);
                    Logger.Log($"Stopped LiveStream for {newStreamingId} due to client disconnect.", LogType.Default);                   
                    }
                };
                // The TCP server is listening before the device stream starts, so the first data
                // has somewhere to go.
                tcpUtils.StartTcpServer(tcpPort);

                // Start live stream
                int newHandle;
                try
                {
                    // channel is the parsed camera number and streamType is always 0 on this path.
                    // newStreamingId is passed as well. It is the same key that is later given to
                    // RegisterPortDetails.
                    newHandle = _streaming.StartLiveStream(_deviceHandle, channel, streamType, newStreamingId);
                }
                catch
                {
                    // No map entry exists yet at this point. So only the TCP server is stopped
                    // before the exception goes to the outer catch, which returns an error
                    // response.
                    tcpUtils.StopTcpServer();
                    throw;
                }
                // The handle is stored under the new id. SocketStatus and the stop paths look it
                // up here.
                _streamIds[newStreamingId] = newHandle;
                
                // The first argument true marks a live stream, the value later read back as
                // IsLive. The camera id, media type, TCPHelper and port fill their slots, and the
                // remaining slots are null or false. The order must match the PortDetails
                // constructor.
                var pDetails = new PortDetails(
                    true,
                    null, 
                    cameraIdentifier,
                    streamingMediaType,
                    false,
                    tcpUtils,
                    null, 
                    null, 
                    tcpPort
                );
                // Once stored here, the stream can be found by GetCamIdFromStreamingID, by the
                // existing-stream scan for this camera and by the disconnect cleanup.
                _portDetails[newStreamingId] = pDetails;

                // Register port detail channel
                _streaming.RegisterPortDetails(newStreamingId, pDetails);

                var successResponse = new
                {
                    errorCode = 0,
                    port = newStreamingId,
                    pid = Process.GetCurrentProcess().Id,
                    streamingid = newStreamingId,
                    controlPort = $"ws://localhost:{BaseServer.port}/controls",
                    tcpPort = tcpPort,
                    rtsp = $"tcp://127.0.0.1:{tcpPort}",
                    streamingmediatype = streamingMediaType.ToString(),
                    socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={newStreamingId}"
                };
                return JsonConvert.SerializeObject(successResponse);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to start streaming: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to start streaming: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// The camera is read from cameraid, then camid, then channel. The stream id comes from
        /// streamingid unless it is empty or the literal "undefined", in which case it comes from
        /// port. A missing control value means start.
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            if (queryString == null)
            {
                return ErrorResponse("Query string cannot be null", -1, "");
            }

            // Get camera identifier from query params
            string cameraIdentifier = queryString["cameraid"] ?? queryString["camid"] ?? queryString["channel"];
            if (string.IsNullOrEmpty(cameraIdentifier))
            {
                return ErrorResponse("Camera identifier is required", -1, "");
            }

            // Get streaming ID from query params
            string streamingId = !string.IsNullOrEmpty(queryString["streamingid"]) && queryString["streamingid"] != "undefined"
                ? queryString["streamingid"]
                : queryString["port"];

            // Control flag (start/stop)
            if (!bool.TryParse(queryString["control"] ?? "true", out bool control))
            {
                // bool.TryParse accepts only "true" or "false", in any letter case. Values such as
                // "1" or "yes" end here with an error.
                return ErrorResponse("Invalid control flag value", -1, "");
            }

            // Default optional parameters
            int startPort = 0;
            int endPort = 0;
            // Query requests always use RAW media with disconnect checking on. The port range is
            // passed as zero.
            StreamingMediaType mediaType = StreamingMediaType.RAW;
            bool disconnectCheck = true;

            return LiveStream(
                cameraIdentifier,
                control,
                streamingId,
                startPort,
                endPort,
                mediaType,
                disconnectCheck);
        }

        /// <summary>
        /// True only while a handle is stored. It turns false as soon as any stop, disconnect or
        /// cleanup path removes the id.
        /// </summary>
        public override bool SocketStatus(string streamingID)
        {
            return _streamIds.ContainsKey(streamingID);
        }

        /// <summary>
        /// camid is left unchanged when the id is unknown, and the method then returns false.
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            if (_portDetails.TryGetValue(streamingID, out var portDetail))
            {
                camid = portDetail.CamID;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the recordings of one channel and returns the module's text as is when it holds
        /// any entries. Errors come back as an object with errorCode, errorMessage and DeviceID
        /// rather than through ErrorResponse. The argument 0 after the channel is the same for
        /// every search.
        /// </summary>
        public override string ClipList(string identifier, string cameraId, string startTime, string endTime)
        {
            if (!_isConnected)
            {
                var errorResponse = new
                {
                    errorCode = -1,
                    errorMessage = "Device not connected",
                    DeviceID = deviceId
                };
                return JsonConvert.SerializeObject(errorResponse);
            }

            try
            {

                // Validate and parse camera identifier
                if (!int.TryParse(cameraId, out int channel))
                {
                    var errorResponse = new
                    {
                        errorCode = -1,
                        errorMessage = "Invalid camera identifier",
                        DeviceID = deviceId
                    };
                    return JsonConvert.SerializeObject(errorResponse);
                }
                var list = _playback.SearchRecordByDay(_deviceHandle,identifier,channel,0, startTime,endTime);
                Logger.Log($"searchRecordList: {list}", LogType.Default);
                // Both an empty result and the literal "[]" count as no recordings. An empty JSON
                // array therefore never reaches the caller; it becomes "No Data Found" with code
                // -1.
                if (string.IsNullOrEmpty(list) || list == "[]")
                {
                    var errorResponse = new
                    {
                        errorCode = -1,
                        errorMessage = "No Data Found",
                        DeviceID = deviceId
                    };
                    return JsonConvert.SerializeObject(errorResponse);
                }

                return list;
            }
            catch (Exception ex)
            {
                // The exception text goes only to the log. The caller sees "Unknown Error".
                Logger.Log($"Failed to get clip list: {ex.Message}", LogType.Error);
                var errorResponse = new
                {
                    errorCode = -1,
                    errorMessage = "Unknown Error",
                    DeviceID = deviceId
                };
                return JsonConvert.SerializeObject(errorResponse);
             }
        }

        /// <summary>
        /// Camera and both times are required, while identifier may be null and is passed on
        /// unchanged. Only camid is read for the camera here, unlike the fallbacks in LiveStream.
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string cameraId = queryString["camid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];

            if (cameraId == null || startTime == null || endTime == null)
            {
                return ErrorResponse("Missing required parameters", -1,"");
            }

            return ClipList(identifier, cameraId, startTime, endTime);
        }

        /// <summary>
        /// Reuses a playback with the same camera and identical time strings, replaces one for the
        /// same camera with another range, or starts a new one. Because of this, repeated requests
        /// for one camera replace each other rather than pile up.
        /// </summary>
        public override string Playback(string cameraIdentifier, string startTime, string endTime)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                // Validate and parse camera identifier
                if (!int.TryParse(cameraIdentifier, out int channel))
                {
                    return ErrorResponse("Invalid camera identifier", -1, "");
                }

                // The lock covers find, replace and create in this method, so two identical
                // requests cannot both create a playback.
                lock (_lockObject)
                {
                    // Find existing playback for the same camera ID AND same time range
                    var existingPlayback = _portDetails
                        .Where(kvp => kvp.Value.CamID == cameraIdentifier && 
                                     !kvp.Value.IsLive && 
                                     _playbackTimeRanges.TryGetValue(kvp.Key, out var timeRange) &&
                                     timeRange.startTime == startTime &&
                                     timeRange.endTime == endTime)
                        .FirstOrDefault();

                    // If playback with same camera and time range exists, reuse it
                    if (!string.IsNullOrEmpty(existingPlayback.Key))
                    {
                        Logger.Log($"[PLAYBACK][REUSE] Found existing playback for camera {cameraIdentifier} with same time range: {startTime}-{endTime}", LogType.Default);
                        
                        // Unlike LiveStream's reuse reply, the media type here is always RAW. This
                        // matches what new playbacks store.
                        var existingResponse = new
                        {
                            errorFlag = false,
                            errorCode = 0,
                            response = "Playback already exists",
                            pid = Process.GetCurrentProcess().Id,
                            DeviceID = deviceId,
                            streamingid = existingPlayback.Key,
                            controlPort = $"ws://localhost:{BaseServer.port}/controls",
                            tcpPort = existingPlayback.Value.TCPPort,
                            rtsp = $"tcp://127.0.0.1:{existingPlayback.Value.TCPPort}",
                            streamingmediatype = StreamingMediaType.RAW.ToString(),
                            socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={existingPlayback.Key}"
                        };
                        return JsonConvert.SerializeObject(existingResponse);
                    }

                    // Check for existing playback with same camera ID but different time range
                    var sameChannelPlayback = _portDetails
                        .Where(kvp => kvp.Value.CamID == cameraIdentifier && !kvp.Value.IsLive)
                        .FirstOrDefault();

                    // A different range for the same camera stops the older playback first. Its
                    // device handle, both map entries and the module registration are removed
                    // before the new one is set up.
                    if (!string.IsNullOrEmpty(sameChannelPlayback.Key))
                    {
                        Logger.Log($"[PLAYBACK][REPLACE] Stopping existing playback {sameChannelPlayback.Key} for camera {cameraIdentifier} due to different time range", LogType.Default);
                        
                        // Stop existing playback silently
                        if (_streamIds.TryRemove(sameChannelPlayback.Key, out int existingHandle))
                        {
                            _playback.StopPlayback(_deviceHandle, existingHandle);
                        }
                        _portDetails.TryRemove(sameChannelPlayback.Key, out _);
                        _playbackTimeRanges.TryRemove(sameChannelPlayback.Key, out _);
                        _playback.UnregisterPortDetails(sameChannelPlayback.Key);
                    }

                    // Create new playback stream
                    string newPlaybackId = $"{deviceId}_{cameraIdentifier}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                    // Get available port
                    int tcpPort = PortHelper.GetAvailablePort();
                    // This return comes after any older playback for the camera was already
                    // stopped. A port shortage therefore leaves the camera with no playback at
                    // all.
                    if (tcpPort == 0)
                    {
                        return ErrorResponse("No available ports", -1, "");
                    }

                    // Initialize TCP server
                    var tcpUtils = new TCPHelper(false, false, 60000);
                    // The second TCPHelper argument, which LiveStream takes from disconnectCheck,
                    // is false for playbacks. Besides what the live handler does, this one also
                    // drops the time range, so a later identical request starts fresh instead of
                    // matching a dead entry.
                    tcpUtils.OnClientDisconnected += (disconnectedCamId) =>
                    {
                        if (disconnectedCamId == newPlaybackId)
                        {
                            if (_streamIds.TryRemove(newPlaybackId, out int activeHandle))
                            {
                                _playback.StopPlayback(_deviceHandle, activeHandle);
                            }
                            _portDetails.TryRemove(newPlaybackId, out _);
                            // Clean up time range tracking
                            _playbackTimeRanges.TryRemove(newPlaybackId, out _);
                            Logger.Log($"Stopped Playback for {newPlaybackId} due to client disconnect.", LogType.Default);
                        }
                    };
                    tcpUtils.StartTcpServer(tcpPort);

                    // Create PortDetails object for centralized TCP management
                    var pDetails = new PortDetails(
                        false, // playback
                        null,
                        cameraIdentifier,
                        StreamingMediaType.RAW,
                        false,
                        tcpUtils,
                        null,
                        null,
                        tcpPort
                    );
                    // Details, time range and module registration are all in place before
                    // StartPlayback is called. The catch below undoes exactly these three if the
                    // device start throws.
                    _portDetails[newPlaybackId] = pDetails;

                    // Track time range for this playback
                    _playbackTimeRanges[newPlaybackId] = (startTime, endTime);

                    // Register port detail channel for TCP management
                    _playback.RegisterPortDetails(newPlaybackId, pDetails);

                    // Start playback
                    int handle;
                    try
                    {
                        // The stream type is fixed at 0 here. PlaybackControl can pass another
                        // value through its options.
                        handle = _playback.StartPlayback(_deviceHandle, channel, 0, startTime, endTime, newPlaybackId);
                    }
                    catch
                    {
                        _portDetails.TryRemove(newPlaybackId, out _);
                        _playbackTimeRanges.TryRemove(newPlaybackId, out _);
                        _playback.UnregisterPortDetails(newPlaybackId);
                        throw;
                    }
                    // The handle is added last. SocketStatus reports the playback only once the
                    // device has started it.
                    _streamIds[newPlaybackId] = handle;

                    var successResponse = new
                    {
                        errorCode = 0,
                        port = newPlaybackId,
                        pid = Process.GetCurrentProcess().Id,
                        streamingid = newPlaybackId,
                        controlPort = $"ws://localhost:{BaseServer.port}/controls",
                        tcpPort = tcpPort,
                        rtsp = $"tcp://127.0.0.1:{tcpPort}",
                        streamingmediatype = StreamingMediaType.RAW.ToString(),
                        socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={newPlaybackId}"
                    };
                    return JsonConvert.SerializeObject(successResponse);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to start playback: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to start playback: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// Stop or start is decided before camera and times are read. As in LiveStream, an empty or
        /// "undefined" streamingid falls back to port.
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            // Check if this is a stop request first
            if (!bool.TryParse(queryString["control"] ?? "true", out bool control))
            {
                return ErrorResponse("Invalid control flag value", -1, "");
            }

            // Get streaming/playback ID from query params for stop operation
            string streamingId = !string.IsNullOrEmpty(queryString["streamingid"]) && queryString["streamingid"] != "undefined"
                ? queryString["streamingid"]
                : queryString["port"];

            // A stop request needs only the id. Camera and times are read only for a start.
            if (!control)
            {
                // This is a stop request
                if (string.IsNullOrEmpty(streamingId))
                {
                    return ErrorResponse("streamingid is required to stop playback", -1, "");
                }

                // The handle is removed first, then the device playback, the details, the TCP
                // server, the module registration and the time range. PlaybackControl flag 0 uses
                // the same sequence.
                if (_streamIds.TryRemove(streamingId, out int handle))
                {
                    _playback.StopPlayback(_deviceHandle, handle);
                    if (_portDetails.TryRemove(streamingId, out var portDetail))
                    {
                        portDetail.TCPHelper.StopTcpServer();
                        _playback.UnregisterPortDetails(streamingId);
                    }
                    // Clean up time range tracking
                    _playbackTimeRanges.TryRemove(streamingId, out _);
                    return ErrorResponse("Playback stopped successfully", 0, deviceId);
                }
                // An unknown id returns code 0, as in the live stop path.
                return ErrorResponse("No active playback found", 0, deviceId);
            }

            // This is a start request
            string cameraIdentifier = queryString["camid"] ?? queryString["cameraid"] ?? queryString["channel"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];

            // For a start, camid is tried before cameraid and channel, the reverse of LiveStream's
            // query overload. A missing camera, start time or end time is rejected before the
            // connection check in Playback.
            if (cameraIdentifier == null || startTime == null || endTime == null)
            {
                return ErrorResponse("Missing required parameters", -1, "");
            }

            return Playback(cameraIdentifier, startTime, endTime);
        }

        /// <summary>
        /// Checks the connection, parses the channel, scales the speed and confirms PTZ capability.
        /// It then maps a short action code to the command string that actionPTZ receives.
        /// </summary>
        public override string ptzControl(string cameraIdentifier, string action, double momemtSpeed)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                // Convert camera identifier to integer
                if (!int.TryParse(cameraIdentifier, out int channel))
                {
                    return ErrorResponse("Invalid camera identifier", -1, "");
                }
                // The speed is scaled by 32 and truncated. For example, 0.25 gives 8, 1.0 gives
                // 32, and 0.02 gives 0.
                int speed = (int)(momemtSpeed * 32);

                // Check if channel has PTZ capability
                if (!_ptz.hasAbilityPTZ(_deviceHandle, channel))
                {
                    // The capability check runs before the action is validated. A channel without
                    // PTZ reports this error even when the action code is also invalid.
                    return ErrorResponse("Channel does not support PTZ", -1, "");
                }

                // Map action string to PTZ command
                string command = null;
                // Action codes are matched case-insensitively. A null action throws here and is
                // caught as a PTZ failure.
                switch (action.ToUpper())
                {
                    case "U": command = "up"; break;
                    case "D": command = "down"; break;
                    case "L": command = "left"; break;
                    case "R": command = "right"; break;
                    // Diagonal codes join two directions with a space; DR, for example, gives
                    // "down right".
                    case "UL": command = "up left"; break;
                    case "DL": command = "down left"; break;
                    case "UR": command = "up right"; break;
                    case "DR": command = "down right"; break;
                    // Zoom, focus and iris codes use a + or - suffix. For example, Z- gives "zoom
                    // out" and I+ gives "iris open".
                    case "Z+": command = "zoom in"; break;
                    case "Z-": command = "zoom out"; break;
                    case "F+": command = "focus far"; break;
                    case "F-": command = "focus near"; break;
                    case "I+": command = "iris open"; break;
                    case "I-": command = "iris close"; break;
                    // An unknown code returns here, before any PTZ command is sent to the device.
                    default: return ErrorResponse("Invalid PTZ action", -1, "");
                }

                // Execute PTZ control
                _ptz.actionPTZ(_deviceHandle, channel, command, speed);
                // Success is reported when actionPTZ returns without throwing.
                return ErrorResponse("PTZ control successful", 0, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control PTZ: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control PTZ: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// momentSpeed is a fraction that the typed overload multiplies by 32. The default 0.25
        /// becomes speed 8, and "0.5" becomes 16. Only camid is read for the camera here.
        /// </summary>
        public override string ptzControl(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["camid"];
            string action = queryString["action"];
            string presetId = queryString["preset"];
            string momentSpeed = queryString["momentSpeed"];

            if (cameraIdentifier == null)
            {
                return ErrorResponse("Missing camera ID", -1, "");
            }

            // Handle preset call if preset parameter is present
            if (presetId != null)
            {
                // When a preset is given, it takes priority and the action parameter is ignored.
                return ptzControl(cameraIdentifier, presetId);
            }

            // Handle PTZ movement
            if (action != null)
            {
                // If momentSpeed does not parse, TryParse sets speed to 0, not the 0.25 default,
                // and the move is sent at speed 0.
                double speed = 0.25; // default speed
                if (momentSpeed != null)
                {
                    // double.TryParse uses the current culture, so whether "0.5" or "0,5" is read
                    // as a half depends on the machine's settings.
                    double.TryParse(momentSpeed, out speed);
                }
                return ptzControl(cameraIdentifier, action, speed);
            }

            return ErrorResponse("Missing action or preset parameter", -1, "");
        }

        /// <summary>
        /// Creates a new HttpClient for each call and posts the content to baseUri itself, because
        /// the relative address is empty. StringContent sends the body as text/plain in UTF-8.
        /// </summary>
        public static string Post(string baseUri, string content)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri(baseUri);
                    var query = new StringContent(content);
                    // .Result blocks until the POST completes. The return value is the status
                    // name, such as "OK". Any exception returns "InternalServerError" instead.
                    var response = httpClient.PostAsync("", query).Result;
                    return response.StatusCode.ToString();
                }
            }
            catch (Exception)
            {
                return HttpStatusCode.InternalServerError.ToString();
            }
        }
        /// <summary>
        /// Builds a JSON event from the device fields plus the channel and message type, and posts
        /// it to eventPushUrl.
        /// </summary>
        private void OnAlarmTriggered(IntPtr deviceHandle, int channel, string msgType)
        {
            // Alarms from other devices' handles are ignored, as with the connection event.
            if (deviceHandle != _deviceHandle) return;
            // The event time is local, not UTC.
            DateTime dt = DateTime.Now;

            Logger.Log($"Alarm received from device={srNo}, identifier={deviceId}, type={deviceType}",
                       LogType.Default);
            // Json.NET writes time as an ISO 8601 string, and a local DateTime carries its offset.
            var alarmEvent = JsonConvert.SerializeObject(new
            {
                DeviceSerial = srNo,
                Identifier = deviceId,
                DeviceType = deviceType,
                time = dt,
                Channel = channel,
                MsgType = msgType
            });
            // Without a push URL, the alarm is only logged and never sent.
            if (!string.IsNullOrEmpty(eventPushUrl))
            {
                // Post waits on .Result, so the thread that raised the alarm event is blocked
                // until the POST completes or fails.
                Post(eventPushUrl, alarmEvent);
            }
            else
            {
                Logger.Log($"eventpushurl is  missing to push  the event",
                      LogType.Error);
            }
        }
        
        /// <summary>
        /// An empty time takes a live snapshot. Otherwise the time is parsed and sent as Unix
        /// milliseconds for a recorded frame. Both branches treat a result that starts with "{" as
        /// an error.
        /// </summary>
        public override string Snapshot(string cameraIdentifier, string time = "")
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                if (!int.TryParse(cameraIdentifier, out int channel))
                {
                   return ErrorResponse("Invalid camera identifier", -1, "");
                }
                
                int eneoChannel = channel; 
                Logger.Log($"Snapshot request - Camera: {cameraIdentifier} (ENEO Channel: {eneoChannel}), Time: {time}", LogType.Default);

                string timestamp;
                if (!string.IsNullOrEmpty(time))
                {
                    // DateTime.TryParse uses the current culture, so the order of day and month in
                    // the input depends on the machine's settings.
                    if (DateTime.TryParse(time, out var timestp))
                    {
                        // The cast treats a DateTime with Unspecified or Local kind as local time.
                        // With an offset of +01:00, 12:00 becomes 11:00 UTC in milliseconds.
                        var dateTimeOffset = (DateTimeOffset)timestp;
                        long utcMilliseconds = dateTimeOffset.ToUnixTimeMilliseconds();
                        timestamp = utcMilliseconds.ToString();

                        Logger.Log($"Playback snapshot - RequestedTime: {timestp}", LogType.Default);
                        
                        // Use Snapshort interface for playback snapshots
                        string snapshotResult = _snapshort.GetSnapshot(_deviceHandle, eneoChannel, 0, time: timestamp);
                        
                        // A result starting with "{" is a JSON error object. Anything else is
                        // taken as the snapshot payload.
                        if (snapshotResult.StartsWith("{"))
                        {
                            // The module's JSON error text itself becomes the error message
                            // returned to the caller.
                            Logger.Log($"Playback snapshot failed: {snapshotResult}", LogType.Error);
                            return ErrorResponse(snapshotResult, -1, "");
                        }
                        
                        Logger.Log($"Playback snapshot captured successfully", LogType.Default);
                        return SucccessResponse(snapshotResult, 0, deviceId);
                    }
                    else
                    {
                        // A time that does not parse is rejected without any call to the snapshot
                        // module.
                        return ErrorResponse("Invalid time format", -1, "");
                    }
                }
                else
                {
                    // Use Snapshort interface for live snapshots
                    string snapshotResult = _snapshort.GetSnapshot(_deviceHandle, eneoChannel, 0);
                    
                    // The live path also tolerates a null result and passes it on to the success
                    // response.
                    if (snapshotResult != null && snapshotResult.StartsWith("{"))
                    {
                        Logger.Log($"Live snapshot failed: {snapshotResult}", LogType.Error);
                        return ErrorResponse(snapshotResult, -1, "");
                    }
                    
                    Logger.Log($"Live snapshot captured successfully", LogType.Default);
                    return SucccessResponse(snapshotResult, 0, deviceId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to get snapshot: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to get snapshot: {ex.Message}", -1, "");
            }
        }
        
        /// <summary>
        /// With a time, the snapshot module gets the identifier and the raw time string, not
        /// converted to milliseconds as in the typed overload. Without a time, the call goes to the
        /// typed live path.
        /// </summary>
        public override string Snapshot(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string time = queryString["time"];
            string identifier = queryString["identifier"];
            
            // Only cameraid is required. identifier may be null and is used only in the time
            // branch.
            if (cameraIdentifier == null)
            {
                return ErrorResponse("Missing required parameters", -1, "");
            }

            // For playback snapshots, always use the direct method with proper time parsing
            if (!string.IsNullOrEmpty(time) && time != "")
            {
                try
                {
                    // Parse channel
                    if (!int.TryParse(cameraIdentifier, out int ch))
                    {
                       return ErrorResponse("Invalid camera identifier", -1, "");
                    }

                    int eneoChannel = ch;
                    Logger.Log($"Direct playback snapshot - Camera: {cameraIdentifier} (ENEO Channel: {eneoChannel}), Time: {time}", LogType.Default);
                    
                    // Use Snapshort interface for direct playback snapshots
                    string snapshotResult = _snapshort.GetSnapshot(_deviceHandle, eneoChannel, 0, identifier, time);
                    
                    // Unlike the live path, this check has no null guard. A null result throws
                    // here and is turned into an error by the catch below.
                    if (snapshotResult.StartsWith("{"))
                    {
                        Logger.Log($"Direct playback snapshot failed: {snapshotResult}", LogType.Error);
                        return ErrorResponse(snapshotResult, -1, "");
                    }
                    
                    Logger.Log($"Direct playback snapshot captured successfully", LogType.Default);
                    return SucccessResponse(snapshotResult, 0, deviceId);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to get direct playback snapshot: {ex.Message}", LogType.Error);
                    return ErrorResponse($"Failed to get snapshot: {ex.Message}", -1,"");
                }
            }
            
            // For live snapshots (no time parameter), use the time-based method
            return Snapshot(cameraIdentifier, "");
        }

        /// <summary>
        /// Uses the caller-supplied playbackId as its key for every flag. The start time, end time,
        /// stream type and rate come from an options string in query format, such as
        /// "starttime=A&amp;endtime=B&amp;streamtype=1".
        /// </summary>
        public override string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options)
        {
            if (!_isConnected)
            {
                return ErrorResponse("Device not connected", -1, "");
            }

            try
            {
                // Convert channel identifier to integer
                if (!int.TryParse(cameraIdentifier, out int channel))
                {
                    return ErrorResponse("Invalid camera identifier", -1, "");
                }

                // Parse options
                var queryParams = ParseQueryString(options);
                // Missing keys read as null. The times are required only by flag 1.
                string startTime = queryParams["starttime"];
                string endTime = queryParams["endtime"];
                // int.Parse throws on a non-numeric streamtype or playrate. The outer catch turns
                // that into an error response.
                int streamType = int.Parse(queryParams["streamtype"] ?? "0");
                int playRate = int.Parse(queryParams["playrate"] ?? "1");

                // Flags: 0 stops, 1 starts, and 2 to 5 only check that the playback exists. Any
                // other value is rejected.
                switch (flag)
                {
                    case 0: // Stop
                        // The stop sequence is the same as the stop request in Playback, keyed by
                        // playbackId.
                        if (_streamIds.TryRemove(playbackId, out int handle))
                        {
                            _playback.StopPlayback(_deviceHandle, handle);
                            if (_portDetails.TryRemove(playbackId, out var portDetail))
                            {
                                portDetail.TCPHelper.StopTcpServer();
                                _playback.UnregisterPortDetails(playbackId);
                            }
                            // Clean up time range tracking
                            _playbackTimeRanges.TryRemove(playbackId, out _);
                            return ErrorResponse("Playback stopped successfully", 0, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 1: // Start/Play
                        if (string.IsNullOrEmpty(startTime) || string.IsNullOrEmpty(endTime))
                        {
                            return ErrorResponse("Start time and end time are required for playback", -1, "");
                        }

                        // Check if playback already exists for this camera with same time range
                        var existingPlayback = _portDetails
                            .Where(kvp => kvp.Value.CamID == cameraIdentifier && 
                                         !kvp.Value.IsLive && 
                                         _playbackTimeRanges.TryGetValue(kvp.Key, out var timeRange) &&
                                         timeRange.startTime == startTime &&
                                         timeRange.endTime == endTime)
                            .FirstOrDefault();

                        // Reuse matches the camera and the exact time strings, as in Playback. The
                        // reply has no URLs, pid or media type. This path takes no lock and does
                        // not replace a same-camera playback with another range.
                        if (!string.IsNullOrEmpty(existingPlayback.Key))
                        {
                            var existingResponse = new
                            {
                                errorFlag = false,
                                errorCode = 0,
                                response = "Playback already exists",
                                DeviceID = deviceId,
                                streamingid = existingPlayback.Key,
                                tcpPort = existingPlayback.Value.TCPPort
                            };
                            return JsonConvert.SerializeObject(existingResponse);
                        }

                        // Get available port
                        int tcpPort = PortHelper.GetAvailablePort();
                        if (tcpPort == 0)
                        {
                            return ErrorResponse("No available ports", -1, "");
                        }

                        // Initialize TCP server
                        var tcpUtils = new TCPHelper(false, false, 60000);
                        // Here the caller's playbackId is the key, not a generated id. Starting
                        // again with an id that is already in use overwrites its map entries.
                        tcpUtils.OnClientDisconnected += (disconnectedCamId) =>
                        {
                            if (disconnectedCamId == playbackId)
                            {
                                if (_streamIds.TryRemove(playbackId, out int activeHandle))
                                {
                                    _playback.StopPlayback(_deviceHandle, activeHandle);
                                }
                                _portDetails.TryRemove(playbackId, out _);
                                // Clean up time range tracking
                                _playbackTimeRanges.TryRemove(playbackId, out _);
                                Logger.Log($"Stopped Playback for {playbackId} due to client disconnect.", LogType.Default);
                            }
                        };
                        tcpUtils.StartTcpServer(tcpPort);

                        // Create PortDetails object for centralized TCP management
                        var pDetails = new PortDetails(
                            false, // playback
                            null,
                            cameraIdentifier,
                            StreamingMediaType.RAW,
                            false,
                            tcpUtils,
                            null,
                            null,
                            tcpPort
                        );
                        // As in Playback, the catch below removes these three entries if the
                        // device start throws.
                        _portDetails[playbackId] = pDetails;
                        
                        // Track time range for this playback
                        _playbackTimeRanges[playbackId] = (startTime, endTime);

                        // Register port detail channel for TCP management
                        _playback.RegisterPortDetails(playbackId, pDetails);

                        // Start playback
                        int newHandle;
                        try
                        {
                            // Unlike Playback, the streamType from the options is passed through
                            // to the device.
                            newHandle = _playback.StartPlayback(_deviceHandle, channel, streamType, startTime, endTime, playbackId);
                        }
                        catch
                        {
                            _portDetails.TryRemove(playbackId, out _);
                            _playbackTimeRanges.TryRemove(playbackId, out _);
                            _playback.UnregisterPortDetails(playbackId);
                            throw;
                        }
                        _streamIds[playbackId] = newHandle;

                        var successResponse = new
                        {
                            errorCode = 0,
                            streamingid = playbackId,
                            tcpPort = tcpPort,
                            rtsp = $"tcp://127.0.0.1:{tcpPort}"
                        };
                        return JsonConvert.SerializeObject(successResponse);

                    // Flags 2 to 5 use TryGetValue, so the playback keeps running. A known id
                    // returns code -1 with its message, and an unknown id returns code 0.
                    case 2: // Pause
                        if (_streamIds.TryGetValue(playbackId, out int pausePlaybackHandle))
                        {
                            return ErrorResponse("Pause not implemented for ENEO playback", -1, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 3: // Resume
                        if (_streamIds.TryGetValue(playbackId, out int resumePlaybackHandle))
                        {
                            return ErrorResponse("Resume not implemented for ENEO playback", -1, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 4: // Step Forward
                        if (_streamIds.TryGetValue(playbackId, out int stepForwardHandle))
                        {
                            return ErrorResponse("Step forward not implemented for ENEO playback", -1, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    case 5: // Step Backward
                        if (_streamIds.TryGetValue(playbackId, out int stepBackwardHandle))
                        {
                            return ErrorResponse("Step backward not implemented for ENEO playback", -1, deviceId);
                        }
                        return ErrorResponse("No active playback found", 0, deviceId);

                    default:
                        return ErrorResponse("Invalid playback control flag", -1, "");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to control playback: {ex.Message}", LogType.Error);
                return ErrorResponse($"Failed to control playback: {ex.Message}", -1, "");
            }
        }

        /// <summary>
        /// playbackid, cameraid and flag are required. A missing options value becomes an empty
        /// string, and ParseQueryString turns that into an empty collection, so flag 1 then fails
        /// its time check.
        /// </summary>
        public override string PlaybackControl(NameValueCollection queryString)
        {
            string playbackId = queryString["playbackid"];
            string cameraIdentifier = queryString["cameraid"];
            string flag = queryString["flag"];
            string options = queryString["options"];

            if (playbackId == null || cameraIdentifier == null || flag == null)
            {
                return ErrorResponse("Missing required parameters", -1,"");
            }

            // A non-numeric flag throws in int.Parse before PlaybackControl's catch is reached.
            return PlaybackControl(playbackId, cameraIdentifier, int.Parse(flag), options ?? "");
        }

        // Helper method to parse query string
        private NameValueCollection ParseQueryString(string queryString)
        {
            // A null or empty input gives an empty collection, so later lookups return null rather
            // than throwing.
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(queryString))
                return result;

            // Pairs are split on "&" and then "=". A pair without exactly one "=", such as "a" or
            // "a=b=c", is dropped.
            var pairs = queryString.Split('&');
            foreach (var pair in pairs)
            {
                var parts = pair.Split('=');
                // For "starttime=a%20b&x", the result holds starttime with the value "a b", and x
                // is dropped because it has no "=".
                if (parts.Length == 2)
                {
                    // Only the value is unescaped, not the key. A repeated key keeps the last
                    // value.
                    result[parts[0]] = Uri.UnescapeDataString(parts[1]);
                }
            }
            return result;
        }

        /// <summary>
        /// All level handling is done by the base class.
        /// </summary>
        public override string Health(int healthLevel = 0)
        {
            return base.Health(healthLevel);
        }

        public override string Health(bool pullHealth)
        {
            // Both values of pullHealth map to level 0.
            return Health(0);
        }

        public override string Health(NameValueCollection queryString)
        {
            string levelStr = queryString["level"];
            // A non-numeric level throws, because int.Parse is not guarded here.
            int level = levelStr == null ? 0 : int.Parse(levelStr);
            return Health(level);
        }

        /// <summary>
        /// Disconnects first if connected, which already stops and clears streams through
        /// CleanupStreamsOnDisconnection. The loops below stop whatever is still tracked when that
        /// did not run. The module instances and the SDK are released last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disconnect device if connected
                if (_isConnected)
                {
                    bool status = false;
                    Disconnect(ref status);
                }

                // Cleanup active streams
                foreach (var stream in _streamIds)
                {
                    // Each stream is stopped in its own try, so one failing stop does not skip the
                    // rest. Enumerating a ConcurrentDictionary does not throw when entries change
                    // during the loop.
                    try
                    {
                        // Handle 0 marks no device stream, so nothing is stopped for it.
                        if (stream.Value != 0)
                        {
                            // An entry with no port details is treated as a playback.
                            if (_portDetails.TryGetValue(stream.Key, out var portDetail) && portDetail.IsLive)
                                _streaming.StopLiveStream(_deviceHandle, stream.Value);
                            else
                                _playback.StopPlayback(_deviceHandle, stream.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up stream {stream.Key}: {ex.Message}", LogType.Error);
                    }
                }

                // Clean up port details and TCPHelpers
                foreach (var entry in _portDetails)
                {
                    // Each entry's TCP server is stopped and its module registration removed, with
                    // IsLive choosing between _streaming and _playback as in the disconnect
                    // cleanup.
                    try
                    {
                        // A TCPHelper may be null here, so the call is null-guarded.
                        entry.Value.TCPHelper?.StopTcpServer();
                        
                        if (entry.Value.IsLive)
                            _streaming.UnregisterPortDetails(entry.Key);
                        else
                            _playback.UnregisterPortDetails(entry.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error cleaning up port details {entry.Key}: {ex.Message}", LogType.Error);
                    }
                }

                // Both maps are emptied even when some stop or unregister calls threw.
                _streamIds.Clear();
                _portDetails.Clear();

                // Cleanup module instances
                (_streaming as IDisposable)?.Dispose();
                (_playback as IDisposable)?.Dispose();

                // Cleanup SDK
                proxyServer.Honeywells35.Honeywells35Factory.Cleanup();
            }

            // The base class disposes only after the streams, servers and modules of this receiver
            // have been released.
            base.Dispose(disposing);
        }
    }
}
