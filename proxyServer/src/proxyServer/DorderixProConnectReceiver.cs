/*
 * Adapts one cloud-connected recorder to the server's common Device contract. Query-string
 * requests for live view, playback, PTZ, two-way audio, clip search and download, snapshots,
 * relays and device info become calls on per-feature driver objects, and each call returns a JSON
 * string. The constructor reads credentials, then builds every driver with this receiver and
 * initializes most of them with one shared SDK manager. Live and playback sessions are tracked by
 * streaming id, and the id's prefix decides which driver stops a session and how its camera id is
 * recovered. Relay control skips the drivers and makes direct HTTP calls with a cached bearer
 * token.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using proxyServer.DorderixProConnect;
using proxyServer.DorderixProConnect.Driver;
using proxyServer.DorderixProConnect.Models;
using proxyServer.models;
using System;
using proxyServer.Common;
using proxyServer.Common.DriverInterfaces;


namespace proxyServer
{
    /// <summary>
    /// Inherits srNo, apiKey, secretToken, deviceId, deviceIP, deviceConnectionState,
    /// streamingQueues and the viewer and queue helpers from Device. Live view, PTZ, audio, relay
    /// and device-info calls check deviceConnectionState before doing any work, so Connect has to
    /// succeed first for those.
    /// </summary>
    public class DorderixProConnectReceiver : Device
    {
        /// <summary>
        /// Written by the query-string ClipDownload whenever the request carries a callBackURL
        /// value, and kept on the instance. A later download request without that value therefore
        /// reuses the last one stored.
        /// </summary>
        public string callBackURL;
        private readonly DorderixProConnectSDKManager _sdkManager;
        /// <summary>
        /// Holds both live and playback sessions, keyed by streaming id. StartLiveStream looks here
        /// for a camera's running live stream to share, StopLiveStream and GetActiveSessions search
        /// it by camera id, and Disconnect stops every entry before clearing it.
        /// </summary>
        private readonly IDictionary<string, StreamInfo> _activeStreams;
        /// <summary>
        /// These fields are assigned only in InitializeDrivers. Several call sites cast them back
        /// to their concrete classes, to reach Initialize, Dispose, Move or GetPlaybackSessions.
        /// </summary>
        private IConnectDevice _connect;
        private IPtz _ptz;
        private IAudio _audio;
        private IStreaming _streaming;
        private IPlayback _playback;
        private ISnapshot _snapshot;
        private IRecordingSearch _recordingSearch;
        private IDeviceInfo _deviceInfo;

        /// <summary>
        /// Read-only views of base-class values. They are reachable by the drivers, because each
        /// driver is constructed with this receiver.
        /// </summary>
        public string DeviceSerial => srNo;
        public string ApiKey => apiKey;
        public string SecretToken => secretToken;
        public string DeviceId => deviceId;
        public string EncryptionKey => encryptionKey;

        /// <summary>
        /// Bearer token and area domain used only by the relay HTTP calls. GetTokenIfNeeded fills
        /// it and replaces it once IsTokenValid reports it is no longer valid.
        /// </summary>
        private TokenDetails _token;

        public DorderixProConnectReceiver(NameValueCollection collection) : base(collection)
        {
            // Both the dictionary and the SDK manager are created before InitializeDrivers runs,
            // because the drivers' Initialize calls receive _sdkManager.
            _activeStreams = new Dictionary<string, StreamInfo>();
            _sdkManager = new DorderixProConnectSDKManager();

            //Initialize API credentials
            var param = JsonConvert.DeserializeObject<_DorderixCustomParameter>(collection.Get("dorderixCustomParameter"));
            // arcID becomes apiKey and arcKey becomes secretToken. GetTokenAndAreaDomain later
            // sends them as appKey and secretKey in the token request.
            this.apiKey = param.arcID;
            this.secretToken = param.arcKey;

            // Runs last, so the credentials and the SDK manager already exist when the drivers are
            // built and initialized.
            InitializeDrivers();
        }

        /// <summary>
        /// Every driver gets this receiver. Only ConnectDevice is initialized without the SDK
        /// manager, and Streaming and Playback get no Initialize call here. The casts use ?. so an
        /// interface field holding some other type is skipped rather than throwing.
        /// </summary>
        private void InitializeDrivers()
        {
            _connect = new ConnectDevice(this);
            _ptz = new Ptz(this);
            _audio = new Audio(this);
            _streaming = new Streaming(this);
            _playback = new Playback(this);
            _snapshot = new Snapshot(this);
            _recordingSearch = new RecordingSearch(this);
            _deviceInfo = new DeviceInfo(this);

            // Initialize drivers
            (_connect as ConnectDevice)?.Initialize();
            (_ptz as Ptz)?.Initialize(_sdkManager);
            (_audio as Audio)?.Initialize(_sdkManager);
            (_snapshot as Snapshot)?.Initialize(_sdkManager);
            (_recordingSearch as RecordingSearch)?.Initialize(_sdkManager);
            (_deviceInfo as DeviceInfo)?.Initialize(_sdkManager);
        }

        /// <summary>
        /// Connects through the connect driver to a fixed area domain, passing null for the other
        /// three arguments. On failure it reports the SDK manager's last error. On success it
        /// returns a JSON reply carrying a websocket control URL, and because that URL is non-null,
        /// BuildResponseJson also posts the same JSON to the callback URL.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                string areaDomain = "https://api.dorderix-proconnect.com"; // Default area domain

                // Connect to ProConnect cloud
                if (!_connect.Connect(areaDomain, null, null, null))
                {
                    // The SDK manager's last error is read right after the failed call, so its
                    // code and message describe this connect attempt in both the log and the
                    // reply.
                    var error = _sdkManager.GetLastError();
                    status = false;
                    deviceConnectionState = false;

                    Logger.Log($"Connection failed: {error.ErrorMessage} (Code: {error.ErrorCode})", LogType.Error);

                    // No socket URL is passed here, so a failed connect is only returned and is
                    // not posted to the callback URL.
                    return BuildResponse("Connect", null, error.ErrorCode, error.ErrorMessage, true);
                }


                status = true;
                deviceConnectionState = true;

                // The control socket lives on this server's own port and is keyed by deviceId, so
                // the client reconnects to the proxy and not to the device.
                string socketUrl = $"ws://localhost:{BaseServer.port}/controls?id={deviceId}";

                return BuildResponseJson("Device connected", socketUrl, false);
            }
            catch (Exception ex)
            {
                status = false;
                deviceConnectionState = false;

                Logger.Log($"Connection failed for DorderixProConnect device {deviceId}: {ex.Message}", LogType.Error);

                // Any exception maps to CommonErrors.ConnectionFailed. BuildResponse appends the
                // exception message when that code has a mapped message.
                return BuildResponse("Connect", null, CommonErrors.ConnectionFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Tears down in a fixed order: stop every tracked stream, clear tracking and viewers,
        /// dispose the streaming, playback and audio drivers, then disconnect from the cloud. The
        /// method returns an empty string either way, and the outcome is reported only through
        /// status.
        /// </summary>
        public override string Disconnect(ref bool status)
        {
            try
            {
                Logger.Log($"Disconnecting DorderixProConnect device {deviceId}", LogType.Default);

                // Stop all active streams
                foreach (var stream in new List<StreamInfo>(_activeStreams.Values))
                {
                    // Each stream is stopped inside its own try, so one failing stop is logged and
                    // the remaining streams are still stopped. The loop walks a copied list of the
                    // dictionary's values.
                    try
                    {
                        // IsLive picks the driver, because live and playback sessions are started
                        // and stopped by different drivers.
                        if (stream.IsLive)
                        {
                            _streaming?.Stop(stream.StreamId);
                        }
                        else
                        {
                            _playback?.Stop(stream.StreamId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error stopping stream {stream.StreamId}: {ex.Message}", LogType.Error);
                    }
                }

                // The dictionary is cleared after the loop whether each stop worked or not, so no
                // entry outlives a disconnect.
                _activeStreams.Clear();
                // Viewer bookkeeping lives in the base class and is reset here, alongside the
                // local stream tracking.
                ClearLiveStreamViewers();

                // Cleanup drivers
                (_streaming as Streaming)?.Dispose();
                (_playback as Playback)?.Dispose();
                (_audio as Audio)?.Dispose();

                // Disconnect from cloud
                _connect?.Disconnect();

                // Reached only if every step above completed without throwing.
                status = true;
                deviceConnectionState = false;

                Logger.Log($"DorderixProConnect device {deviceId} disconnected successfully", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to disconnect DorderixProConnect device {deviceId}: {ex.Message}", LogType.Error);
                // On an exception deviceConnectionState keeps its previous value, so the device
                // may still count as connected.
                status = false;
            }

            return "";
        }

        /// <summary>
        /// The camera comes from cameraid, falling back to camid. The control value must be a
        /// string bool.Parse accepts ("true" or "false", case-insensitive), and when it is absent
        /// the request starts a stream. Ports are always passed as 0 and the media type is always
        /// RAW.
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"] ?? queryString["camid"];
            string streamingid = queryString["streamingid"];
            int startPort = 0;
            int endPort = 0;
            string control = queryString["control"];

            if (string.IsNullOrEmpty(cameraIdentifier))
            {
                // Rejects a missing or empty camera id before any parsing of control.
                return BuildResponse("LiveStream", cameraIdentifier, CommonErrors.InvalidArguments, "", true);
            }

            var play = control == null || bool.Parse(control);
            return LiveStream(cameraIdentifier, play, streamingid, startPort, endPort, StreamingMediaType.RAW);
        }

        /// <summary>
        /// Checks run in order: device connected, streaming driver present, then start or stop. The
        /// first failing check decides the error code in the reply.
        /// </summary>
        public override string LiveStream(string cameraIdentifier, bool play, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = true)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("LiveStream", cameraIdentifier, CommonErrors.DeviceNotConnected, "", true);
                }

                if (_streaming == null)
                {
                    return BuildResponse("LiveStream", cameraIdentifier, CommonErrors.LiveStreamingNotSupported, "", true);
                }

                if (play)
                {
                    return StartLiveStream(cameraIdentifier, streamingMediaType, disconnectCheck);
                }
                else
                {
                    // For stop request, streamingid should be provided
                    return StopLiveStream(cameraIdentifier, streamingid);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"LiveStream error: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraIdentifier, CommonErrors.StreamOperationFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Before starting anything, shares an existing stream when a tracked live entry for the
        /// same camera is still active in the streaming driver. Otherwise it starts a new driver
        /// stream, creates its queue and viewers, and records it.
        /// </summary>
        private string StartLiveStream(string cameraId, StreamingMediaType streamingMediaType, bool disconnectCheck)
        {
            try
            {
                // Check if stream already exists and sharing is enabled
                var existingStream = _activeStreams.Values.FirstOrDefault(s => s.CameraId == cameraId && s.IsLive && (_streaming?.IsActive(s.StreamId) ?? false));

                // A tracked entry whose driver stream is no longer active is not reused. The code
                // goes on to start a fresh stream under the same id and overwrites that entry.
                if (existingStream != null)
                {
                    // Share existing stream
                    Logger.Log($"Sharing existing live stream {existingStream.StreamId}", LogType.Default);
                    // The shared reply carries the existing streaming id and sets
                    // isExistingStream.
                    ShareLiveStream(existingStream.StreamId);
                    return CreateLiveStreamResponse(existingStream.StreamId, cameraId, streamingMediaType, isExistingStream: true);
                }

                // Create new stream
                string streamingId = $"Live_{deviceId}_{cameraId}";

                // Start streaming through our driver (handles all the socket/TCP server setup)
                if (!_streaming.Start(cameraId, streamingId, true))
                {
                    // Start failures report the code from GarleTia.ZaldaVo_GetLastError, while
                    // Connect and PTZ read the SDK manager's last error instead.
                    var error = GarleTia.ZaldaVo_GetLastError();
                    return BuildResponse("LiveStream", cameraId, error, "Failed to start streaming for camera " + cameraId, true);
                }

                // The id has no timestamp: device "D1" with camera "3" always gives "Live_D1_3". A
                // restart of the same camera reuses the same queue key and dictionary entry, and
                // the queue is created only if it is missing.
                if (!streamingQueues.ContainsKey(streamingId))
                {
                    AddQueue(streamingId);
                }
                // Viewers are started only after the queue for this id exists.
                StartLiveStreamViewers(streamingId);

                // Track stream
                _activeStreams[streamingId] = new StreamInfo { StreamId = streamingId, CameraId = cameraId, IsLive = true, CreatedAt = DateTime.UtcNow };

                // The entry is added only after the driver start succeeded, so a later request for
                // this camera can find it and share it.
                Logger.Log($"Live stream started for camera {cameraId}, stream ID: {streamingId}", LogType.Default);
                // Stream started - Driver handles all the socket communication
                return CreateLiveStreamResponse(streamingId, cameraId, streamingMediaType);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraId, CommonErrors.FailedToStartStream, ex.Message, true);
            }
        }

        /// <summary>
        /// Picks the stream to stop from the explicit streaming id, or else from the first tracked
        /// entry for the camera, which may be a live or a playback entry. It then lets the base
        /// class decide whether the stream is only released or fully torn down.
        /// </summary>
        private string StopLiveStream(string cameraId, string streamingid)
        {
            try
            {
                string streamIdToStop = null;

                // If streamingid is provided, use it directly
                if (!string.IsNullOrEmpty(streamingid))
                {
                    // An explicit id is used as given, even if it is not in _activeStreams.
                    streamIdToStop = streamingid;
                }
                else
                {
                    // Otherwise find one by camera ID
                    var stream = _activeStreams.Values.FirstOrDefault(s => s.CameraId == cameraId);
                    // With no tracked entry for the camera this stays null, and the method answers
                    // NoActiveStreamFound.
                    streamIdToStop = stream?.StreamId;
                }

                if (!string.IsNullOrEmpty(streamIdToStop))
                {
                    // When the base ReleaseLiveStream returns true, the method answers success at
                    // once and leaves the driver stream, the tracking entry and the queue in
                    // place. Only a false result falls through to the teardown below.
                    if (ReleaseLiveStream(streamIdToStop))
                    {
                        return BuildResponse("LiveStream", cameraId, 0, "Live stream stopped for camera " + cameraId, false);
                    }
                    // Stop the stream using correct driver based on stream type
                    if (IsLiveStream(streamIdToStop))
                    {
                        // IsLiveStream also matches ids with no underscore. An id such as
                        // "D1_3_99" matches neither test, so no driver is stopped, but the entry
                        // and queue below are still removed.
                        _streaming?.Stop(streamIdToStop);
                    }
                    else if (IsPlaybackStream(streamIdToStop))
                    {
                        _playback?.Stop(streamIdToStop);
                    }

                    _activeStreams.Remove(streamIdToStop);
                    // Talk on the camera is stopped as part of teardown, using the camera id from
                    // the request and not one parsed from the stream id.
                    _audio.StopTalk(cameraId);
                    RemoveQueue(streamIdToStop);

                    return BuildResponse("LiveStream", cameraId, 0, "Live stream stopped for camera " + cameraId, false);
                }

                // Reached only when neither the request nor the tracking dictionary gives a stream
                // id.
                return BuildResponse("LiveStream", cameraId, CommonErrors.NoActiveStreamFound, "", true);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping stream: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraId, CommonErrors.StreamStopError, ex.Message, true);
            }
        }

        /// <summary>
        /// Builds the live-stream reply from the streaming driver's port details. The TCP port is 0
        /// when the driver has none for the id. The "port" field holds the streaming id string, and
        /// "rtsp" is a tcp URL on the loopback address and that port.
        /// </summary>
        private string CreateLiveStreamResponse(string streamingId, string cameraIdentifier, StreamingMediaType streamingMediaType, bool isExistingStream = false)
        {
            int tcpPort = _streaming.GetPortDetails(streamingId)?.TCPPort ?? 0;

            dynamic response = new ExpandoObject();
            response.errorCode = 0;
            response.port = streamingId;
            response.pid = currentProcess.Id;
            response.streamingid = streamingId;
            response.controlPort = $"ws://localhost:{BaseServer.port}/controls";
            response.tcpPort = tcpPort;
            response.rtsp = $"tcp://127.0.0.1:{tcpPort}";
            response.streamingmediatype = streamingMediaType.ToString();
            response.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={streamingId}";


            // The isExistingStream field is added only for shared streams, so a new stream's reply
            // does not contain it.
            if (isExistingStream)
            {
                response.isExistingStream = true;
            }

            return JsonConvert.SerializeObject(response);

        }
        /// <summary>
        /// Requires a camera id (cameraid or camid) and a start time. Exceptions from the typed
        /// overload, such as a non-numeric time, are caught here and reported as
        /// FailedToStartPlayback.
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            try
            {
                string cameraId = queryString["cameraid"] ?? queryString["camid"];
                string startTime = queryString["starttime"];
                string endTime = queryString["endtime"];
                string recordType = queryString["recordType"];

                if (string.IsNullOrEmpty(cameraId) || string.IsNullOrEmpty(startTime))
                {
                    return BuildResponse("Playback", cameraId, CommonErrors.InvalidArguments, "", true);
                }

                // recordType is read and passed along. The media type is always RAW.
                return Playback(cameraId, startTime, endTime, recordType, streamingMediaType: StreamingMediaType.RAW);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return BuildResponse("Playback", null, CommonErrors.FailedToStartPlayback, ex.Message, true);
            }
        }

        /// <summary>
        /// Starts a recorded-video session for a positive integer camera number over a time range
        /// given in Unix milliseconds, then tracks it and returns connection details. The numbers
        /// are turned into local time before they reach the playback driver.
        /// </summary>
        public string Playback(string cameraId, string startTime, string endTime, string recordType, StreamingMediaType streamingMediaType)
        {
            if (!int.TryParse(cameraId, out int camNumber) || camNumber <= 0)
                return BuildResponse("Playback", cameraId, CommonErrors.InvalidCameraId, "", true);

            // Parse Unix timestamps (milliseconds)
            DateTime startDateTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).LocalDateTime;
            // Without an end time the range is five minutes. For example, a start of 600000 ms and
            // no end gives an end 300000 ms later.
            DateTime endDateTime = string.IsNullOrEmpty(endTime)
                ? startDateTime.AddMinutes(5)
                : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).LocalDateTime;

            // Start playback
            string streamingId = $"PlyBck_{deviceId}_{camNumber}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // The current UTC milliseconds in the id make each playback session unique; for
            // example "PlyBck_D1_2_<ms>", from which GetCamIdFromStreamingID recovers "2". A
            // missing playback driver counts as a failed start.
            if (!(_playback?.Start(camNumber.ToString(), startDateTime, endDateTime, streamingId) ?? false))
            {
                int error = GarleTia.ZaldaVo_GetLastError();
                return BuildResponse("Playback", cameraId, error, "Failed to start playback", true);
            }

            // Track for management
            _activeStreams[streamingId] = new StreamInfo { StreamId = streamingId, CameraId = cameraId, IsLive = false, CreatedAt = DateTime.UtcNow };

            // Port details are read after the start, because the driver assigns them per streaming
            // id. A missing entry yields port 0.
            PortDetails pd = _playback?.GetPortDetails(streamingId);
            int port = pd?.TCPPort ?? 0;

            // Build response
            var response = new
            {
                errorCode = 0,
                errorMessage = "Playback started successfully",
                DeviceID = deviceId,
                port = streamingId,
                pid = currentProcess.Id,
                streamingid = streamingId,
                controlPort = $"ws://localhost:{BaseServer.port}/controls",
                tcpPort = port,
                rtsp = $"tcp://127.0.0.1:{port}",
                streamingmediatype = StreamingMediaType.RAW.ToString(),
                socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={camNumber}&streamingid={streamingId}"
            };

            // The reply always names RAW as the media type, whatever streamingMediaType was passed
            // in.
            Logger.Log($"Playback started for camera {camNumber}, ID: {streamingId}, port: {port}", LogType.Default);

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Only camid is read for the camera. momentSpeed defaults to 1 when it is missing or not
        /// an integer, and a failed TryParse sets it to 0, so it has to be set back to 1.
        /// </summary>
        public override string ptzControl(NameValueCollection queryString)
        {
            string cameraId = queryString["camid"];
            string action = queryString["action"];
            string preset = queryString["preset"];
            int momentSpeed = 1;
            var tempString = queryString["momentSpeed"];
            if (!int.TryParse(tempString, out momentSpeed)) momentSpeed = 1;
            // action and preset may both be null here. The typed overload then sends no command
            // and still answers success.
            if (cameraId != null)
            {
                return ptzControl(cameraId, action, preset, momentSpeed);
            }

            return BuildResponse("PTZ", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// A preset takes precedence over an action, and when neither is given nothing is sent to
        /// the camera.
        /// </summary>
        public string ptzControl(string cameraIdentifier, string action, string preset, int momentSpeed)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("PTZ", cameraIdentifier, CommonErrors.DeviceNotConnected, "", true);
                }

                if (!string.IsNullOrEmpty(preset))
                {
                    // A non-numeric preset makes Convert.ToInt32 throw, which the catch reports as
                    // PtzControlFailed.
                    if (!(_ptz?.GoToPreset(cameraIdentifier, Convert.ToInt32(preset)) ?? false))
                    {
                        var error = _sdkManager.GetLastError();
                        return BuildResponse("Preset", cameraIdentifier, error.ErrorCode, "Preset request failed: " + (error.ErrorMessage ?? ""), true);
                    }
                }
                else if (!string.IsNullOrEmpty(action))
                {
                    var direction = MapActionToPtzDirection(action);
                    // The request speed is scaled by ten and replaces the mapper's default of 60.
                    // For example, momentSpeed 3 sends speed 30, and the fallback of 1 sends 10.
                    momentSpeed *= 10;
                    direction.Speed = momentSpeed;
                    // Move is reached through the concrete Ptz class, so a _ptz of any other type
                    // counts as a failed request.
                    if (!(((_ptz as Ptz))?.Move(cameraIdentifier, direction) ?? false))
                    {
                        var error = _sdkManager.GetLastError();

                        return BuildResponse("PTZ", cameraIdentifier, error.ErrorCode, "PTZ request failed: " + (error.ErrorMessage ?? ""), true);
                    }
                }

                return BuildResponse("PTZ", cameraIdentifier, 0, "", false);
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ control error: {ex.Message}", LogType.Error);
                return BuildResponse("PTZ", cameraIdentifier, CommonErrors.PtzControlFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Matches case-insensitively after ToUpper. "Z%2B" accepts the still-encoded form of "Z+",
        /// and any unknown or empty code maps to Stop rather than failing.
        /// </summary>
        private PtzAction MapActionToPtzDirection(string action)
        {
            var ptzAction = new PtzAction { Speed = 60 };

            switch (action.ToUpper())
            {
                case "U": ptzAction.Direction = PtzDirection.Up; break;
                case "D": ptzAction.Direction = PtzDirection.Down; break;
                case "L": ptzAction.Direction = PtzDirection.Left; break;
                case "R": ptzAction.Direction = PtzDirection.Right; break;
                case "UL": ptzAction.Direction = PtzDirection.UpLeft; break;
                case "UR": ptzAction.Direction = PtzDirection.UpRight; break;
                case "DL": ptzAction.Direction = PtzDirection.DownLeft; break;
                case "DR": ptzAction.Direction = PtzDirection.DownRight; break;
                case "Z+":
                case "Z%2B": ptzAction.Direction = PtzDirection.ZoomIn; break;
                case "Z-": ptzAction.Direction = PtzDirection.ZoomOut; break;
                case "F+": ptzAction.Direction = PtzDirection.FocusNear; break;
                case "F-": ptzAction.Direction = PtzDirection.FocusFar; break;
                case "I+": ptzAction.Direction = PtzDirection.IrisOpen; break;
                case "I-": ptzAction.Direction = PtzDirection.IrisClose; break;
                default: ptzAction.Direction = PtzDirection.Stop; break;
            }

            return ptzAction;
        }

        /// <summary>
        /// The serial number falls back to the device's srNo when srNo is absent. action "1" starts
        /// talk and every other value, including a missing one, stops it.
        /// </summary>
        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            string serialNo = queryString["srNo"] != null ? queryString["srNo"] : srNo;
            string channelNo = queryString["cameraNumber"];
            string streamingId = queryString["streamingid"];
            string identifier = queryString["identifier"];
            bool state = false;
            if (queryString["action"] == "1") state = true;
            // Extract camera number from streamingId because channelNo is not present in queryString, also its required in driver aswell
            if (!GetCamIdFromStreamingID(streamingId, ref channelNo))
                Logger.Log("Failed to get cameraId from streamId: " + streamingId, LogType.Warning);

            // GetCamIdFromStreamingID returns true for any non-empty id and then overwrites
            // channelNo. For example, "Live_D1_4" gives "4" whatever cameraNumber said. channelNo
            // is therefore null only when there is no streaming id and no cameraNumber.
            if (serialNo != null && channelNo != null)
            {
                return AudioAnnoucementControl(streamingId, identifier, serialNo, channelNo, state);
            }

            return BuildResponse("Audio", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// Starts or stops two-way audio on a channel once the device is connected. Start also
        /// passes the streaming id to the audio driver. Success returns a minimal JSON object whose
        /// "response" is 0.
        /// </summary>
        public string AudioAnnoucementControl(string streamingId, string identifier, string devSerial, string channelNo, bool state)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("Audio", channelNo, CommonErrors.DeviceNotConnected, "", true);
                }

                if (state)
                {
                    // Failures here read the SDK manager's last error for the code and message.
                    if (!(_audio.StartTalk(channelNo, streamingId)))
                    {
                        var error = _sdkManager.GetLastError();
                        return BuildResponse("Audio", channelNo, error.ErrorCode, "Audio Init failed: " + (error.ErrorMessage ?? ""), true);
                    }
                }
                else
                {
                    if (!(_audio.StopTalk(channelNo)))
                    {
                        var error = _sdkManager.GetLastError();
                        return BuildResponse("Audio", channelNo, error.ErrorCode, "Audio Stop failed: " + (error.ErrorMessage ?? ""), true);
                    }
                }

                dynamic response = new ExpandoObject();
                response.response = 0;
                return JsonConvert.SerializeObject(response);


            }
            catch (Exception ex)
            {
                Logger.Log($"Audio control error: {ex.Message}", LogType.Error);
                return BuildResponse("Audio", channelNo, CommonErrors.AudioControlFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Sends one chunk of outgoing talk audio to the camera derived from the streaming id. It
        /// returns false for an empty id, a missing audio driver or any exception, and never
        /// throws.
        /// </summary>
        public override bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            try
            {
                // The camera ID is derived from the streaming ID
                string camid = null;
                if (GetCamIdFromStreamingID(streamingId, ref camid))
                {
                    return _audio?.SendAudio(camid, data) ?? false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error sending audio data: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Requires camid and starttime to be present. Empty strings pass this check and then fail
        /// parsing in the typed overload, which handles that in its own catch.
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            try
            {
                string cameraId = queryString["camid"];
                string startTime = queryString["starttime"];
                string endTime = queryString["endtime"];

                if (cameraId != null && startTime != null)
                {
                    return ClipList(cameraId, startTime, endTime);
                }

                return BuildResponse("ClipList", null, CommonErrors.InvalidArguments, "", true);
            }
            catch (Exception ex)
            {
                Logger.Log($"ClipList error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipList", null, CommonErrors.ClipListFailed, ex.Message, true);
            }
        }
        /// <summary>
        /// Searches recordings for a camera over a range given in Unix milliseconds. It converts to
        /// UTC here, while Playback and ClipDownload convert to local time.
        /// </summary>
        public override string ClipList(string cameraIdentifier, string startTime, string endTime)
        {
            try
            {
                DateTime startDate = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).UtcDateTime;
                // Without an end time the search spans six hours from the start.
                DateTime endDate = string.IsNullOrEmpty(endTime)
                    ? startDate.AddHours(6)
                    : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).UtcDateTime;

                // Passes deviceId, deviceIP and srNo to the search along with the camera and
                // range. A missing driver leaves clips null.
                var clips = _recordingSearch?.GetRecordings(cameraIdentifier, startDate, endDate, deviceId, deviceIP, srNo);

                if (clips != null && clips.Count > 0)
                {
                    return BuildResponse("ClipList", cameraIdentifier, 0, "", false, JsonConvert.SerializeObject(clips));
                }
                else
                {
                    // A null or empty result is reported as ClipListFailed, and the serialized
                    // clips ("null" or "[]") still go into the response field.
                    return BuildResponse("ClipList", cameraIdentifier, CommonErrors.ClipListFailed, "", true, JsonConvert.SerializeObject(clips));
                }
            }

            catch (Exception ex)
            {
                Logger.Log($"ClipList error: {ex.Message}", LogType.Error);
                // For camera "5" the error reply names "4".
                string camid = (int.Parse(cameraIdentifier) - 1).ToString(); // zero-based camera index
                return BuildResponse("ClipList", camid, CommonErrors.ClipListFailed, ex.Message, true);
            }
        }


        /// <summary>
        /// The camera comes from cameraid, falling back to camid. Without a path, the download
        /// folder comes from the DorderixProConnectClipDownload app setting, or else from a fixed
        /// local folder.
        /// </summary>
        public override string ClipDownload(NameValueCollection queryString)
        {
            string cameraId = queryString["cameraid"] ?? queryString["camid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];
            string eventId = queryString["eventid"];
            string downloadPath = queryString["path"];
            string callback = queryString["callBackURL"];

            if (string.IsNullOrEmpty(downloadPath))
            {
                downloadPath = System.Configuration.ConfigurationManager.AppSettings["DorderixProConnectClipDownload"]?.ToString() ?? @"C:\nxg\clips\";
            }

            // A callback in the request is stored on the instance, so it also applies to later
            // downloads that omit one.
            if (!string.IsNullOrEmpty(callback))
            {
                callBackURL = callback;
            }
            if (cameraId != null && startTime != null)
            {
                // Passes the instance field, which holds either this request's callback or the
                // last one stored.
                return ClipDownload(cameraId, startTime, endTime, eventId, downloadPath, callBackURL);
            }

            return BuildResponse("ClipDownload", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// Downloads a clip for a numeric camera into a per-event subfolder of the download path.
        /// It returns the saved file path on success, and an error JSON string otherwise.
        /// </summary>
        private string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath, string callBackURL)
        {
            try
            {
                // A non-numeric camera id throws and is reported as DownloadFailed.
                int camNumber = int.Parse(cameraIdentifier);
                DateTime startDate = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).LocalDateTime;
                // Without an end time the download covers six hours from the start, as ClipList does.
                DateTime endDate = string.IsNullOrEmpty(endTime)
                    ? startDate.AddHours(6)
                    : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).LocalDateTime;

                // Generate output path
                string outputPath = System.IO.Path.Combine(downloadPath, eventId, $"{eventId}.mp4");
                // The output path is downloadPath/eventId/eventId.mp4. An eventId such as ".."
                // resolves above downloadPath and is refused with InvalidArguments. A null eventId
                // makes Path.Combine throw, which the catch reports as DownloadFailed.
                if (!IsInsideFolder(downloadPath, outputPath))
                {
                    return BuildResponse("ClipDownload", cameraIdentifier, CommonErrors.InvalidArguments, "", true);
                }

                // A missing search driver yields null here, which is handled as a failed download.
                string clipSavedPath = _recordingSearch?.DownloadClip(camNumber.ToString(), startDate, endDate, eventId, outputPath, deviceId);

                if (string.IsNullOrEmpty(clipSavedPath))
                {
                    var error = _sdkManager.GetLastError();

                    return BuildResponse("ClipDownload", camNumber.ToString(), error.ErrorCode, "Download failed: " + (error.ErrorMessage ?? ""), true);
                }

                // A successful call returns the bare saved path, not JSON, unlike every other
                // reply in this class.
                return clipSavedPath;

            }
            catch (Exception ex)
            {
                Logger.Log($"ClipDownload error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipDownload", cameraIdentifier, CommonErrors.DownloadFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Resolves both paths to full form and checks the prefix without regard to case. The
        /// trailing separator keeps a base of "C:\clips" from matching "C:\clips2\a.mp4". An empty
        /// base folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += System.IO.Path.DirectorySeparatorChar;
            }
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only cameraid is read here, with no camid fallback.
        /// </summary>
        public override string Snapshot(NameValueCollection queryString)
        {
            try
            {
                string cameraId = queryString["cameraid"];
                string time = queryString["time"];

                if (!string.IsNullOrEmpty(cameraId))
                {
                    return Snapshot(cameraId, time);
                }

                return BuildResponse("Snapshot", null, CommonErrors.InvalidArguments, "", true);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", null, CommonErrors.SnapshotFailed, ex.Message, true);
            }


        }

        /// <summary>
        /// An empty or unparseable time selects a live snapshot. A time that DateTime.TryParse
        /// accepts, under the current culture, selects the image at that moment. The image bytes go
        /// back base64-encoded in "data".
        /// </summary>
        public override string Snapshot(string cameraIdentifier, string time = "")
        {

            try
            {
                byte[] imageData;

                if (string.IsNullOrWhiteSpace(time) || !DateTime.TryParse(time, out var timestamp))
                {
                    imageData = _snapshot?.GetLive(cameraIdentifier);
                }
                else
                {
                    imageData = _snapshot?.GetAtTime(cameraIdentifier, timestamp);
                }

                // A null or empty image, including one caused by a missing snapshot driver,
                // reports the code from GarleTia.ZaldaVo_GetLastError.
                if (imageData == null || imageData.Length == 0)
                {
                    var error = GarleTia.ZaldaVo_GetLastError();

                    return BuildResponse("Snapshot", cameraIdentifier, error, "No image available", true);
                }

                dynamic response = new ExpandoObject();
                response.errorCode = 0;
                response.status = "Success";
                response.statusCode = 200;
                response.data = Convert.ToBase64String(imageData);
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", cameraIdentifier, CommonErrors.SnapshotFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Uses the first tracked entry for the camera, live or playback, and asks the Playback
        /// driver for its sessions. It returns null when no entry exists or the playback driver is
        /// not a Playback.
        /// </summary>
        public PlaybackSession GetActiveSessions(string cameraId)
        {
            string streamingId = _activeStreams.Values.FirstOrDefault(s => s.CameraId == cameraId)?.StreamId;
            if (!string.IsNullOrEmpty(streamingId))
            {
                return (_playback as Playback)?.GetPlaybackSessions(streamingId);
            }
            return null;
        }

        /// <summary>
        /// Both relay and action must be present. The relay value becomes part of the device path.
        /// </summary>
        public override string Relay(NameValueCollection queryString)
        {
            string identifier = queryString["relay"];
            string action = queryString["action"];
            if (identifier != null && action != null)
            {
                return Relay(identifier, action);
            }

            return BuildResponse("Relay", null, CommonErrors.InvalidArguments, "", true);
        }
        /// <summary>
        /// The reply starts out as a failure with code -1 and is returned unchanged on every early
        /// exit. It is switched to success only when the trigger returns 200 and the status read
        /// back is "active" or "inactive".
        /// </summary>
        public string Relay(string identifier, string action)
        {
            dynamic response = new ExpandoObject();
            response.errorCode = -1;
            response.errorFlag = true;
            response.errorMessage = "Relay request failed";
            response.DeviceID = deviceId;
            response.state = action;

            try
            {
                if (!deviceConnectionState)
                {
                    return JsonConvert.SerializeObject(response);
                }

                // DorderixProConnect uses different relay control mechanism
                // Get token and area domain first
                if (!GetTokenIfNeeded())
                {
                    return JsonConvert.SerializeObject(response);
                }

                // Both paths are relative to the gateway's transparent pass-through endpoint,
                // which SendRelayRequest and CheckRelayStatus prefix with the token's area domain.
                string path = $"ISAPI/System/IO/outputs/{identifier}/trigger";
                string statusPath = $"ISAPI/System/IO/outputs/{identifier}/status";

                // Send relay command
                if (SendRelayRequest(path, action))
                {
                    // A status other than exactly "active" or "inactive", such as a device
                    // statusString, clears state and becomes the error message. If the trigger
                    // itself fails, the reply keeps its default failure with state set to the
                    // action.
                    string status = CheckRelayStatus(statusPath);
                    if (status != "active" && status != "inactive")
                    {
                        response.state = "";
                        response.errorMessage = status;
                    }
                    else
                    {
                        response.errorCode = 0;
                        response.errorFlag = false;
                        response.response = "Relay Control request success";
                    }
                }

                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                // This also catches token, HTTP and XML parse exceptions from the helpers, so
                // their messages reach the caller.
                response.errorMessage = ex.Message;
                return JsonConvert.SerializeObject(response);
            }
        }

        /// <summary>
        /// Fetches a new token only when none is cached or IsTokenValid rejects it, blocking on the
        /// async fetch through Result. A fetched token replaces the cache only when it has an
        /// access token, and the return value checks whatever is cached afterwards.
        /// </summary>
        private bool GetTokenIfNeeded()
        {
            if (_token == null || !_token.IsTokenValid())
            {
                var tokenTask = GetTokenAndAreaDomain();
                if (tokenTask.Result != null && !string.IsNullOrEmpty(tokenTask.Result.AccessToken))
                {
                    _token = tokenTask.Result;
                }
            }
            return _token != null && !string.IsNullOrEmpty(_token.AccessToken);
        }

        /// <summary>
        /// Posts appKey and secretKey as JSON to the token URL, blocking on the send. It reads
        /// data.accessToken, data.areaDomain and errorCode from the body. A non-success status
        /// returns empty details, which GetTokenIfNeeded rejects. A missing property or an
        /// errorCode that is not a string throws, and Result surfaces this as an AggregateException
        /// inside Relay's catch.
        /// </summary>
        private async System.Threading.Tasks.Task<TokenDetails> GetTokenAndAreaDomain()
        {
            TokenDetails tokenDetails = new TokenDetails();

            dynamic requestBody = new ExpandoObject();
            requestBody.appKey = this.apiKey;
            requestBody.secretKey = this.secretToken;

            var content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(requestBody), System.Text.Encoding.UTF8, "application/json");

            var httpClient = new System.Net.Http.HttpClient();
            var response = httpClient.PostAsync(DorderixProConnectSDKConstants.TokenUrl, content).Result;

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(responseContent))
                {
                    var json = System.Text.Json.JsonDocument.Parse(responseContent);
                    tokenDetails.AccessToken = json.RootElement.GetProperty("data").GetProperty("accessToken").GetString();
                    tokenDetails.AreaDomain = json.RootElement.GetProperty("data").GetProperty("areaDomain").GetString();
                    tokenDetails.ErrorCode = json.RootElement.GetProperty("errorCode").GetString();
                }
            }
            else
            {
                Logger.Log($"Failed to get token with status code {response.StatusCode}", LogType.Error);
            }

            return tokenDetails;
        }

        /// <summary>
        /// Sends a PUT to the transparent gateway with the output-state XML, the device serial
        /// header and the bearer token. Only a 200 status counts as success.
        /// </summary>
        private bool SendRelayRequest(string path, string action)
        {
            string accessToken = _token.AccessToken;
            string areaDomain = _token.AreaDomain;
            // "Open" in any case maps to "high". Every other action, such as "close", maps to
            // "low".
            string payloadstate = action.ToLower() == "open" ? "high" : "low";
            string payload = CreateRelayPayload(payloadstate);

            var xmlDocument = new System.Xml.XmlDocument();
            // LoadXml checks that the payload is well-formed XML, and InnerXml is what gets sent.
            xmlDocument.LoadXml(payload);

            var content = new System.Net.Http.StringContent(xmlDocument.InnerXml, System.Text.Encoding.UTF8, "application/xml");
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-Devserial", srNo);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, areaDomain + "/api/hpcgw/v1/device/transparent/" + path)
            {
                Content = content
            };

            return httpClient.SendAsync(request).GetAwaiter().GetResult().StatusCode == System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// Reads the relay state with a GET carrying the same headers as the trigger. A 200 body is
        /// parsed for ioState and any other status for statusString, so the caller always gets a
        /// string back.
        /// </summary>
        private string CheckRelayStatus(string statusPath)
        {
            string accessToken = _token.AccessToken;
            string areaDomain = _token.AreaDomain;
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-Devserial", srNo);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, areaDomain + "/api/hpcgw/v1/device/transparent/" + statusPath);

            var response = httpClient.SendAsync(request).GetAwaiter().GetResult();

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var responseContent = response.Content.ReadAsStringAsync().Result;
                return ParseStatusResponse(responseContent);
            }
            else
            {
                var responseContent = response.Content.ReadAsStringAsync().Result;
                return ParseErrorStatusResponse(responseContent);
            }
        }

        /// <summary>
        /// Looks for ioState anywhere in the document under the namespace the device uses, and
        /// falls back to the error parser when it is absent. A body that is not XML makes LoadXml
        /// throw into Relay's catch.
        /// </summary>
        private string ParseStatusResponse(string responseContent)
        {
            var xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(responseContent);

            var nsManager = new System.Xml.XmlNamespaceManager(xmlDocument.NameTable);
            nsManager.AddNamespace("ns", "http://www.isapi.org/ver20/XMLSchema");

            var node = xmlDocument.SelectSingleNode("//ns:ioState", nsManager);

            if (node != null)
            {
                return node.InnerText;
            }
            else
            {
                return ParseErrorStatusResponse(responseContent);
            }
        }

        /// <summary>
        /// Returns the device's statusString when present, and otherwise the fixed text "Failed to
        /// get status", which Relay then reports as the error.
        /// </summary>
        private string ParseErrorStatusResponse(string responseContent)
        {
            var xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(responseContent);

            var nsManager = new System.Xml.XmlNamespaceManager(xmlDocument.NameTable);
            nsManager.AddNamespace("ns", "http://www.isapi.org/ver20/XMLSchema");

            var node = xmlDocument.SelectSingleNode("//ns:statusString", nsManager);

            if (node != null)
            {
                return node.InnerText;
            }
            else
            {
                return "Failed to get status";
            }
        }

        /// <summary>
        /// The argument is the output state ("high" or "low"), inserted by plain string
        /// concatenation.
        /// </summary>
        private string CreateRelayPayload(string identifier)
        {
            return "<IOPortData><outputState>" + identifier + "</outputState></IOPortData>";
        }



        /// <summary>
        /// Asks the device-info driver to discover with a null argument and serializes whatever it
        /// returns.
        /// </summary>
        public override string GetDeviceInfo()
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("GetDeviceInfo", null, CommonErrors.DeviceNotConnected, "", true);
                }

                var info = _deviceInfo.Discover(null);
                return JsonConvert.SerializeObject(info);
            }
            catch (Exception ex)
            {
                return BuildResponse("GetDeviceInfo", null, CommonErrors.GetDeviceInfoFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Exposes the SDK manager that the drivers were initialized with.
        /// </summary>
        public DorderixProConnectSDKManager GetSDKManager()
        {
            return _sdkManager;
        }

        /// <summary>
        /// Returns false only for a null or empty id. "Live_D1_3" splits to give "3" and
        /// "PlyBck_D1_2_99" gives "2". "D1_7_99" gives the text between the first two underscores,
        /// "7". Any id that matches no pattern, such as "D1_7" or "Live_X", is returned whole as
        /// the camera id.
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            if (string.IsNullOrEmpty(streamingID))
            {
                return false;
            }

            if (streamingID.Contains("_"))
            {

                if (streamingID.StartsWith("Live_") || streamingID.StartsWith("PlyBck_"))
                {
                    string[] parts = streamingID.Split('_');// Format: "Live_DEVICEID_CAMID_TIMESTAMP"
                    if (parts.Length >= 3)
                    {
                        camid = parts[2]; // Camera ID is at index 2
                        return true;
                    }
                }

                else
                {// Format: "DEVICEID_CAMID_TIMESTAMP"
                    int firstUnderscore = streamingID.IndexOf('_');
                    if (firstUnderscore >= 0)
                    {
                        int secondUnderscore = streamingID.IndexOf('_', firstUnderscore + 1);
                        if (secondUnderscore > firstUnderscore)
                        {
                            camid = streamingID.Substring(firstUnderscore + 1, secondUnderscore - firstUnderscore - 1);
                            return true;
                        }
                    }
                }
            }

            // If not a custom streamId format, assume the ID is the camid itself
            camid = streamingID;
            return true;
        }

        /// <summary>
        /// Builds the common JSON reply. For an application error with a mapped message M, camera
        /// "3" and detail "x", the message becomes "M for camera 3 : x". An error with no mapping
        /// and no detail becomes "LiveStream failed for camera 3". Non-error messages pass through
        /// unchanged.
        /// </summary>
        private string BuildResponse(string functionality, string cameraId = null, int errorCode = 0, string errorMessage = null, bool errorFlag = false, object additionalData = null, string socketUrl = null)
        {
            dynamic response = new ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.DeviceID = deviceId;

            string errorMsg = errorMessage;

            // If there's an application error code, get the message from mapping
            if (errorFlag && ErrorCodeMapping.IsApplicationError(errorCode))
            {
                errorMsg = ErrorCodeMapping.GetErrorMessage(errorCode);

                // If no specific message found, use generic message
                if (string.IsNullOrEmpty(errorMsg))
                {
                    errorMsg = !string.IsNullOrEmpty(cameraId) ? $"{functionality} failed for camera {cameraId}" : $"{functionality} failed";
                }
                else if (!string.IsNullOrEmpty(cameraId))
                {
                    // Add camera ID to the message if available
                    errorMsg += $" for camera {cameraId}";
                }

                // Append additional details if provided
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    errorMsg += $" : {errorMessage}";
                }
            }
            // If error but no message, generate one based on context
            else if (errorFlag && string.IsNullOrEmpty(errorMessage))
            {
                errorMsg = !string.IsNullOrEmpty(cameraId) ? $"{functionality} failed for camera {cameraId}" : $"{functionality} failed";
            }

            response.errorMessage = errorMsg;

            // additionalData goes into "response", and for errors without it the final message is
            // used, so clients always find text there on failure.
            if (additionalData != null)
            {
                response.response = additionalData;
            }
            else if (errorFlag && !string.IsNullOrEmpty(errorMsg))
            {
                response.response = errorMsg;
            }

            if (socketUrl != null)
            {
                response.socketUrl = socketUrl;
            }

            string resstr = JsonConvert.SerializeObject(response);
            // A reply that carries a socket URL is also posted to the callback URL. A failed post
            // is only written to the console, and the reply is still returned.
            if (socketUrl != null)
            {
                try
                {
                    PostMessage.SendPost(callbackUrl, resstr);

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to send to the callback url. " + ex.ToString());
                }
            }
            return resstr;
        }
        /// <summary>
        /// Simpler reply builder with no error-code mapping: the message goes straight into
        /// "response". Connect uses it on success, and when socketUrl is set it posts the reply to
        /// the callback URL the same way BuildResponse does.
        /// </summary>
        private string BuildResponseJson(string message, string socketUrl = null, bool errorFlag = false, int errorCode = 0)
        {
            dynamic response = new ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.response = message;
            response.DeviceID = deviceId;
            if (socketUrl != null)
            {
                response.socketUrl = socketUrl;

            }

            string resstr = JsonConvert.SerializeObject(response);
            if (socketUrl != null)
            {
                try
                {
                    PostMessage.SendPost(callbackUrl, resstr);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to send to the callback url. " + ex.ToString());
                }
            }
            return resstr;
        }

        /// <summary>
        /// Counts "Live_" ids as live, along with bare ids that contain no underscore at all. An id
        /// such as "D1_3_99" is neither live nor playback.
        /// </summary>
        private bool IsLiveStream(string streamingId)
        {
            return streamingId.StartsWith("Live_") || (!streamingId.StartsWith("PlyBck_") && !streamingId.Contains("_"));
        }

        private bool IsPlaybackStream(string streamingId)
        {
            return streamingId.StartsWith("PlyBck_");
        }

        /// <summary>
        /// On disposing, releases the connect driver and the SDK manager. The streaming, playback
        /// and audio drivers are disposed in Disconnect instead. The base Dispose runs in both
        /// cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connect?.Dispose();
                _sdkManager?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
