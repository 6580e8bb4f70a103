/*
 * Adapts one networked video device to the Device base class by turning query-string requests into
 * calls on eight per-feature driver objects. Several of these drivers are initialized with the
 * shared `_sdkManager`, and its GetLastError supplies the code and message whenever a driver call
 * reports failure. Connect must succeed before most operations run, because they first check
 * deviceConnectionState. Each started live or playback session is recorded in `_activeStreams`
 * under a streaming id whose format ("Live_{deviceId}_{camera}" or
 * "PlyBck_{deviceId}_{channel}_{ms}") is parsed again later by GetCamIdFromStreamingID,
 * IsLiveStream and IsPlaybackStream. Every request has a NameValueCollection overload that reads
 * and checks parameters and then delegates to a typed overload, which returns a JSON string built
 * by BuildResponse, BuildResponseJson or an inline object.
 */
using Newtonsoft.Json;
using Serilog.Context;
using Serilog.Core;
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using proxyServer.Common;
using proxyServer.Common.DriverInterfaces;
using proxyServer.HikvisionIntegration;
using proxyServer.HikvisionIntegration.Driver;
using proxyServer.HikvisionIntegration.Models;
using proxyServer.models;

namespace proxyServer
{
    /// <summary>
    /// One instance serves one device: it owns the SDK manager, the driver objects and the table of
    /// open streams, and it releases them in Disconnect and Dispose.
    /// </summary>
    public class hikvision : Device
    {
        /// <summary>
        /// One manager instance for the whole device; after a failed driver call, its GetLastError
        /// is read to fill the error response, so the reported error is whatever the most recent
        /// SDK call through it left behind.
        /// </summary>
        private readonly HikvisionSDKManager _sdkManager;
        /// <summary>
        /// Keyed by streaming id and holding both live and playback sessions; Disconnect stops
        /// every entry, while StopLiveStream and PlaybackControl remove single entries.
        /// </summary>
        private readonly IDictionary<string, StreamInfo> _activeStreams;

        // Driver instances
        private IConnectDevice _connect;
        private IPtz _ptz;
        private IAudio _audio;
        private IStreaming _streaming;
        private IPlayback _playback;
        private ISnapshot _snapshot;
        private IRecordingSearch _recordingSearch;
        private IDeviceInfo _deviceInfo;
        /// <summary>
        /// The dictionary and the SDK manager are created before InitializeDrivers runs, because
        /// that method passes the manager into the drivers' Initialize calls.
        /// </summary>
        public hikvision(NameValueCollection collection) : base(collection)
        {
            _activeStreams = new Dictionary<string, StreamInfo>();
            _sdkManager = new HikvisionSDKManager();
            InitializeDrivers();
        }

        /// <summary>
        /// All eight drivers are constructed with this device before any of them is initialized.
        /// The PTZ, audio, snapshot, recording-search and device-info drivers receive the shared
        /// manager, the connect driver is initialized without it, and streaming and playback get no
        /// Initialize call here.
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
            (_connect as ConnectDevice)?.Initialize();
            (_ptz as Ptz)?.Initialize(_sdkManager);
            (_audio as Audio)?.Initialize(_sdkManager);
            (_snapshot as Snapshot)?.Initialize(_sdkManager);
            (_recordingSearch as RecordingSearch)?.Initialize(_sdkManager);
            (_deviceInfo as DeviceInfo)?.Initialize(_sdkManager);
        }

        /// <summary>
        /// Checks the credentials, asks the connect driver to open the session, and sets both the
        /// ref status and deviceConnectionState to the outcome; every exit path returns a JSON
        /// string.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                int? port = null;
                // A missing or non-numeric SDK port leaves port null, and that null is passed on
                // to the connect driver as is.
                if (!string.IsNullOrEmpty(deviceSDKPort) && int.TryParse(deviceSDKPort, out int parsedPort))
                    port = parsedPort;

                // The IP, user and password are all required, while the port is optional; a
                // missing one is rejected before any SDK call is made.
                if (string.IsNullOrEmpty(deviceIP) || string.IsNullOrEmpty(deviceUser) || string.IsNullOrEmpty(devicePassword))
                {
                    Logger.Log("Invalid connection parameters", LogType.Error);
                    return BuildResponse("Connect", errorCode: CommonErrors.InvalidArguments, errorMessage: "", errorFlag: true);
                }

                // Surrounding whitespace is trimmed from each value before it reaches the driver.
                if (!_connect.Connect(
                    deviceIP.Trim(),
                    port,
                    deviceUser.Trim(),
                    devicePassword.Trim()
                    ))
                {
                    // The failure details come from the shared manager, so they describe the last
                    // SDK call made through it.
                    var error = _sdkManager.GetLastError();
                    status = false;
                    deviceConnectionState = false;
                    Logger.Log($"Connection failed: {error.ErrorMessage} (Code: {error.ErrorCode})", LogType.Error);

                    return BuildResponse("Connect", errorCode: error.ErrorCode, errorMessage: error.ErrorMessage, errorFlag: true);
                }

                status = true;
                deviceConnectionState = true;
                // The control socket URL points at the local server's port and carries the device
                // id so that later control messages can be routed back to this device.
                string socketUrl = $"ws://localhost:{BaseServer.port}/controls?id={deviceId}";

                Logger.Log($"Hikvision device {deviceId} connected successfully", LogType.Default);
                // Because a socket URL is passed, BuildResponseJson also posts this JSON to
                // callbackUrl. The user id from GetUserId appears as accountId only when it is
                // zero or greater, so a value of -1 leaves the field out.
                return BuildResponseJson("Device connected", socketUrl, false, 0, _sdkManager.GetUserId());
            }
            catch (Exception ex)
            {
                // An exception leaves the device marked as disconnected, just as a refused
                // connection does, and maps to ConnectionFailed with the exception text.
                status = false;
                deviceConnectionState = false;
                Logger.Log($"Connection failed for Hikvision device {deviceId}: {ex.Message}", LogType.Error);
                return BuildResponse("Connect", errorCode: CommonErrors.ConnectionFailed, errorMessage: ex.Message, errorFlag: true);
            }
        }
        /// <summary>
        /// Stops every tracked stream, tears down the drivers that carry media, and then closes the
        /// session. The outcome is reported only through the ref status, because the method always
        /// returns an empty string.
        /// </summary>
        public override string Disconnect(ref bool status)
        {
            try
            {
                Logger.Log($"Disconnecting Hikvision device {deviceId}", LogType.Default);

                // The loop runs over a copy of the values, so it never enumerates the dictionary
                // itself while streams are being stopped.
                foreach (var stream in new List<StreamInfo>(_activeStreams.Values))
                {
                    // Each stop has its own try, so one failing stream is logged and the remaining
                    // streams are still stopped.
                    try
                    {
                        // The IsLive flag stored at start time decides which driver owns the
                        // stream.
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
                // The table and the base class's viewer list are cleared only after every stop has
                // been attempted.
                _activeStreams.Clear();
                ClearLiveStreamViewers();

                (_streaming as Streaming)?.Dispose();
                (_playback as Playback)?.Dispose();
                (_audio as Audio)?.Dispose();
                // The session is closed last, after the streaming, playback and audio drivers have
                // been disposed.
                _connect?.Disconnect();

                status = true;
                deviceConnectionState = false;
                Logger.Log($"Hikvision device {deviceId} disconnected successfully", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to disconnect Hikvision device {deviceId}: {ex.Message}", LogType.Error);
                status = false;
            }
            return "";
        }
        /// <summary>
        /// A request without streamingid starts a stream, and a request with one stops that stream.
        /// The camera id may arrive as "cameraid" or as "camid".
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            var camId = queryString["cameraid"] ?? queryString["camid"];
            var streamingId = queryString["streamingid"];
            var port = queryString["port"];

            if (string.IsNullOrEmpty(camId))
            {
                // A missing camera id is rejected even when the request is a stop.
                return BuildResponse("Live", camId, CommonErrors.InvalidArguments, "", true);
            }

            bool play = (streamingId == null);

            int startPort = 0;
            int endPort = 0;
            // When stopping, the value of the "port" query key rather than the camera id is passed
            // as the identifier; the port range is always 0 to 0 and the media type is always RAW.
            return LiveStream(play ? camId : port, play, streamingId, startPort, endPort, StreamingMediaType.RAW, true);
        }

        /// <summary>
        /// Refuses the request if the device is not connected or no streaming driver exists, and
        /// otherwise dispatches to StartLiveStream or StopLiveStream; any exception becomes
        /// StreamOperationFailed.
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
                return play ? StartLiveStream(cameraIdentifier, streamingMediaType) : StopLiveStream(cameraIdentifier, streamingid);
            }
            catch (Exception ex)
            {
                Logger.Log($"LiveStream error: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraIdentifier, CommonErrors.StreamOperationFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Reuses an active live stream for the camera if one exists; otherwise it starts one,
        /// creates its queue, starts viewers and records it in `_activeStreams`.
        /// </summary>
        private string StartLiveStream(string cameraId, StreamingMediaType streamingMediaType)
        {
            try
            {
                // The id depends only on the device and the camera, so a camera has at most one
                // live id; for example, device "d1" and camera "3" give "Live_d1_3".
                string liveStreamId = $"Live_{deviceId}_{cameraId}";
                // An entry is reused only while the streaming driver still reports it as active. A
                // stale entry falls through and is restarted under the same id, and its record is
                // overwritten below.
                var existingStream = _activeStreams.Values.FirstOrDefault(s => s.CameraId == cameraId && s.IsLive && _streaming.IsActive(s.StreamId));
                if (existingStream != null)
                {
                    Logger.Log($"Sharing existing live stream {existingStream.StreamId}", LogType.Default);
                    // The base-class ShareLiveStream is called before responding, and the response
                    // carries isExistingStream = true.
                    ShareLiveStream(existingStream.StreamId);
                    return CreateLiveStreamResponse(existingStream.StreamId, cameraId, streamingMediaType, true);
                }

                string streamId = liveStreamId;
                // On failure, nothing is queued or recorded, and the error code comes from the SDK
                // manager.
                if (!_streaming.Start(cameraId, streamId, true))
                {
                    var error = _sdkManager.GetLastError();
                    return BuildResponse("LiveStream", cameraId, error.ErrorCode, $"Failed to start streaming for camera {cameraId}", true);
                }

                // The queue is created only if none exists yet for this id, so a restarted stream
                // keeps its existing queue.
                if (!streamingQueues.ContainsKey(streamId))
                {
                    AddQueue(streamId);
                }
                StartLiveStreamViewers(streamId);

                // The indexer assignment replaces any earlier entry with the same id instead of
                // throwing.
                _activeStreams[streamId] = new StreamInfo
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    IsLive = true,
                    CreatedAt = DateTime.UtcNow
                };

                int tcpPort = _streaming.GetPortDetails(streamId)?.TCPPort ?? 0;
                Logger.Log($"Live stream started for camera {cameraId}, stream ID: {streamId}, port: {tcpPort}", LogType.Default);
                return CreateLiveStreamResponse(streamId, cameraId, streamingMediaType, false);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraId, CommonErrors.FailedToStartStream, ex.Message, true);
            }
        }

        /// <summary>
        /// Picks the stream id, lets the base class decide whether the stream is still shared, and
        /// otherwise stops it through the driver that matches its id prefix, then removes its
        /// entry, talk session and queue.
        /// </summary>
        private string StopLiveStream(string cameraId, string streamingid)
        {
            try
            {
                string streamId = null;
                if (!string.IsNullOrEmpty(streamingid))
                {
                    streamId = streamingid;
                }
                else
                {
                    // Without an explicit id, the first entry whose CameraId matches is used, and
                    // it may be a live or a playback entry.
                    streamId = _activeStreams.Values.FirstOrDefault(s => s.CameraId == cameraId)?.StreamId;
                }

                if (!string.IsNullOrEmpty(streamId))
                {
                    // When ReleaseLiveStream returns true, success is reported without stopping
                    // the stream or removing its entry.
                    if (ReleaseLiveStream(streamId))
                    {
                        return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}", false);
                    }
                    // The driver is chosen from the id text: "Live_d1_3" goes to streaming,
                    // "PlyBck_..." goes to playback, and an id such as "a_b" matches neither, so
                    // no driver stop runs but the cleanup below still happens.
                    if (IsLiveStream(streamId))
                    {
                        _streaming?.Stop(streamId);
                    }
                    else if (IsPlaybackStream(streamId))
                    {
                        _playback?.Stop(streamId);
                    }
                    _activeStreams.Remove(streamId);
                    // The talk session is stopped using the identifier this method received, which
                    // on the query-string path is the "port" value.
                    _audio.StopTalk(cameraId);
                    RemoveQueue(streamId);
                    return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}", false);
                }
                // Reached when neither the request nor the table yields an id.
                return BuildResponse("LiveStream", cameraId, CommonErrors.NoActiveStreamFound, "", true);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping stream: {ex.Message}", LogType.Error);
                return BuildResponse("LiveStream", cameraId, CommonErrors.StreamStopError, ex.Message, true);
            }
        }

        /// <summary>
        /// Builds the success JSON for a live stream, with the same fields for a new stream and a
        /// shared one apart from isExistingStream.
        /// </summary>
        private string CreateLiveStreamResponse(string streamingId, string cameraIdentifier, StreamingMediaType streamingMediaType, bool isExistingStream)
        {
            // The TCP port comes from the streaming driver's port details, and falls back to 0
            // when none exist for this id.
            int tcpPort = _streaming.GetPortDetails(streamingId)?.TCPPort ?? 0;
            dynamic response = new ExpandoObject();
            response.errorCode = 0;
            // The port field carries the streaming id, not a number; the numeric port is in
            // tcpPort.
            response.port = streamingId;
            response.pid = currentProcess.Id;
            response.streamingid = streamingId;
            response.controlPort = $"ws://localhost:{BaseServer.port}/controls";
            response.tcpPort = tcpPort;
            // The rtsp field is a plain tcp URL on the loopback address, built from the same port.
            response.rtsp = $"tcp://127.0.0.1:{tcpPort}";
            response.streamingmediatype = streamingMediaType.ToString();
            response.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={streamingId}";
            // The flag is added only for a shared stream, so for a new stream it is absent rather
            // than false.
            if (isExistingStream)
            {
                response.isExistingStream = true;
            }
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Requires a camera id (from "cameraid" or "camid") and a start time; the end time and
        /// recordType are optional.
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            try
            {
                var camId = queryString["cameraid"] ?? queryString["camid"];
                var startTime = queryString["starttime"];
                var endTime = queryString["endtime"];
                var recordType = queryString["recordType"];

                if (string.IsNullOrEmpty(camId) || string.IsNullOrEmpty(startTime))
                {
                    return BuildResponse("Playback", camId, CommonErrors.InvalidArguments, "", true);
                }
                // The media type is always RAW, and recordType is read but not forwarded. A
                // non-numeric time throws in the typed overload and is caught here as
                // FailedToStartPlayback.
                return Playback(camId, startTime, endTime, recordType, StreamingMediaType.RAW);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return BuildResponse("Playback", "", CommonErrors.FailedToStartPlayback, ex.Message, true);
            }
        }

        /// <summary>
        /// Converts the caller's one-based camera number and the millisecond times, starts playback
        /// under a fresh id, records it, and returns connection details. This overload has no try
        /// of its own.
        /// </summary>
        public string Playback(string cameraId, string startTime, string endTime, string recordType, StreamingMediaType streamingMediaType)
        {
            // Only positive integers are accepted, so "0", "-1" and "abc" all return
            // InvalidCameraId.
            if (!int.TryParse(cameraId, out int channel) || channel <= 0)
            {
                return BuildResponse("Playback", cameraId, CommonErrors.InvalidCameraId, "", true);
            }
            // The driver works with zero-based channels, so camera "3" becomes channel 2.
            channel--;

            // The millisecond timestamp makes each request's id distinct even for the same
            // channel, for example "PlyBck_d1_2_" followed by the current Unix milliseconds.
            string playbackId = $"PlyBck_{deviceId}_{channel}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // Times are Unix epoch milliseconds, and they are converted to UTC.
            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).UtcDateTime;
            // Without an end time, the window is five minutes from the start.
            DateTime end = string.IsNullOrEmpty(endTime)
                ? start.AddMinutes(5)
                : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).UtcDateTime;

            // A missing playback driver makes the null-conditional call yield null, which `??
            // false` turns into the failure path.
            if (!(_playback?.Start(channel.ToString(), start, end, playbackId) ?? false))
            {
                var error = _sdkManager.GetLastError();
                return BuildResponse("Playback", cameraId, error.ErrorCode, $"Failed to start playback: {error.ErrorMessage}", true);
            }

            // The entry keeps the caller's one-based camera id, while the id string and the socket
            // URL below use the zero-based channel.
            _activeStreams[playbackId] = new StreamInfo
            {
                StreamId = playbackId,
                CameraId = cameraId,
                IsLive = false,
                CreatedAt = DateTime.UtcNow
            };

            int tcpPort = _playback?.GetPortDetails(playbackId)?.TCPPort ?? 0;
            Logger.Log($"Playback started for camera {channel}, ID: {playbackId}, port: {tcpPort}", LogType.Default);
            // Unlike the live response, this object also carries DeviceID and a text message, and
            // it always reports RAW regardless of the parameter.
            return JsonConvert.SerializeObject(new
            {
                errorCode = 0,
                response = "Playback started successfully",
                DeviceID = deviceId,
                port = playbackId,
                pid = currentProcess.Id,
                streamingid = playbackId,
                controlPort = $"ws://localhost:{BaseServer.port}/controls",
                tcpPort = tcpPort,
                rtsp = $"tcp://127.0.0.1:{tcpPort}",
                streamingmediatype = StreamingMediaType.RAW.ToString(),
                socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={channel}&streamingid={playbackId}"
            });
        }

        /// <summary>
        /// Requires a stream id, a camera (taken from "channel", then "cameraid", then "camid") and
        /// a flag; options defaults to an empty string.
        /// </summary>
        public override string PlaybackControl(NameValueCollection queryString)
        {
            var playbackId = queryString["streamid"];
            var camId = queryString["channel"] ?? queryString["cameraid"] ?? queryString["camid"];
            var flag = queryString["flag"];
            var options = queryString["options"] ?? "";

            if (string.IsNullOrEmpty(playbackId) || string.IsNullOrEmpty(camId) || string.IsNullOrEmpty(flag))
            {
                return BuildResponse("PlaybackControl", camId, CommonErrors.InvalidArguments, "", true);
            }
            // The flag text is converted with int.Parse before delegating.
            return PlaybackControl(playbackId, camId, int.Parse(flag), options);
        }

        /// <summary>
        /// Handles only the stop command while the device is connected; any other flag returns
        /// InvalidPlaybackControlFlag.
        /// </summary>
        public override string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.DeviceNotConnected, "", true);
                }
                // Flag 2 stops the stream and removes its entry, whether or not the entry existed.
                if (flag == 2)
                {
                    _playback?.Stop(playbackId);
                    _activeStreams.Remove(playbackId);
                    Logger.Log($"Playback stopped and removed from active streams: {playbackId}", LogType.Default);
                    return BuildResponse("PlaybackControl", cameraIdentifier, 0, "Playback stopped successfully", false);
                }
                return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.InvalidPlaybackControlFlag, "", true);
            }
            catch (Exception ex)
            {
                Logger.Log($"Playback control error: {ex.Message}", LogType.Error);
                return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.PlaybackOperationFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Only the "camid" key identifies the camera here. momentSpeed falls back to 2 when it is
        /// missing or is not an unsigned integer, for example "fast" or "-1".
        /// </summary>
        public override string ptzControl(NameValueCollection queryString)
        {
            uint momentSpeed;
            var camId = queryString["camid"];
            var action = queryString["action"];
            var preset = queryString["preset"];
            if (!uint.TryParse(queryString["momentSpeed"], out momentSpeed))
            {
                momentSpeed = 2u;
            }
            if (camId != null)
            {
                return ptzControl(camId, action, preset, momentSpeed);
            }
            return BuildResponse("PTZ", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// A non-empty action drives movement or zoom; otherwise the request is treated as a preset
        /// jump. Either kind fails with the SDK manager's last error when the driver returns false.
        /// </summary>
        public string ptzControl(string cameraIdentifier, string action, string preset, uint momentSpeed)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("PTZ", cameraIdentifier, CommonErrors.DeviceNotConnected, "", true);
                }

                string requestType = !string.IsNullOrEmpty(action) ? "ptz" : "preset";
                if (requestType == "ptz")
                {
                    bool result = false;
                    // Each direction letter maps to a fixed direction code for Move (U to 0, D to
                    // 1, L to 2, R to 3), and the speed is passed through as an int.
                    switch (action)
                    {
                        case "L":
                            result = _ptz.Move(cameraIdentifier, 2, (int)momentSpeed);
                            break;
                        case "L_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        case "R":
                            result = _ptz.Move(cameraIdentifier, 3, (int)momentSpeed);
                            break;
                        case "R_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        case "U":
                            result = _ptz.Move(cameraIdentifier, 0, (int)momentSpeed);
                            break;
                        case "U_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        case "D":
                            result = _ptz.Move(cameraIdentifier, 1, (int)momentSpeed);
                            break;
                        case "D_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        // "%2B" is the percent-encoded form of "+", so a zoom action that arrives
                        // still encoded is accepted in the same way.
                        case "Z+":
                        case "Z%2B":
                            result = _ptz.ZoomIn(cameraIdentifier, (int)momentSpeed);
                            break;
                        case "Z+_STOP":
                        case "Z%2B_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        case "Z-":
                            result = _ptz.ZoomOut(cameraIdentifier, (int)momentSpeed);
                            break;
                        case "Z-_STOP":
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                        // Every _STOP action, and also any action not listed here, issues a plain
                        // Stop.
                        default:
                            result = _ptz.Stop(cameraIdentifier);
                            break;
                    }
                    if (!result)
                    {
                        var error = _sdkManager.GetLastError();
                        return BuildResponse("PTZ", cameraIdentifier, error.ErrorCode, $"PTZ request failed: {error.ErrorMessage}", true);
                    }
                }
                else if (requestType == "preset" && !_ptz.GoToPreset(cameraIdentifier, Convert.ToInt32(preset)))
                {
                    // Reached only when action is empty. Convert.ToInt32 turns a missing preset
                    // into 0, while a non-numeric one throws and ends in PtzControlFailed.
                    var error = _sdkManager.GetLastError();
                    return BuildResponse("Preset", cameraIdentifier, error.ErrorCode, $"Preset request failed: {error.ErrorMessage}", true);
                }
                // Success is labelled "PTZ" for both movement and preset requests.
                return BuildResponse("PTZ", cameraIdentifier, 0, "", false);
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ control error: {ex.Message}", LogType.Error);
                return BuildResponse("PTZ", cameraIdentifier, CommonErrors.PtzControlFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Works out on or off, the channel and the cloud-only mode from the query, then delegates.
        /// Both streamingid and identifier must be present.
        /// </summary>
        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            bool state = false;
            var streamingId = queryString["streamingid"];
            var cameraNumber = queryString["cameraNumber"];
            var identifier = queryString["identifier"];
            var action = queryString["action"];
            var audioChannelId = queryString["audioChannelId"];
            // Only the exact text "True" enables cloud-only mode, so "true" or "1" leave it off.
            bool isCloudOnly = queryString["isCloudOnly"] == "True";

            // The camera number is overwritten with the value parsed from the streaming id; for
            // "Live_d1_4" it becomes "4", and any cameraNumber sent in the query is replaced.
            if (!GetCamIdFromStreamingID(streamingId, ref cameraNumber))
            {
                Logger.Log($"Failed to get cameraId from streamId: {streamingId}", LogType.Warning);
            }
            // Any action other than "0", including a missing one, means start.
            if (action != "0")
            {
                state = true;
            }
            // audioChannelId overrides the camera number only when starting; stopping always uses
            // the camera number.
            string channel = !string.IsNullOrEmpty(audioChannelId) && state ? audioChannelId : cameraNumber;
            if (streamingId != null && identifier != null)
            {
                return AudioAnnoucementControl(streamingId, identifier, int.Parse(channel), state, isCloudOnly);
            }
            return BuildResponse("Audio", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// Starts either a mic-only session or a two-way talk session, or stops talk, and reports
        /// the SDK manager's last error if the driver returns false.
        /// </summary>
        public string AudioAnnoucementControl(string streamingId, string identifier, int channelNo, bool state, bool isCloudOnly)
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("Audio", channelNo.ToString(), CommonErrors.DeviceNotConnected, "", true);
                }

                if (state)
                {
                    // Cloud-only mode opens the microphone with OpenMic instead of starting a talk
                    // session; both calls receive the streaming id.
                    bool started = isCloudOnly
                        ? _audio.OpenMic(channelNo.ToString(), streamingId)
                        : _audio.StartTalk(channelNo.ToString(), streamingId);
                    if (!started)
                    {
                        var error = _sdkManager.GetLastError();
                        return BuildResponse("Audio", channelNo.ToString(), error.ErrorCode, $"Audio Init failed: {error.ErrorMessage}", true);
                    }
                }
                else if (!_audio.StopTalk(channelNo.ToString()))
                {
                    // The stop path always calls StopTalk, whichever of the two start modes was
                    // used.
                    var error = _sdkManager.GetLastError();
                    return BuildResponse("Audio", channelNo.ToString(), error.ErrorCode, $"Audio Stop failed: {error.ErrorMessage}", true);
                }

                // A successful call returns only {"response":0}, without the errorFlag and
                // DeviceID fields that BuildResponse adds.
                dynamic response = new ExpandoObject();
                response.response = 0;
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                Logger.Log($"Audio control error: {ex.Message}", LogType.Error);
                return BuildResponse("Audio", channelNo.ToString(), CommonErrors.AudioControlFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Forwards one chunk of voice data to the audio driver under the camera id parsed from the
        /// streaming id. It returns false when the driver is missing or throws.
        /// </summary>
        public override bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            try
            {
                string camId = null;
                // The camera id is the same value AudioAnnoucementControl used to open the
                // session, because both derive it from the streaming id.
                if (GetCamIdFromStreamingID(streamingId, ref camId))
                {
                    return _audio?.SendAudio(camId, data) ?? false;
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
        /// Requires "camid" and "starttime"; an absent end time is passed on as null.
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            try
            {
                var camId = queryString["camid"];
                var startTime = queryString["starttime"];
                var endTime = queryString["endtime"];
                if (camId != null && startTime != null)
                {
                    return ClipList(camId, startTime, endTime);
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
        /// Lists recordings for a camera over a window given in Unix milliseconds and converted to
        /// UTC.
        /// </summary>
        public override string ClipList(string cameraIdentifier, string startTime, string endTime)
        {
            try
            {
                DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).UtcDateTime;
                // Without an end time the window is six hours long, for example a start of 0 ms
                // gives an end of 21,600,000 ms.
                DateTime end = string.IsNullOrEmpty(endTime)
                    ? start.AddHours(6)
                    : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).UtcDateTime;

                // Along with the camera and window, the device's id, IP and RTSP port are passed
                // to the search driver.
                var clips = _recordingSearch?.GetRecordings(cameraIdentifier, start, end, deviceId, deviceIP, deviceRtspPort);
                if (clips != null && clips.Count > 0)
                {
                    return BuildResponse("ClipList", cameraIdentifier, 0, "", false, JsonConvert.SerializeObject(clips));
                }
                // The list is serialized even on failure, so an empty list arrives as "[]" and a
                // null result as "null"; either string, rather than the error message, then fills
                // the response field.
                return BuildResponse("ClipList", cameraIdentifier, CommonErrors.ClipListFailed, "", true, JsonConvert.SerializeObject(clips));
            }
            catch (Exception ex)
            {
                Logger.Log($"ClipList error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipList", cameraIdentifier, CommonErrors.ClipListFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// The camera is read from "cameraid" here, unlike "camid" for ClipList; when no path is
        /// given, a fixed default download folder is used.
        /// </summary>
        public override string ClipDownload(NameValueCollection queryString)
        {
            var camId = queryString["cameraid"];
            var startTime = queryString["starttime"];
            var endTime = queryString["endtime"];
            var eventId = queryString["eventid"];
            var path = queryString["path"];
            if (path == null)
            {
                path = "C:\\nxg\\clips\\";
            }
            if (camId != null && startTime != null)
            {
                return ClipDownload(camId, startTime, endTime, eventId, path);
            }
            return BuildResponse("ClipDownload", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// Downloads recordings in a time window to a folder, and returns the driver's own result
        /// string unchanged when it is not empty.
        /// </summary>
        public override string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath)
        {
            try
            {
                // Unlike ClipList, the times are converted to the machine's local time before they
                // reach the driver.
                DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).LocalDateTime;
                // Without an end time the download covers six hours from the start, as ClipList does.
                DateTime end = string.IsNullOrEmpty(endTime)
                    ? start.AddHours(6)
                    : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).LocalDateTime;
                // A missing recording-search driver yields null, which falls into the
                // DownloadFailed branch below.
                string result = _recordingSearch?.DownloadClip(cameraIdentifier, start, end, eventId, downloadPath, deviceId);
                if (string.IsNullOrEmpty(result))
                {
                    return BuildResponse("ClipDownload", cameraIdentifier, CommonErrors.DownloadFailed, "", true);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"ClipDownload error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipDownload", cameraIdentifier, CommonErrors.DownloadFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Requires "cameraid"; the optional "time" value is passed through unchanged.
        /// </summary>
        public override string Snapshot(NameValueCollection queryString)
        {
            try
            {
                var camId = queryString["cameraid"];
                var time = queryString["time"];
                if (!string.IsNullOrEmpty(camId))
                {
                    return Snapshot(camId, time);
                }
                return BuildResponse("Snapshot", null, CommonErrors.InvalidArguments, "", true);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", null, CommonErrors.SnapshotFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Fetches a live image from the snapshot driver and returns it as Base64 inside a success
        /// JSON.
        /// </summary>
        public override string Snapshot(string cameraIdentifier, string time = "")
        {
            try
            {
                // A null and an empty byte array are treated alike as failure, and both take their
                // details from the SDK manager.
                byte[] image = _snapshot?.GetLive(cameraIdentifier);
                if (image == null || image.Length == 0)
                {
                    var error = _sdkManager.GetLastError();
                    return BuildResponse("Snapshot", cameraIdentifier, error.ErrorCode, $"No image available : {error.ErrorMessage}", true);
                }

                dynamic response = new ExpandoObject();
                response.errorCode = 0;
                response.status = "Success";
                response.statusCode = 200;
                // The image bytes are sent as a Base64 string in the response field.
                response.response = Convert.ToBase64String(image);
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", cameraIdentifier, CommonErrors.SnapshotFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Only "camid" is read, and the request is answered with the preset list.
        /// </summary>
        public override string GetConfig(NameValueCollection queryString)
        {
            var camId = queryString["camid"];
            if (camId != null)
            {
                return GetPreset(camId);
            }
            return BuildResponse("GetConfig", null, CommonErrors.InvalidArguments, "", true);
        }

        /// <summary>
        /// The preset list is fixed: the ten names "Preset 1" to "Preset 10", the same for every
        /// camera and without any SDK call.
        /// </summary>
        public string GetPreset(string cameraIdentifier)
        {
            string[] presets = new string[]
            {
                "Preset 1", "Preset 2", "Preset 3", "Preset 4", "Preset 5",
                "Preset 6", "Preset 7", "Preset 8", "Preset 9", "Preset 10"
            };
            dynamic response = new ExpandoObject();
            response.errorCode = 0;
            response.data = "Success";
            response.message1 = presets;
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Available only while connected. The SDK manager's device data goes through the
        /// device-info driver's Discover, and that result is serialized as the response.
        /// </summary>
        public override string GetDeviceInfo()
        {
            try
            {
                if (!deviceConnectionState)
                {
                    return BuildResponse("GetDeviceInfo", null, CommonErrors.DeviceNotConnected, "", true);
                }
                return JsonConvert.SerializeObject(_deviceInfo.Discover(_sdkManager.GetDeviceInfo()));
            }
            catch (Exception ex)
            {
                return BuildResponse("GetDeviceInfo", null, CommonErrors.GetDeviceInfoFailed, ex.Message, true);
            }
        }

        /// <summary>
        /// Returns the same manager instance that the drivers were initialized with.
        /// </summary>
        public HikvisionSDKManager GetSDKManager()
        {
            return _sdkManager;
        }

        /// <summary>
        /// Extracts the camera part from a streaming id and returns true in every case. When
        /// nothing can be extracted, camid is set to the whole id.
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            if (!string.IsNullOrEmpty(streamingID) && streamingID.Contains("_"))
            {
                // For ids built in this class, the third underscore-separated part is the camera
                // or channel, provided the device id contains no underscore; for example
                // "Live_d1_3" gives "3".
                if (streamingID.StartsWith("Live_") || streamingID.StartsWith("PlyBck_"))
                {
                    string[] parts = streamingID.Split('_');
                    // An id such as "Live_d1" has only two parts, so it skips this branch and ends
                    // at the fallback below.
                    if (parts.Length >= 3)
                    {
                        camid = parts[2];
                        return true;
                    }
                }
                else
                {
                    // Other ids use the text between their first two underscores; for example
                    // "x_5_y" gives "5", while "a_b" has no second underscore, so IndexOf returns
                    // -1 and the fallback applies.
                    int firstIndex = streamingID.IndexOf('_');
                    int secondIndex = streamingID.IndexOf('_', firstIndex + 1);
                    if (secondIndex > firstIndex)
                    {
                        camid = streamingID.Substring(firstIndex + 1, secondIndex - firstIndex - 1);
                        return true;
                    }
                }
            }
            // The fallback also covers null, empty and underscore-free ids, so for example "abc"
            // yields camid "abc".
            camid = streamingID;
            return true;
        }

        /// <summary>
        /// Builds the standard response JSON with errorFlag, errorCode, DeviceID and errorMessage,
        /// plus response and socketUrl when they apply. It posts the JSON to callbackUrl only when
        /// a socket URL is given.
        /// </summary>
        private string BuildResponse(string functionality, string cameraId = null, int errorCode = 0, string errorMessage = null, bool errorFlag = false, object additionalData = null, string socketUrl = null)
        {
            dynamic response = new ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.DeviceID = deviceId;

            string message = errorMessage;
            // A supplied message is always used unchanged. For an application error code with no
            // message, the mapped text is used with the camera appended, for example "X for camera
            // 3", or "Live failed for camera 3" when the mapping gives nothing.
            if (string.IsNullOrEmpty(errorMessage) && errorFlag && ErrorCodeMapping.IsApplicationError(errorCode))
            {
                message = ErrorCodeMapping.GetErrorMessage(errorCode);
                if (string.IsNullOrEmpty(message))
                {
                    message = !string.IsNullOrEmpty(cameraId)
                        ? $"{functionality} failed for camera {cameraId}"
                        : $"{functionality} failed";
                }
                else if (!string.IsNullOrEmpty(cameraId))
                {
                    message = $"{message} for camera {cameraId}";
                }
            }
            else if (string.IsNullOrEmpty(errorMessage) && errorFlag)
            {
                // Other error codes without a message get the generic "{functionality} failed"
                // text, with the camera added when one is known.
                message = !string.IsNullOrEmpty(cameraId)
                    ? $"{functionality} failed for camera {cameraId}"
                    : $"{functionality} failed";
            }
            response.errorMessage = message;

            // Extra data takes precedence; otherwise only error responses repeat the message in
            // the response field, so a success without data has no response field.
            if (additionalData != null)
            {
                response.response = additionalData;
            }
            else if (errorFlag && !string.IsNullOrEmpty(message))
            {
                response.response = message;
            }

            if (socketUrl != null)
            {
                response.socketUrl = socketUrl;
            }

            string json = JsonConvert.SerializeObject(response);
            // A failed callback post is written to the console, and the JSON is still returned.
            if (socketUrl != null)
            {
                try
                {
                    PostMessage.SendPost(callbackUrl, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to send to the callback url. " + ex.ToString());
                }
            }
            return json;
        }

        /// <summary>
        /// Used for the connect success: the given object becomes the response field, and an
        /// optional socket URL triggers the same callback post as in BuildResponse.
        /// </summary>
        private string BuildResponseJson(object message, string socketUrl = null, bool errorFlag = false, int errorCode = 0, int userId = -1)
        {
            dynamic response = new ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.response = message;
            response.DeviceID = deviceId;
            // Negative user ids, including the default -1, leave accountId out.
            if (userId >= 0)
            {
                response.accountId = userId;
            }
            if (socketUrl != null)
            {
                response.socketUrl = socketUrl;
            }

            string json = JsonConvert.SerializeObject(response);
            if (socketUrl != null)
            {
                try
                {
                    PostMessage.SendPost(callbackUrl, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to send to the callback url. " + ex.ToString());
                }
            }
            return json;
        }

        /// <summary>
        /// An id with neither prefix counts as live only if it has no underscore, so "abc" is live
        /// and "a_b" is neither live nor playback.
        /// </summary>
        private bool IsLiveStream(string streamingId)
        {
            return streamingId.StartsWith("Live_") || (!streamingId.StartsWith("PlyBck_") && !streamingId.Contains("_"));
        }

        /// <summary>
        /// Only the "PlyBck_" prefix marks a playback stream.
        /// </summary>
        private bool IsPlaybackStream(string streamingId)
        {
            return streamingId.StartsWith("PlyBck_");
        }

        /// <summary>
        /// On explicit disposal, only the connect driver and the SDK manager are released here; the
        /// streaming, playback and audio drivers are disposed in Disconnect.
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
