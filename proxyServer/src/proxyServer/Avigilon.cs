/*
 * Adapts one Avigilon NVR connection to the proxy's generic Device API: query-string values come
 * in, are checked and mapped to camera keys, and are passed to per-capability drivers for PTZ,
 * audio, live streaming, playback, snapshots, recording search, events and device info, with most
 * results returned as JSON strings. Camera numbers are resolved through _sensorsMap, which the
 * constructor's sensorList fills and which is extended on demand from the SDK manager's camera map
 * when a request carries an external sensor id. Active live and playback streams are tracked in
 * _videoStreamMap so they can be reused, pruned by SocketStatus and stopped on Disconnect. Connect
 * must succeed before streaming, playback control and event calls, which check
 * deviceConnectionState or _connectedNVR, and every response built through BuildResponse is also
 * posted to callbackUrl.
 */
using AvigilonDotNet;
using proxyServer.AvigilonIntegration;
using proxyServer.AvigilonIntegration.Driver;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.Common;
using proxyServer.Common.DriverInterfaces;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace proxyServer
{
    /// <summary>
    /// Members such as deviceId, deviceIP, the credentials, callbackUrl, eventPushUrl,
    /// deviceConnectionState and the live-viewer helpers are not declared here and come from the
    /// inherited Device chain.
    /// </summary>
    public class Avigilon : Device
    {
        /// <summary>
        /// Exposes the SDK-side camera and digital-output maps, the current NVR and the last SDK
        /// error that BuildResponse merges into failure responses.
        /// </summary>
        private readonly SDKManager _sdkManager;
        /// <summary>
        /// Outer key is a device identifier and inner key an integer camera key; the value is the
        /// camera string that drivers receive as cameraUuid. Live streaming, PlaybackControl, PTZ
        /// and audio use the camera number as sent as the key, while Playback and ClipList use the
        /// number minus one.
        /// </summary>
        private readonly IDictionary<string, IDictionary<int, string>> _sensorsMap;
        /// <summary>
        /// Keyed by the per-request stream identifier built in AudioAnnoucementControl; Disconnect
        /// empties it.
        /// </summary>
        private readonly IDictionary<string, AudioSession> _audioSessions;
        /// <summary>
        /// Maps a camera value (live streams) or a "cameraValue_startTime" key (playback) to a
        /// streaming id. Each key holds one id, so a new stream stored under the same key replaces
        /// the old entry.
        /// </summary>
        private readonly IDictionary<string, string> _videoStreamMap;
        /// <summary>
        /// Connection and login helper, built with a null argument and disposed in Dispose.
        /// </summary>
        private readonly IConnectDevice _connect;
        /// <summary>
        /// Set by Connect from the SDK manager and cleared by Disconnect; GetDeviceInfo and PTZ
        /// setup read it.
        /// </summary>
        private INvr _connectedNVR;

        /// <summary>
        /// Drivers are held through their interfaces; several paths type-test for the concrete
        /// Avigilon classes to call MoveToRectangle, StartTalk, OpenMicrophone, Subscribe and
        /// similar members, and report failure when the test does not match.
        /// </summary>
        private IPtz         _ptz;
        private IAudio       _audio;
        private IStreaming   _streaming;
        private IPlayback    _playback;
        private ISnapshot    _snapshot;
        private IRecordingSearch _recordingSearch;
        private IEventSubscription _events;
        private IDeviceInfo  _deviceInfo;

        /// <summary>
        /// Order matters: the maps exist before InitializeSensorsMap writes to _sensorsMap, and
        /// _sdkManager exists before InitializeDrivers hands it the audio driver. No connection is
        /// made here; Connect does that.
        /// </summary>
        public Avigilon(NameValueCollection collection) : base(collection)
        {
            _sensorsMap           = new Dictionary<string, IDictionary<int, string>>();
            _audioSessions        = new Dictionary<string, AudioSession>();
            _videoStreamMap       = new Dictionary<string, string>();
            _sdkManager           = new SDKManager();
            _connect              = new ConnectDevice(null);
            InitializeSensorsMap(collection);
            InitializeDrivers();
        }
        #region 3. Initialization

        /// 3.0  InitializeSensorsMap
        public void InitializeSensorsMap(NameValueCollection collection)
        {
            // identifier becomes the outer key; any old entry for it is removed first, so a
            // repeated call replaces the camera list instead of merging into it.
            string deviceIdentifier = collection.Get("identifier");
            string sensorList       = collection.Get("sensorList");
            if (_sensorsMap.ContainsKey(deviceIdentifier))
                _sensorsMap.Remove(deviceIdentifier);
            // Elements without a uniqueIdFromExternalSensor property are skipped; for the rest the
            // integer channelId is the key and the commercialName text the value. Example:
            // [{"channelId":"2","uniqueIdFromExternalSensor":"u","commercialName":"Lobby"}] yields
            // {2: "Lobby"}. A repeated channelId makes Dictionary.Add throw, and a missing
            // channelId or commercialName throws on ToString.
            IDictionary<int, string> sensorInfo = new Dictionary<int, string>();
            if (sensorList != null && !string.IsNullOrEmpty(sensorList))
            {
                JArray sensorArray = JArray.Parse(sensorList);
                for (int index = 0; index < sensorArray.Count; ++index)
                {
                    JObject jobject = JObject.Parse(sensorArray[index].ToString());
                    string sensorChannelId = jobject["channelId"].ToString();
                    if (jobject["uniqueIdFromExternalSensor"] != null)
                    {
                        string uniqueIdFromExternalSensor = jobject["commercialName"].ToString();
                        int num = Convert.ToInt32(sensorChannelId);
                        sensorInfo.Add(num, uniqueIdFromExternalSensor);
                    }
                }
                // With a null or empty sensorList nothing is added, so the identifier is left with
                // no entry and lookups under it fail until an entry is added for that key.
                _sensorsMap.Add(deviceIdentifier, sensorInfo);
            }
        }

        /// 3.1  InitializeDrivers
        private void InitializeDrivers()
        {
            // Only the streaming, playback and recording-search drivers receive this instance; the
            // others are built on their own, and the PTZ driver gets its SDK manager and NVR later
            // through InitializePTZ.
            _ptz = new Ptz();

            _audio = new Audio();

            _streaming = new Streaming(this);

            _playback = new Playback(this);

            _snapshot = new Snapshot();

            _recordingSearch = new RecordingSearch(this);

            // Bridge driver events to proxy webhook publisher
            _events = new EventSubscription(deviceId, json => { PostMessage.SendPost(eventPushUrl, json); return true; }, () => { SetLastAccess(); });

            _deviceInfo = new DeviceInfo();
            // Runs last because it needs both the audio and the streaming driver already assigned.
            ConfigureAudio();
        }

        /// <summary>
        /// Gives the audio driver the streaming driver and registers it with the SDK manager; each
        /// step runs only when the fields hold the concrete Avigilon types and is otherwise skipped
        /// without a message.
        /// </summary>
        private void ConfigureAudio()
        {
            if (_audio is Audio audio && _streaming is Streaming streaming)
            {
                audio.SetStreamingDriver(streaming);
            }
            if (_audio is Audio audioDriver)
            {
                _sdkManager.SetAudioInstance(audioDriver);
            }
        }

        /// 3.4  InitializePTZ
        private void InitializePTZ()
        {
            // Connect calls this after login, once _connectedNVR has been taken from the SDK, so
            // the driver receives the current NVR; nothing happens for a PTZ driver of another
            // type.
            if (_ptz is Ptz p)
            {
                p.Initialize(_sdkManager, _connectedNVR);
            }
        }

        /// <summary>
        /// A stream counts as active when either the live or the playback driver reports it active;
        /// a null driver counts as inactive, and presence in _videoStreamMap alone does not make it
        /// active.
        /// </summary>
        public override bool SocketStatus(string streamingID)
        {
            try
            {
                bool isStreamInMap = _videoStreamMap.Values.Contains(streamingID);
                bool isLiveStreamActive = _streaming?.IsActive(streamingID) ?? false;
                bool isPlaybackStream = _playback?.IsActive(streamingID) ?? false;
                bool isActive = isLiveStreamActive || isPlaybackStream;

                // Clean up map if stream is not active anymore but still in map
                if (isStreamInMap && !isActive)
                {
                    // FirstOrDefault on a dictionary yields a default pair with a null Key when
                    // nothing matches, hence the null check; only the first entry holding this id
                    // is removed. Removing it lets a later StartLiveStream on that camera start
                    // fresh instead of trying to reuse it.
                    var sensorEntry = _videoStreamMap.FirstOrDefault(kvp => kvp.Value == streamingID);
                    if (!string.IsNullOrEmpty(sensorEntry.Key))
                    {
                        _videoStreamMap.Remove(sensorEntry.Key);
                    }
                }

                Logger.Log($"SocketStatus for {streamingID}: {isActive}", LogType.Default);
                return isActive;
            }
            catch (Exception ex)
            {
                Logger.Log($"SocketStatus error for {streamingID}: {ex.Message}", LogType.Error);
                // Errors report the socket as inactive instead of propagating to the caller.
                return false;
            }
        }

        public SDKManager GetSDKManager()
        {
            return _sdkManager;
        }

        /// <summary>
        /// Null until Connect succeeds with an NVR available, and null again after Disconnect.
        /// </summary>
        public INvr GetConnectedNVR()
        {
            return _connectedNVR;
        }

        #endregion

        #region 4. Device info & lifecycle

        /// <summary>
        /// 1.1 Connect
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            // Sequence: open the connection, take the SDK's current NVR, log in, log the NVR
            // status, initialize PTZ, then mark the device connected and return the controls
            // socket URL. Any exception sets both status flags to false and returns
            // ConnectionFailed.
            try
            {
                int? port = AvigilonSDKConstants.DefaultPort; //The port on which the server is listening. This will typically be 38880
                // Blank values are only logged; the connection attempt still goes ahead with the
                // trimmed strings. A null deviceIP, deviceUser or devicePassword throws on Trim
                // and lands in the catch below.
                if (string.IsNullOrEmpty(deviceIP.Trim()) || string.IsNullOrEmpty(deviceUser.Trim()) || string.IsNullOrEmpty(devicePassword.Trim()))
                {
                    Logger.Log("Invalid connection parameters", LogType.Error);
                }
                bool connected = _connect.Connect(deviceIP.Trim(), port, deviceUser.Trim(), devicePassword.Trim());
                
                // errorCode 1 with isApplicationError false lets BuildResponse replace the code
                // and message with the SDK's last error when one is set. status and
                // deviceConnectionState are left as they were on this path.
                if (!connected)
                    return BuildResponse("Connect", null, 1, "", true);


                // Read before login; when the SDK reports no NVR, _connectedNVR keeps its previous
                // value, which is null after a Disconnect.
                INvr nvr = _sdkManager.GetCurrentNVR();
                if (nvr != null)
                {
                    _connectedNVR = nvr;
                }

                connected = _connect.Login(deviceUser.Trim(), devicePassword.Trim());

                if (!connected)
                {
                    return BuildResponse("Connect", null, CommonErrors.LoginFailed, "Login Failed", true, null, null, true);
                }
                
                LogConnectedNVRStatus();

                // Must follow the NVR lookup, since the PTZ driver is initialized with
                // _connectedNVR.
                InitializePTZ();

                status = true;
                deviceConnectionState = true;
                // The controls WebSocket runs on the local proxy port and is selected by deviceId;
                // it is returned to the caller as socketUrl.
                var eventSocketUrl = $"ws://localhost:{BaseServer.port}/controls?id={deviceId}";
                return BuildResponse("Connect", null, 0, "Device connected", false, null, eventSocketUrl);
            }
            catch (Exception ex)
            {
                status = false;
                deviceConnectionState = false;
                return BuildResponse("Connect",null, CommonErrors.ConnectionFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Logging only: a null Devices collection is shown as count 0, and an exception from the
        /// NVR properties is logged rather than propagated.
        /// </summary>
        public void LogConnectedNVRStatus()
        {
            if (_connectedNVR == null)
            {
                Logger.Log($"No NVR connected", LogType.Warning);
                return;
            }

            try
            {
                Logger.Log($"=== Connected NVR Status ===", LogType.Default);
                Logger.Log($"NVR Address: {_connectedNVR.Address}", LogType.Default);
                Logger.Log($"Device Count: {_connectedNVR.Devices?.Count ?? 0}", LogType.Default);
                Logger.Log($"=== End Connected NVR Status ===", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error logging connected NVR status: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// 1.2 Disconnect
        /// </summary>
        public override string Disconnect(ref bool status)
        {
            // Teardown order: stop events, stop each tracked stream, empty the local maps and
            // viewers, forget the NVR, then log out and disconnect the SDK. Each stream stop and
            // each SDK call is wrapped on its own so one failure does not skip the rest; the
            // return value is always empty and the outcome is reported through status.
            try
            {
                Logger.Log($"Disconnecting Avigilon device {deviceId} - stopping {_videoStreamMap.Count} active streams", LogType.Default);
                
                _events?.Stop();
   
                // Iterates a copy of the map, so the dictionary itself is not being enumerated
                // while drivers stop streams and it is cleared afterwards.
                foreach (KeyValuePair<string, string> kvp in new List<KeyValuePair<string, string>>(_videoStreamMap))
                {
                    try
                    {
                        string streamId = kvp.Value;
                        
                        // Classified by asking the playback driver, or by the PlyBck_/playback_
                        // prefix; every other id is stopped through the live driver.
                        bool isPlayback = _playback?.IsActive(streamId) == true ||
                                         IsPlaybackStream(streamId);
                        
                        Logger.Log($"Stopping stream: {streamId} for camera: {kvp.Key} (isPlayback={isPlayback})", LogType.Default);
                        
                        if (isPlayback)
                        {
                            try { _playback?.Stop(streamId); } catch { }
                        }
                        else
                        {
                            try { _streaming?.Stop(streamId); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error stopping video stream {kvp.Value}: {ex.Message}", LogType.Error);
                    }
                }

                _videoStreamMap.Clear();
                ClearLiveStreamViewers();
                _audioSessions.Clear();

                _connectedNVR = null;

                try { _sdkManager?.Logout(); } catch { }
                try { _sdkManager?.DisconnectAll(); } catch { }

                // status reports that teardown finished while deviceConnectionState drops to
                // false, so later stream and event calls are rejected until Connect runs again.
                status       = true;
                deviceConnectionState = false;
                Logger.Log($"Avigilon device {deviceId} disconnected successfully", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to disconnect Avigilon device {deviceId}: {ex.Message}", LogType.Error);
                status = false;
            }
            return "";
        }

        public override string GetDeviceInfo()
        {
            try
            {
                // Gated on _connectedNVR rather than deviceConnectionState; on success the
                // driver's result is serialized directly, so, unlike BuildResponse output, it is
                // not posted to callbackUrl.
                if (_connectedNVR == null)
                {
                    return BuildResponse("GetDeviceInfo", null, CommonErrors.DeviceNotConnected, "", true, null, null, true);
                }
                
                var info = _deviceInfo.Discover(_connectedNVR);
                return JsonConvert.SerializeObject(info);
            }
            catch (Exception ex)
            {
                return BuildResponse("GetDeviceInfo", null, CommonErrors.GetDeviceInfoFailed, ex.Message, true, null, null, true);
            }
        }

        #endregion

        #region 5. Live streaming

        /// <summary>
        /// 8.1  LiveStream
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            // camid takes precedence over cameraid. control defaults to "true", so a start is
            // requested unless the caller sends control; only an empty control value leaves the
            // default of "start when no streamingid was given". bool.Parse accepts only true or
            // false text, in any case.
            string cameraNumber              = queryString["camid"] ?? queryString["cameraid"];
            string streamingid               = queryString["streamingid"];
            string control                   = queryString["control"] ?? "true";
            string port                      = queryString["port"];
            string uniqueIdFromExternalSensor = queryString["externalSensorId"];
            if (cameraNumber != null)
            {
                bool flag = streamingid == null;
                if (!string.IsNullOrEmpty(control))
                    flag = bool.Parse(control);
                // The parsed number, not the raw text, is used for the lookup, so an id like
                // "Live_4" resolves to key 4.
                if (!TryParseCameraId(cameraNumber, out int camid))
                {
                    return BuildResponse("LiveStream", cameraNumber, CommonErrors.InvalidCameraId, "", true, null, null, true);
                }
                // On a miss an external sensor id lets TryAddCameraUuid register the camera under
                // this number; without one the request fails with CameraIdNotFound.
                if (!TryGetCameraUuid(camid.ToString(), out _))
                {
                    if (!string.IsNullOrEmpty(uniqueIdFromExternalSensor))
                    {
                        if(!TryAddCameraUuid(cameraNumber.ToString(), uniqueIdFromExternalSensor))
                        {
                            return BuildResponse("LiveStream", cameraNumber, CommonErrors.CameraNotFound, "", true, null, null, true);
                        }
                    }
                    else
                        return BuildResponse("LiveStream", cameraNumber, CommonErrors.CameraIdNotFound, "Invalid uniqueIdFromExternalSensor", true, null, null, true);
                }
                // When stopping, the port query value goes in the camera-id slot, and
                // StopLiveStream treats it as either an active stream id or a camera number. The
                // media type is always RAW from this entry point.
                return LiveStream(flag ? cameraNumber : port, flag, streamingid, 0, 0, StreamingMediaType.RAW, true);
            }
            return BuildResponse("LiveStream", null, CommonErrors.InvalidArguments, "", true, null, null, true);
        }

        /// <summary>
        /// 8.2  LiveStream overload
        /// </summary>
        public override string LiveStream(string cameraId, bool play, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = true)
        {
            // Rejects calls until Connect has set deviceConnectionState. An exception here also
            // clears deviceConnectionState, so the next GetCamIdFromStreamingID call attempts a
            // reconnect.
            try
            {
                if (!deviceConnectionState)
                    return BuildResponse("LiveStream", cameraId, CommonErrors.DeviceNotConnected, "", true, null, null, true);

                if (_streaming == null)
                {
                    return BuildResponse("LiveStream", cameraId, CommonErrors.LiveStreamingNotSupported, "Live stream driver is unavailable for this device", true, null, null, true);
                }

                return play ? StartLiveStream(cameraId, streamingMediaType) : StopLiveStream(cameraId, streamingid);
            }
            catch (Exception ex)
            {
                Logger.Log($"LiveStream error: {ex.Message}", LogType.Error);
                deviceConnectionState = false;
                return BuildResponse("LiveStream", cameraId, CommonErrors.StreamOperationFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Reuses a running live stream for the camera when possible, otherwise starts one and
        /// records it. The map lookup uses cameraId exactly as passed, so it has to be the plain
        /// numeric key.
        /// </summary>
        private string StartLiveStream(string cameraId, StreamingMediaType streamingMediaType)
        {
            if (!TryParseCameraId(cameraId, out int camid))
            {
                return BuildResponse("LiveStream", cameraId, CommonErrors.InvalidCameraId, "", true, null, null, true);
            }

            if (!TryGetCameraUuid(cameraId, out string cameraUuid))
            {
                return BuildResponse("LiveStream", cameraId, CommonErrors.CameraNotFound, $"IP camera '{cameraId}' is not ipc_co registered with this NVR and so unable to form streaming URL", true, null, null, true);
            }

            // Only entries keyed by this camera value whose id is classified as live are
            // considered, so a playback entry never blocks a live start.
            var existingSensorEntry = _videoStreamMap
                .Where(kvp => kvp.Key == cameraUuid && IsLiveStream(kvp.Value))
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(existingSensorEntry.Key))
            {
                var portDetails = _streaming?.GetPortDetails(existingSensorEntry.Value);
                // Reuse needs the driver to report the stream active and a positive TCP port;
                // ShareLiveStream is then called and the response is flagged isExistingStream.
                // Otherwise the stale stream is stopped, ignoring errors, and its entry dropped
                // before a fresh start.
                if (_streaming?.IsActive(existingSensorEntry.Value) == true && portDetails != null && portDetails.TCPPort > 0)
                {
                    ShareLiveStream(existingSensorEntry.Value);
                    return BuildStreamResponse(existingSensorEntry.Value, portDetails.TCPPort, camid, streamingMediaType, isExistingStream: true);
                }

                try
                {
                    _streaming?.Stop(existingSensorEntry.Value);
                }
                catch { }
                _videoStreamMap.Remove(existingSensorEntry.Key);
            }

            // Deterministic per device and camera: deviceId "D1" and camera 3 give "Live_D1_3",
            // which GetCamIdFromStreamingID splits back to "3". Restarting a camera therefore
            // reuses the same id.
            string newStreamingId = $"Live_{deviceId}_{camid}";

            bool started = _streaming?.Start(cameraUuid, newStreamingId, true) == true;
            if (!started)
            {
                return BuildResponse("LiveStream", cameraId, 1, "", true);
            }
            // The map entry and viewer registration happen only after a successful start; the port
            // is read afterwards and reported as 0 when the driver returns no details.
            _videoStreamMap[cameraUuid] = newStreamingId;
            StartLiveStreamViewers(newStreamingId);
            var details = _streaming?.GetPortDetails(newStreamingId);
            int tcpPort = details?.TCPPort ?? 0;

            Logger.Log($"Live stream started for camera {camid}, stream ID: {newStreamingId}, port: {tcpPort}", LogType.Default);
            return BuildStreamResponse(newStreamingId, tcpPort, camid, streamingMediaType, false);
        }

        /// <summary>
        /// Two routes: if the value resolved below names an active stream, stop it directly;
        /// otherwise treat cameraId as a camera number and stop whatever the map holds for that
        /// camera. In both routes ReleaseLiveStream is tried first, and when it returns true the
        /// method reports success without calling Stop or touching the map.
        /// </summary>
        private string StopLiveStream(string cameraId, string streamingid)
        {
            // && binds before ?:, so cameraId is used only when streamingid is blank and the live
            // driver reports cameraId active. Example: cameraId "Live_D1_3", streamingid null,
            // stream running, so "Live_D1_3" is stopped; cameraId "3" with no such stream resolves
            // to null and falls through to the camera lookup.
            string streamIdToStop = string.IsNullOrWhiteSpace(streamingid) && 
                (_streaming?.IsActive(cameraId) ?? false) ? cameraId : streamingid;

            if (!string.IsNullOrWhiteSpace(streamIdToStop) && (_streaming?.IsActive(streamIdToStop) ?? false))
            {
                if (ReleaseLiveStream(streamIdToStop))
                {
                    return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}");
                }
                try
                {
                    _streaming?.Stop(streamIdToStop);
                    RemoveStreamFromMap(streamIdToStop);
                    return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}");
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error stopping stream {streamIdToStop}: {ex.Message}", LogType.Error);
                    // The entry is removed even when Stop throws, so a failed stop leaves no stale
                    // reuse candidate behind.
                    RemoveStreamFromMap(streamIdToStop);
                    return BuildResponse("LiveStream", cameraId, CommonErrors.StreamStopError, ex.Message, true, null, null, true);
                }
            }

            if (!TryParseCameraId(cameraId, out int camid))
            {
                return BuildResponse("LiveStream", cameraId, CommonErrors.InvalidCameraId, "", true, null, null, true);
            }

            if (!TryGetCameraUuid(camid.ToString(), out string cameraUuid))
            {
                return BuildResponse("LiveStream", cameraId, CommonErrors.CameraNotFound, "", true, null, null, true);
            }

            // A camera with no tracked stream gets NoActiveStreamFound rather than a silent
            // success.
            if (_videoStreamMap.TryGetValue(cameraUuid, out string liveStreamingId))
            {
                if (ReleaseLiveStream(liveStreamingId))
                {
                    return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}");
                }
                try
                {
                    if (_streaming?.IsActive(liveStreamingId) ?? false)
                    {
                        _streaming?.Stop(liveStreamingId);
                    }
                    _videoStreamMap.Remove(cameraUuid);
                    return BuildResponse("LiveStream", cameraId, 0, $"Live stream stopped for camera {cameraId}");
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error stopping stream {liveStreamingId}: {ex.Message}", LogType.Error);
                    _videoStreamMap.Remove(cameraUuid);
                    return BuildResponse("LiveStream", cameraId, CommonErrors.StreamStopError, ex.Message, true, null, null, true);
                }
            }
            else
                return BuildResponse("LiveStream", cameraId, CommonErrors.NoActiveStreamFound, "Streaming Id not found based on camera Id", true, null, null, true);
        }

        private string BuildStreamResponse(string streamId, int tcpPort, int cameraId, StreamingMediaType mediaType, bool isExistingStream)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            response.errorCode = 0;
            response.port = streamId;
            response.pid = currentProcess.Id;
            response.streamingid = streamId;
            response.controlPort = $"ws://localhost:{BaseServer.port}/controls";
            response.tcpPort = tcpPort;
            response.rtsp = $"tcp://127.0.0.1:{tcpPort}";
            response.streamingmediatype = mediaType.ToString();
            response.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraId}&streamingid={streamId}";
            response.isExistingStream = isExistingStream;

            return JsonConvert.SerializeObject(response);
        }

        #endregion

        #region 9. Playback

        /// <summary>
        /// 9.1  Playback
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            // Needs a camera number and a start time; endtime and the external sensor id are
            // optional. Exceptions from the inner overload, such as non-numeric times, end up here
            // as FailedToStartPlayback.
            try
            {
                string cameraNumber = queryString["cameraid"] ?? queryString["camid"];
                string startTime = queryString["starttime"];
                string endTime = queryString["endtime"];
                string streamingid = queryString["streamingid"];
                string uniqueIdFromExternalSensor = queryString["externalSensorId"];

                if (string.IsNullOrEmpty(cameraNumber) || string.IsNullOrEmpty(startTime))
                {
                    return BuildResponse("Playback", cameraNumber, CommonErrors.InvalidArguments, "", true, null, null, true);
                }
                return Playback(cameraNumber, startTime, endTime, uniqueIdFromExternalSensor, StreamingMediaType.RAW);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return BuildResponse("Playback", null, CommonErrors.FailedToStartPlayback, ex.Message, true, null, null, true);
            }
        }

        public string Playback(string cameraId, string startTime, string endTime, string externalSensorId, StreamingMediaType streamingMediaType)
        {
            // Camera numbers are one-based here: values below 1 are rejected and the rest are
            // decremented to the map key, e.g. cameraId "3" looks up key 2.
            if (!int.TryParse(cameraId, out int cameraIndex) || cameraIndex <= 0)
            {
                return BuildResponse("Playback", cameraId, CommonErrors.InvalidCameraId, "", true, null, null, true);
            }

            cameraIndex--;

            if (!TryGetCameraUuid(cameraIndex.ToString(), out string cameraUuid))
            {
                if (!string.IsNullOrEmpty(externalSensorId))
                {
                    // On a miss, the entry is added under the zero-based index used for the
                    // lookup above, and read back into cameraUuid.
                    if (!TryAddCameraUuid(cameraIndex.ToString(), externalSensorId) || !TryGetCameraUuid(cameraIndex.ToString(), out cameraUuid))
                    {
                        return BuildResponse("Playback", cameraId, CommonErrors.CameraNotFound, "", true, null, null, true);
                    }
                }
                else
                    return BuildResponse("Playback", cameraId, CommonErrors.CameraNotFound, "", true, null, null, true);
            }

            // Joins the camera value and the raw start text, e.g. "Lobby_1000"; a second request
            // for the same camera and start replaces the first, while different start times run
            // side by side.
            string timestampKey = cameraUuid + "_" + startTime;

            StopExistingPlayback(timestampKey, cameraIndex);

            // The millisecond suffix makes each playback id unique, unlike live ids, so a restart
            // gives the client a new id.
            string streamingId = $"PlyBck_{deviceId}_{cameraIndex}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            // startTime and endTime are epoch milliseconds and long.Parse throws on anything else.
            // Without endTime the window is five minutes, e.g. start 1000 gives end 301000 ms.
            DateTime startUtc = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).UtcDateTime;

            DateTime endUtc = string.IsNullOrEmpty(endTime)
                ? startUtc.AddMinutes(5)
                : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).UtcDateTime;
            
            // Nothing is recorded on failure, and any earlier stream for this key has already been
            // stopped by this point.
            if (_playback?.Start(cameraUuid, startUtc, endUtc, streamingId) != true)
            {
                return BuildResponse("Playback", cameraId, 1, "", true);
            }

            _videoStreamMap[timestampKey] = streamingId;
            var details = _playback?.GetPortDetails(streamingId);
            int tcpPort = details?.TCPPort ?? 0;

            Logger.Log($"Playback started for camera {cameraIndex}, ID: {streamingId}, port: {tcpPort}", LogType.Default);

            // Not posted to callbackUrl. The media type comes from the driver's port details and
            // defaults to RAW; camera in socketUrl is the zero-based index.
            return JsonConvert.SerializeObject(new
            {
                errorCode = 0,
                message = "Playback started successfully",
                DeviceID = deviceId,
                port = streamingId,
                pid = Process.GetCurrentProcess().Id,
                streamingid = streamingId,
                controlPort = $"ws://localhost:{BaseServer.port}/controls",
                tcpPort = tcpPort,
                rtsp = $"tcp://127.0.0.1:{tcpPort}",
                streamingmediatype = details?.StreamingMediaType.ToString() ?? StreamingMediaType.RAW.ToString(),
                socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIndex}&streamingid={streamingId}"
            });
        }

        /// <summary>
        /// Stops and forgets a playback already running under the same camera and start key; a stop
        /// error is logged as a warning and the entry is removed anyway so the new start can take
        /// the key.
        /// </summary>
        private void StopExistingPlayback(string timestampKey, int camIndex)
        {
            var existingPlayback = _videoStreamMap
                .Where(kvp => kvp.Key == timestampKey && IsPlaybackStream(kvp.Value))
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(existingPlayback.Key))
            {
                try
                {
                    _playback?.Stop(existingPlayback.Value);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error stopping existing playback: {ex.Message}", LogType.Warning);
                }
                _videoStreamMap.Remove(existingPlayback.Key);
                Logger.Log($"Existing playback stopped for camera {camIndex}", LogType.Default);
            }
        }

        /// <summary>
        /// 9.2  PlaybackControl overloaded
        /// </summary>
        public override string PlaybackControl(NameValueCollection queryString)
        {
            // playbackid, camera and flag are all required. The camera number is used as the map
            // key as sent, not minus one, and an external sensor id can register it on a miss.
            // int.Parse on flag throws for non-numeric text.
            string playbackid = queryString["playbackid"];
            string cameraNumber = queryString["cameraid"] ?? queryString["camid"];
            string flag = queryString["flag"];
            string options = queryString["options"] ?? "";
            string uniqueIdFromExternalSensor = queryString["externalSensorId"];

            if (string.IsNullOrEmpty(playbackid) || string.IsNullOrEmpty(cameraNumber) || string.IsNullOrEmpty(flag))
            {
                return BuildResponse("PlaybackControl", cameraNumber, CommonErrors.InvalidArguments, "", true, null, null, true);
            }

            if (!int.TryParse(cameraNumber, out int camid))
            {
                return BuildResponse("PlaybackControl", cameraNumber, CommonErrors.InvalidCameraId, "", true, null, null, true);
            }

            if (!TryGetCameraUuid(camid.ToString(), out string cameraUuid))
            {
                if (!string.IsNullOrEmpty(uniqueIdFromExternalSensor))
                {
                    if (!TryAddCameraUuid(cameraNumber.ToString(), uniqueIdFromExternalSensor))
                    {
                        return BuildResponse("PlaybackControl", cameraNumber, CommonErrors.CameraNotFound, "", true, null, null, true);
                    }
                }
                else
                    return BuildResponse("PlaybackControl", cameraNumber, CommonErrors.CameraIdNotFound, "Invalid external sensor ID", true, null, null, true);
            }

            return PlaybackControl(playbackid, cameraNumber, int.Parse(flag), options);
        }

        public override string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options)
        {
            try
            {
                // Flags: 1 play, 2 stop, 3 to 6 acknowledged but not performed, anything else
                // InvalidPlaybackControlFlag. The camera must already be in _sensorsMap under the
                // number as given; PLAY then goes through Playback, which reads the key for number
                // minus one.
                if (!deviceConnectionState)
                {
                    return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.DeviceNotConnected, "", true, null, null, true);
                }

                if (!int.TryParse(cameraIdentifier, out int cameraNumber) ||
                    !_sensorsMap.ContainsKey(deviceId) ||
                    !_sensorsMap[deviceId].ContainsKey(cameraNumber))
                {
                    return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.CameraNotFound, "", true, null, null, true);
                }

                string cameraUuid = _sensorsMap[deviceId][cameraNumber];
                // options is a URL-style string such as "starttime=1000&endtime=2000".
                NameValueCollection parsedOptions = ParseQueryString(options);

                switch (flag)
                {
                    case 1: // PLAY
                        return HandlePlaybackStart(cameraIdentifier, playbackId, parsedOptions);

                    case 2: // STOP
                        return HandlePlaybackStop(playbackId, cameraUuid);

                    case 3: // PAUSE
                    case 4: // RESUME
                    case 5: // SEEK
                    case 6: // SPEED_CHANGE
                        return HandleUnsupportedPlaybackControl(flag, playbackId, parsedOptions);

                    default:
                        return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.InvalidPlaybackControlFlag, "", true, null, null, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Playback control error: {ex.Message}", LogType.Error);
                return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.PlaybackControlFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Builds a query collection and re-enters Playback(NameValueCollection), so validation,
        /// map updates and the callback post happen as for a direct playback request; playbackId
        /// travels as streamingid.
        /// </summary>
        private string HandlePlaybackStart(string cameraIdentifier, string playbackId, NameValueCollection options)
        {
            string startTime = options["starttime"];
            if (string.IsNullOrEmpty(startTime))
            {
                return BuildResponse("PlaybackControl", cameraIdentifier, CommonErrors.StartTimeRequired, "", true, null, null, true);
            }

            var playbackQueryString = new NameValueCollection
            {
                ["cameraid"] = cameraIdentifier,
                ["starttime"] = startTime,
                ["endtime"] = options["endtime"],
                ["streamingid"] = playbackId
            };

            return Playback(playbackQueryString);
        }

        /// <summary>
        /// Stops by id whatever the map holds; the entry keyed by the camera value is removed only
        /// when it holds exactly this id. Reports success unless Stop throws, in which case the
        /// caller's catch answers.
        /// </summary>
        private string HandlePlaybackStop(string playbackId, string cameraUuid)
        {
            _playback?.Stop(playbackId);

            if (_videoStreamMap.ContainsKey(cameraUuid) && _videoStreamMap[cameraUuid] == playbackId)
            {
                _videoStreamMap.Remove(cameraUuid);
            }

            return BuildResponse("PlaybackControl", null, 0, "Playback stopped successfully");
        }

        /// <summary>
        /// errorCode 0 and errorFlag false, with the action named in the message; e.g. flag 6 with
        /// no playrate gives "Playback speed change to 1x not supported".
        /// </summary>
        private string HandleUnsupportedPlaybackControl(int flag, string playbackId, NameValueCollection options)
        {
            string action = flag switch
            {
                3 => "pause",
                4 => "resume",
                5 => $"seek to {options["seektime"]}",
                6 => $"speed change to {options["playrate"] ?? "1"}x",
                _ => "unknown"
            };

            Logger.Log($"Playback {action} requested for {playbackId} - not implemented", LogType.Warning);
            return BuildResponse("PlaybackControl", null, 0, $"Playback {action} not supported");
        }

        /// <summary>
        /// Splits on '&amp;' then '='; only pairs with exactly one '=' are kept, so "a=b=c" and a
        /// bare "flag" are dropped. Values are percent-decoded, keys are not, and a repeated key
        /// keeps its last value.
        /// </summary>
        private NameValueCollection ParseQueryString(string queryString)
        {
            var result = new NameValueCollection();

            if (string.IsNullOrEmpty(queryString))
                return result;

            foreach (string param in queryString.Split('&'))
            {
                string[] keyValue = param.Split('=');
                if (keyValue.Length == 2)
                {
                    result[keyValue[0]] = Uri.UnescapeDataString(keyValue[1]);
                }
            }

            return result;
        }

        #endregion

        #region 10. Clip search

        /// <summary>
        /// 10.1  ClipList (overload checking sensor ID)
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            try
            {
                string identifier = queryString["identifier"];
                string cameraNumber = queryString["camid"] ?? queryString["cameraid"];
                string startTime = queryString["starttime"];
                string endTime = queryString["endtime"];
                string uniqueIdFromExternalSensor = queryString["externalSensorId"];
                // Needs a camera number and starttime; the one-based cameraNumber string is
                // forwarded unchanged because the inner overload subtracts one itself.
                if (!string.IsNullOrEmpty(cameraNumber) && !string.IsNullOrEmpty(startTime))
                {
                    if (!int.TryParse(cameraNumber, out int camIndex) || camIndex <= 0)
                    {
                        return BuildResponse("ClipList", cameraNumber, CommonErrors.InvalidCameraId, "", true, null, null, true);
                    }

                    camIndex--;

                    if (!TryGetCameraUuid(camIndex.ToString(), out string cameraUuid))
                    {
                        if (!string.IsNullOrEmpty(uniqueIdFromExternalSensor))
                        {
                            // The new entry goes under the zero-based index, the key the
                            // overload below reads.
                            if (!TryAddCameraUuid(camIndex.ToString(), uniqueIdFromExternalSensor))
                            {
                                return BuildResponse("ClipList", cameraNumber, CommonErrors.CameraNotFound, "", true, null, null, true);
                            }
                        }
                        else
                            return BuildResponse("ClipList", cameraNumber, CommonErrors.CameraIdNotFound, "Invalid uniqueIdFromExternalSensor", true, null, null, true);
                    }

                    return ClipList(identifier, cameraNumber, startTime, endTime);
                }
                return BuildResponse("ClipList", null, CommonErrors.InvalidArguments, "", true, null, null, true);
            }
            catch (Exception ex)
            {
                Logger.Log($"ClipList error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipList", null, CommonErrors.ClipListFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// 10.2  ClipList (overload with identifier)
        /// </summary>
        public override string ClipList(string identifier, string camid, string startTime, string endTime)
        {
            try
            {
                // The map key is cameraIndex - 1, while returned clips are stamped with the
                // one-based number and with identifier, or deviceId when identifier is empty.
                if (!int.TryParse(camid, out int cameraIndex) || cameraIndex < 1)
                {
                    return BuildResponse("ClipList", camid, CommonErrors.InvalidCameraId, "", true, null, null, true);
                }

                if (!_sensorsMap.ContainsKey(deviceId) || !_sensorsMap[deviceId].ContainsKey(cameraIndex - 1))
                {
                    return BuildResponse("ClipList", camid, CommonErrors.CameraNotFound, "", true, null, null, true);
                }

                string cameraUuid = _sensorsMap[deviceId][cameraIndex - 1];
                
                var (startUtc, endUtc) = ParseTimeRange(startTime, endTime);

                // A null recording-search driver yields an empty list instead of failing.
                var clips = _recordingSearch?.GetRecordings(cameraUuid, startUtc, endUtc, deviceId, deviceIP, deviceRtspPort) 
                           ?? new List<proxyServer.models.Clip>();

                string finalIdentifier = string.IsNullOrEmpty(identifier) ? deviceId : identifier;

                if (clips != null && clips.Count > 0)
                {
                    foreach (var clip in clips)
                    {
                        clip.identifier = finalIdentifier;
                        clip.camid = cameraIndex.ToString();
                    }

                    return BuildResponse("ClipList", camid, 0, "", false, JsonConvert.SerializeObject(clips));
                }
                // An empty result comes back with errorFlag true but errorCode 0 and the
                // serialized empty list as response; since isApplicationError is false,
                // BuildResponse may swap in the SDK's last error code and message.
                return BuildResponse("ClipList", camid, 0, "", true, JsonConvert.SerializeObject(clips));
            }
            catch (Exception ex)
            {
                Logger.Log($"ClipList error: {ex.Message}", LogType.Error);
                return BuildResponse("ClipList", null, CommonErrors.ClipListFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Epoch-millisecond inputs; with no endTime the window is six hours, e.g. start 0 gives
        /// end 21,600,000 ms. Non-numeric text throws FormatException, which the ClipList callers
        /// catch.
        /// </summary>
        private (DateTime startUtc, DateTime endUtc) ParseTimeRange(string startTime, string endTime)
        {
            DateTime startUtc = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).UtcDateTime;
            DateTime endUtc = string.IsNullOrEmpty(endTime)
                ? DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).AddHours(6).UtcDateTime
                : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).UtcDateTime;

            return (startUtc, endUtc);
        }

        #endregion

        #region 11. PTZ

        /// <summary>
        /// 11.1  ptzControl overload base
        /// </summary>
        public override string ptzControl(NameValueCollection queryString)
        {
            // Priority: preset first, then RECTANGLE or CENTER with rectanglePTZ, then a
            // directional action. camid is used directly as the map key and the stored value
            // becomes the PTZ driver's camera id; a key that is absent makes the lookup throw
            // KeyNotFoundException out of this method.
            string cameraNumber = queryString["camid"];
            if (cameraNumber != null)
            {
                string cameraName = _sensorsMap[deviceId][Convert.ToInt32(cameraNumber)].ToString();
                string preset = queryString["preset"];
                if (preset != null)
                {
                    return ptzControl(cameraName, preset);
                }
                string action = queryString["action"];
                if (action != null)
                {
                    // Upper-casing lets inputs such as "z+" or "l_stop" match the cases in the
                    // speed overload.
                    action = action.ToUpper();

                    string rectanglePTZ = queryString["rectanglePTZ"];
                    if ((action == "RECTANGLE" || action == "CENTER") && !string.IsNullOrEmpty(rectanglePTZ))
                    {
                        return ptzControl(cameraName, action, rectanglePTZ);
                    }

                    // Falls back to 0.25 when momentSpeed is absent or unparsable; the speed
                    // overload casts to int, so that default reaches the driver as 0.
                    double speed;
                    if (!double.TryParse(queryString["momentSpeed"], out speed))
                    {
                        speed = 0.25;
                    }
                    return ptzControl(cameraName, action, speed);
                }
            }
            return BuildResponse("PTZ", null, CommonErrors.InvalidArguments, "", true, null, null, true);
        }
        /// <summary>
        /// 11.2  ptzControl overload preset
        /// </summary>
        public override string ptzControl(string cameraId, string preset)
        {
            try
            {
                // Only integer presets are accepted; the driver's boolean maps to errorCode 0 or
                // 1, and BuildResponse may replace the 1 with the SDK's last error.
                if (int.TryParse(preset, out int presetIndex))
                {
                    if (_ptz == null)
                    {
                        return BuildResponse("PTZ", cameraId, CommonErrors.OperationNotSupported, "PTZ not supported", true, null, null, true);
                    }

                    bool success = _ptz?.GoToPreset(cameraId, presetIndex) is true;
                    return success ? BuildResponse("PTZ", cameraId, 0, "") : BuildResponse("PTZ", cameraId, 1, "", true);
                }
                return BuildResponse("PTZ", cameraId, CommonErrors.InvalidArguments, "Invalid preset", true, null, null, true);
            }
            catch (Exception ex)
            {
                return BuildResponse("PTZ", cameraId, CommonErrors.PtzControlFailed, ex.Message, true, null, null, true);
            }
        }

        public string ptzControl(string cameraIdentifier, string action, string rectangleData)
        {
            try
            {
                if (_ptz == null)
                {
                    return BuildResponse("PTZ", cameraIdentifier, CommonErrors.OperationNotSupported, "PTZ not supported", true, null, null, true);
                }

                bool success = false;
                if (action == "RECTANGLE" || action == "CENTER")
                {
                    // Coordinates are normalized to fractions of the reference frame. Example:
                    // RefWidth 1920, RefHeight 1080, Left 480, Top 270, Right 1440, Bottom 810
                    // give x 0.25, y 0.25, width 0.5, height 0.5. Missing fields default to the
                    // full frame, and non-JSON input throws into the catch.
                    JObject rectangleJson = JObject.Parse(rectangleData);
                    float refWidth = rectangleJson["RefWidth"]?.Value<float>() ?? 1.0f;
                    float refHeight = rectangleJson["RefHeight"]?.Value<float>() ?? 1.0f;
                    float left = rectangleJson["Left"]?.Value<float>() ?? 0.0f;
                    float top = rectangleJson["Top"]?.Value<float>() ?? 0.0f;
                    float right = rectangleJson["Right"]?.Value<float>() ?? refWidth;
                    float bottom = rectangleJson["Bottom"]?.Value<float>() ?? refHeight;

                    float x = left / refWidth;
                    float y = top / refHeight;
                    float width = (right - left) / refWidth;
                    float height = (bottom - top) / refHeight;

                    Logger.Log($"PTZ Rectangle: RefW={refWidth}, RefH={refHeight}, L={left}, T={top}, R={right}, B={bottom}", LogType.Default);
                    Logger.Log($"PTZ Rectangle Normalized: x={x}, y={y}, w={width}, h={height}", LogType.Default);

                    // MoveToRectangle is reached only through the concrete Avigilon Ptz type; any
                    // other driver type, or an action other than RECTANGLE or CENTER, leaves
                    // success false and returns errorCode 1.
                    if (_ptz is proxyServer.AvigilonIntegration.Driver.Ptz avigilonPtz)
                    {
                        success = avigilonPtz.MoveToRectangle(cameraIdentifier, x, y, width, height);
                    }
                }

                return BuildResponse("PTZRectangle", cameraIdentifier, success ? 0 : 1, "", !success);
            }
            catch (Exception ex)
            {
                return BuildResponse("PTZ", cameraIdentifier, CommonErrors.PtzControlFailed, ex.Message, true, null, null, true);
            }
        }
        /// <summary>
        /// 11.3  ptzControl overload by action and speed
        /// </summary>
        public override string ptzControl(string cameraIdentifier, string action, double momemtSpeed)
        {
            try
            {
                // Every per-direction stop action, including the percent-encoded "Z%2B_STOP" (the
                // encoded form of "Z+_STOP"), becomes STOP first, so a single Stop call serves all
                // axes.
                switch (action)
                {
                    case "L_STOP":
                    case "R_STOP":
                    case "U_STOP":
                    case "D_STOP":
                    case "Z%2B_STOP":
                    case "Z+_STOP":
                    case "Z-_STOP":
                        action = "STOP";
                        break;
                }
                bool success;

                switch (action)
                {
                    case "L":
                        // Direction codes passed to Move: up 0, down 4, left 2, right 3.
                        success = _ptz?.Move(cameraIdentifier, 2, (int)momemtSpeed) is true;
                        break;
                    case "R":
                        success = _ptz?.Move(cameraIdentifier, 3, (int)momemtSpeed) is true;
                        break;
                    case "U":
                        success = _ptz?.Move(cameraIdentifier, 0, (int)momemtSpeed) is true;
                        break;
                    case "D":
                        success = _ptz?.Move(cameraIdentifier, 4, (int)momemtSpeed) is true;
                        break;
                    case "Z+":
                    case "Z%2B":
                        // "Z%2B" covers a plus sign that was not decoded from the query string.
                        success = _ptz?.ZoomIn(cameraIdentifier, (int)momemtSpeed) is true;
                        break;
                    case "Z-":
                        success = _ptz?.ZoomOut(cameraIdentifier, (int)momemtSpeed) is true;
                        break;
                    case "STOP":
                    case "L_STOP":
                    case "R_STOP":
                    case "U_STOP":
                    case "D_STOP":
                        success = _ptz?.Stop(cameraIdentifier) is true;
                        break;
                    default:
                        success = false;
                        break;
                }
                // Unknown actions, and any call while _ptz is null, leave success false because a
                // null result is not true, giving errorCode 1.
                return BuildResponse("PTZ", cameraIdentifier, success ? 0 : 1, "", !success);
            }
            catch (Exception ex)
            {
                return BuildResponse("PTZ", cameraIdentifier, CommonErrors.PtzControlFailed, ex.Message, true, null, null, true);
            }
        }

        #endregion

        #region 14.3 Audio

        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            // action "1" opens audio and anything else closes it. The timeoutSeconds value is
            // passed in the connectionType slot, and isCloudOnly selects the talk path over the
            // microphone path.
            bool state = queryString["action"] == "1";
            string cameraNumber = queryString["cameraNumber"];
            string connectionType = queryString["timeoutSeconds"];
            bool isCloudOnly = queryString["isCloudOnly"] == "true";

            return AudioAnnoucementControl(cameraNumber, state, connectionType, isCloudOnly);
        }

        public override string AudioAnnoucementControl(string cameraId, bool state, string connectionType, bool isCloudOnly)
        {
            try
            {
                // cameraId is the integer map key as sent, and the camera value found here is what
                // the audio driver receives.
                if (!TryGetCameraUuid(cameraId, out string cameraUuid))
                {
                    return BuildResponse("Audio", cameraId, CommonErrors.CameraNotFound, "", true, null, null, true);
                }

                // A new identifier of camera value, cameraId and epoch milliseconds is made on
                // every call, for starts and stops alike.
                string streamIdentifier = $"{cameraUuid}_{cameraId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                if (state)
                {
                    return StartAudioControl(cameraUuid, streamIdentifier, isCloudOnly);
                }

                return StopAudioControl(cameraUuid, streamIdentifier, isCloudOnly);
            }
            catch (Exception ex)
            {
                Logger.Log($"Audio control error: {ex.Message}", LogType.Error);
                return BuildResponse("Audio", cameraId, CommonErrors.AudioControlFailed, "", true, null, null, true);
            }
        }

        public override string AudioAnnoucementControl(string cameraIdentifier, bool state)
        {
            return base.AudioAnnoucementControl(cameraIdentifier, state);
        }

        /// <summary>
        /// isCloudOnly true uses StartTalk and false OpenMicrophone; both need the concrete
        /// Avigilon Audio driver, otherwise success stays false. A session is recorded only after
        /// success, stamped with local time.
        /// </summary>
        private string StartAudioControl(string cameraUuid, string streamIdentifier, bool isCloudOnly)
        {
            if (_audio == null)
            {
                return BuildResponse("Audio", cameraUuid, CommonErrors.AudioNotSupported, "", true, null, null, true);
            }

            bool success = false;

            if (_audio is proxyServer.AvigilonIntegration.Driver.Audio audioDriver)
            {
                success = isCloudOnly
                    ? audioDriver.StartTalk(cameraUuid, streamIdentifier)
                    : audioDriver.OpenMicrophone(cameraUuid, streamIdentifier);
            }

            if (!success)
            {
                return BuildResponse("Audio", cameraUuid, 1, "", true);
            }

            _audioSessions[streamIdentifier] = new AudioSession(cameraUuid, DateTime.Now, true);
            return BuildResponse("Audio", cameraUuid, 0, "");
        }

        /// <summary>
        /// Stops by camera value, not by stream identifier, and removes the session entry before
        /// checking the driver's result, so the local entry is dropped even when the driver reports
        /// failure.
        /// </summary>
        private string StopAudioControl(string cameraUuid, string streamIdentifier, bool isCloudOnly)
        {
            if (_audio == null)
            {
                return BuildResponse("Audio", cameraUuid, CommonErrors.AudioNotSupported, "", true, null, null, true);
            }

            bool success = false;

            if (_audio is proxyServer.AvigilonIntegration.Driver.Audio audioDriver)
            {
                success = isCloudOnly
                    ? audioDriver.StopTalk(cameraUuid)
                    : audioDriver.CloseMicrophone(cameraUuid);
            }

            _audioSessions.Remove(streamIdentifier);

            if (!success)
            {
                return BuildResponse("Audio", cameraUuid, 1, "", true);
            }

            return BuildResponse("Audio", cameraUuid, 0, "");
        }

        public override bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            try
            {
                // streamingId is read as the integer camera key in _sensorsMap; a non-numeric id
                // or a key that is absent throws and the method returns false.
                string cameraUuid = _sensorsMap[deviceId][Convert.ToInt32(streamingId)].ToString();
                return _audio?.SendAudio(cameraUuid, data) is true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending audio data: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region 12. Snapshot

        /// <summary>
        /// 12.1  GetCaptureImage overload
        /// </summary>
        public override string Snapshot(NameValueCollection queryString)
        {
            try
            {
                string cameraNumber = queryString["cameraid"] ?? queryString["camid"];
                string time = queryString["time"];
                // The external id comes from uniqueIdFromExternalSensor here, unlike
                // externalSensorId in the streaming and playback paths; it is what the snapshot
                // driver receives, while the camera number is only validated.
                string uniqueIdFromExternalSensor = queryString["uniqueIdFromExternalSensor"];
                
                if (!string.IsNullOrEmpty(cameraNumber))
                {
                    return Snapshot(cameraNumber, time, uniqueIdFromExternalSensor);
                }
                else
                    return BuildResponse("Snapshot", null, CommonErrors.InvalidArguments, "", true, null, null, true);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", null, CommonErrors.SnapshotFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// 12.2  GetCaptureImage overload by camera id, time
        /// </summary>
        public override string Snapshot(string cameraId, string time = "", string uniqueIdFromExternalSensor = "")
        {
            try
            {
                // && binds before ||, so this reads "not an integer, or an integer below zero"; 0
                // and positive numbers pass.
                if (!int.TryParse(cameraId, out _) || int.TryParse(cameraId, out int cameraIndex) && cameraIndex < 0)
                {
                    return BuildResponse("Snapshot", cameraId, CommonErrors.InvalidCameraId, "", true, null, null, true);
                }

                if (string.IsNullOrWhiteSpace(time))
                {
                    // Without a time a live frame is fetched; a null driver gives null bytes and a
                    // SnapshotFailed response.
                    var liveBytes = _snapshot?.GetLive(uniqueIdFromExternalSensor);
                    return BuildSnapshotResponse(liveBytes);
                }

                if (!TryParseToUnixMs(time, out var epochMs))
                {
                    return BuildResponse("Snapshot", cameraId, CommonErrors.InvalidTimeFormat, "Invalid time format. Use epoch milliseconds or ISO 8601", true, null, null, true);
                }

                // Historic path: try the requested instant, fall back to a live frame when that
                // yields nothing, then try the instant once more before giving up.
                var histBytes = _snapshot?.GetAtTime(uniqueIdFromExternalSensor, DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime);

                if (histBytes == null || histBytes.Length == 0)
                {
                    histBytes = _snapshot?.GetLive(uniqueIdFromExternalSensor);
                }

                if (histBytes == null || histBytes.Length == 0)
                {
                    histBytes = _snapshot?.GetAtTime(uniqueIdFromExternalSensor, DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime);
                }

                return BuildSnapshotResponse(histBytes);
            }
            catch (Exception ex)
            {
                return BuildResponse("Snapshot", cameraId, CommonErrors.SnapshotFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// The image travels as Base64 and this success JSON is not posted to callbackUrl; null or
        /// empty data goes through BuildResponse as SnapshotFailed.
        /// </summary>
        private string BuildSnapshotResponse(byte[] data, bool timeBased = false)
        {
            if (data == null || data.Length == 0)
            {
                return BuildResponse("Snapshot", null, CommonErrors.SnapshotFailed, timeBased ? "No image available at requested time" : "No image available", true, null, null, true);
            }

            var response = new
            {
                errorCode = 0,
                status = "Success",
                statusCode = 200,
                response = Convert.ToBase64String(data)
            };

            return JsonConvert.SerializeObject(response);
        }

        #endregion

        #region Relay

        /// <summary>
        /// 13.1  Relay
        /// </summary>
        public override string Relay(NameValueCollection queryString)
        {
            // Rebuilds the SDK camera map on each call, finds the camera by external id, then the
            // digital output registered under that camera's display name, and triggers it once.
            // action is only echoed back as state, and every miss returns errorCode -2 as an
            // application error.
            string uniqueIdFromExternalSensor = queryString["uniqueIdFromExternalSensor"];
            if (uniqueIdFromExternalSensor != null)
            {
                _sdkManager.InitializeCameraMap();
                if (_sdkManager._deviceIdCameraEntityMap.ContainsKey(uniqueIdFromExternalSensor))
                {
                    ICamera camera = _sdkManager._deviceIdCameraEntityMap[uniqueIdFromExternalSensor];
                    string cameraName = camera.DisplayName ?? "";
                    if (!string.IsNullOrEmpty(cameraName))
                    {
                        if (_sdkManager._deviceIdOutputEntityMap.ContainsKey(cameraName))
                        {
                            IEntityDigitalOutput digitalOut = _sdkManager._deviceIdOutputEntityMap[cameraName];
                            if (digitalOut != null)
                            {
                                digitalOut.Trigger();
                                return BuildResponseJsonWithState("Relay Control request success", queryString["action"]);
                            }
                            else
                                return BuildResponse("Relay", null, -2, "", true, null, null, true);
                        }
                    }
                    else
                        return BuildResponse("Relay", null, -2, "", true, null, null, true);
                }
            }
            return BuildResponse("Relay", null, -2, "", true, null, null, true);
        }

        /// <summary>
        /// 13.2  Relay overload
        /// </summary>
        public override string Relay(string relayId, int flag, bool state = true)
        {
            // Defers to the base implementation; no Avigilon relay handling is done by id.
            return base.Relay(relayId, flag, state);
        }

        /// <summary>
        /// Same callback-posting pattern as BuildResponse with a state field added and no SDK error
        /// merging; a failed post is written to the console and the JSON is still returned.
        /// </summary>
        private string BuildResponseJsonWithState(object message, string state, string socketUrl = null, bool errorFlag = false, int errorCode = 0)
        {
            dynamic message2 = new System.Dynamic.ExpandoObject();
            message2.state = state;
            message2.DeviceID = deviceId;
            message2.errorFlag = errorFlag;
            message2.errorCode = errorCode;
            message2.response = message;
            if (socketUrl != null)
                message2.socketUrl = socketUrl;
            string jsonReturn = JsonConvert.SerializeObject(message2);
            try
            {
                PostMessage.SendPost(callbackUrl, jsonReturn);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to send to the callback url. " + e.ToString());
            }
            return jsonReturn;
        }

        #endregion

        #region 6. Utility & App

        /// <summary>
        /// 6.7  Helper methods
        /// </summary>
        private bool TryGetCameraUuid(string cameraId, out string cameraUuid)
        {
            // Pure lookup: the id must parse as an int and be present under deviceId; nothing is
            // fetched from the SDK and the map is not changed.
            cameraUuid = null;
            if (!int.TryParse(cameraId, out int cameraIndex))
                return false;
            if (!_sensorsMap.ContainsKey(deviceId) || !_sensorsMap[deviceId].ContainsKey(cameraIndex))
                return false;
            cameraUuid = _sensorsMap[deviceId][cameraIndex];
            return true;
        }

        private bool TryAddCameraUuid(string cameraId, string externalSensorId)
        {
            // Stores the camera's SDK display name under the given integer key for deviceId,
            // creating the inner dictionary if needed and overwriting any existing value; a found
            // camera with an empty display name returns false.
            if (!int.TryParse(cameraId, out int cameraIndex))
                return false;
            // The map is built on demand, so a miss rebuilds it from the NVR once, as
            // FindCameraEntity does.
            if (!_sdkManager._deviceIdCameraEntityMap.ContainsKey(externalSensorId))
                _sdkManager.InitializeCameraMap();
            if (_sdkManager._deviceIdCameraEntityMap.ContainsKey(externalSensorId))
            {
                ICamera camera = _sdkManager._deviceIdCameraEntityMap[externalSensorId];
                string cameraName = camera.DisplayName ?? "";
                
                if (!_sensorsMap.ContainsKey(deviceId))
                {
                    _sensorsMap[deviceId] = new Dictionary<int, string>();
                }
                if (!string.IsNullOrEmpty(cameraName))
                {
                    _sensorsMap[deviceId][cameraIndex] = cameraName; 
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a plain unsigned number or a value whose second underscore-separated part is
        /// one. Examples: "7" gives 7, "cam_12_x" gives 12, and "Live_D1_3" returns false because
        /// "D1" is not numeric.
        /// </summary>
        private bool TryParseCameraId(string cameraId, out int parsedId)
        {
            parsedId = 0;

            if (string.IsNullOrEmpty(cameraId))
            {
                return false;
            }

            if (uint.TryParse(cameraId, out uint uuid))
            {
                parsedId = (int)uuid;
                return true;
            }

            var parts = cameraId.Split('_');
            if (parts.Length > 1 && uint.TryParse(parts[1], out uint uuid2))
            {
                parsedId = (int)uuid2;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Searches by value because callers hold the stream id, not the camera key; only the first
        /// matching entry is removed.
        /// </summary>
        private void RemoveStreamFromMap(string streamId)
        {
            var sensorEntry = _videoStreamMap.FirstOrDefault(kvp => kvp.Value == streamId);
            if (!string.IsNullOrEmpty(sensorEntry.Key))
            {
                _videoStreamMap.Remove(sensorEntry.Key);
            }
        }

        /// <summary>
        /// Any id without a playback prefix counts as live, so ids of other shapes are treated as
        /// live streams.
        /// </summary>
        private bool IsLiveStream(string streamingId)
        {
            return streamingId.StartsWith("Live_") || (!streamingId.StartsWith("PlyBck_") && !streamingId.StartsWith("playback_"));
        }

        private bool IsPlaybackStream(string streamingId)
        {
            return streamingId.StartsWith("PlyBck_") || streamingId.StartsWith("playback_");
        }


        /// <summary>
        /// 6.8  GetCamIdFromStreamingID
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            // When disconnected, a reconnect is attempted first and logged; false is returned only
            // if the device is still not connected, otherwise the camera part is extracted and
            // true returned.
            if (!deviceConnectionState)
            {
                bool status = false;
                Connect(false, ref status, "");
                Logger.Log(BuildResponse("GetCamIdFromStreamingID", null, -1, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + ": Reconnected Device Avigilon.", true, null, null, true), LogType.WebSocketProcessing);
            }
            if (deviceConnectionState)
            {
                if (streamingID.Contains("_"))
                {
                    // Live_ and PlyBck_ ids take the third segment: "Live_D1_3" gives "3",
                    // "PlyBck_D1_2_1000" gives "2". Other ids with two underscores take the text
                    // between them ("x_5_y" gives "5"); anything else is returned whole.
                    if (streamingID.StartsWith("Live_") || streamingID.StartsWith("PlyBck_"))
                    {
                        string[] parts = streamingID.Split('_');
                        if (parts.Length >= 3)
                        {
                            camid = parts[2];
                        }
                        else
                        {
                            camid = streamingID;
                        }
                    }
                    else
                    {
                        int firstUnderscore = streamingID.IndexOf('_');
                        int secondUnderscore = streamingID.IndexOf('_', firstUnderscore + 1);
                        if (secondUnderscore > firstUnderscore)
                        {
                            string camidPart = streamingID.Substring(firstUnderscore + 1, secondUnderscore - firstUnderscore - 1);
                            camid = camidPart;
                        }
                        else
                        {
                            camid = streamingID;
                        }
                    }
                }
                else
                {
                    camid = streamingID;
                }
                return true;
            }
            return false;
        }


        private string BuildResponse(string functionality, string cameraId = null, int errorCode = 0,
            string errorMessage = null, bool errorFlag = false, object additionalData = null, string socketUrl = null, bool isApplicationError = false)
        {
            // For failures not marked as application errors, a nonzero SDK last error overrides
            // errorCode and supplies or extends the message.
            if (!isApplicationError && errorFlag && _sdkManager != null)
            {
                // Example: errorCode 1, empty message and SDK error (5, "Timeout") give errorCode
                // 5 with "Timeout"; with message "Busy" the text becomes "Busy. SDK Error:
                // Timeout". An SDK message already contained in the text is not appended again.
                var lastError = _sdkManager.GetLastError();
                if (lastError.ErrorCode != 0)
                {
                    errorCode = lastError.ErrorCode;
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = lastError.ErrorMessage;
                    }
                    else if (!errorMessage.Contains(lastError.ErrorMessage))
                    {
                        errorMessage = $"{errorMessage}. SDK Error: {lastError.ErrorMessage}";
                    }
                }
            }

            dynamic respText = new System.Dynamic.ExpandoObject();
            respText.errorFlag = errorFlag;
            respText.errorCode = errorCode;
            respText.DeviceID = deviceId;

            string finalErrorMessage = errorMessage;
            // Example: functionality "LiveStream", camera "3", InvalidCameraId and no message give
            // the mapped text plus " for camera 3", or "LiveStream failed for camera 3" when the
            // mapping returns nothing.
            if (string.IsNullOrEmpty(finalErrorMessage) && errorFlag && isApplicationError)
            {
                finalErrorMessage = ErrorCodeMapping.GetErrorMessage(errorCode);
                
                if (string.IsNullOrEmpty(finalErrorMessage))
                {
                    if (!string.IsNullOrEmpty(cameraId))
                    {
                        finalErrorMessage = $"{functionality} failed for camera {cameraId}";
                    }
                    else
                    {
                        finalErrorMessage = $"{functionality} failed";
                    }
                }
                else if (!string.IsNullOrEmpty(cameraId))
                {
                    finalErrorMessage = $"{finalErrorMessage} for camera {cameraId}";
                }
            }
            else if (string.IsNullOrEmpty(errorMessage) && errorFlag)
            {
                if (!string.IsNullOrEmpty(cameraId))
                {
                    finalErrorMessage = $"{functionality} failed for camera {cameraId}";
                }
                else
                {
                    finalErrorMessage = $"{functionality} failed";
                }
            }
            
            respText.errorMessage = finalErrorMessage;
            
            // additionalData takes priority as the response body; otherwise failures echo the
            // final message there, and successes carry no response field.
            if (additionalData != null)
            {
                respText.response = additionalData;
            }
            else if (errorFlag && !string.IsNullOrEmpty(finalErrorMessage))
            {
                respText.response = finalErrorMessage;
            }
            
            if (socketUrl != null)
                respText.socketUrl = socketUrl;

            string jsonReturn = JsonConvert.SerializeObject(respText);
            try
            {
                // Every response built here is also posted to callbackUrl; a posting failure is
                // only written to the console, so the caller still receives the JSON.
                PostMessage.SendPost(callbackUrl, jsonReturn);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to send to the callback url. {e}");
            }

            return jsonReturn;
        }

        /// <summary>
        /// Same as BuildResponseJsonWithState without the state field: wraps the message, posts it
        /// to callbackUrl and returns the JSON.
        /// </summary>
        private string BuildResponseJson(object message, string socketUrl = null, bool errorFlag = false, int errorCode = 0)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            response.DeviceID = deviceId;
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.response = message;
            if (socketUrl != null)
                response.socketUrl = socketUrl;
            string json = JsonConvert.SerializeObject(response);
            try
            {
                PostMessage.SendPost(callbackUrl, json);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to send to the callback url. " + e.ToString());
            }
            return json;
        }

        /// <summary>
        /// 6.9  TryParseToUnixMs
        /// </summary>
        private bool TryParseToUnixMs(string input, out long ms)
        {
            // Numbers from 1 to 999,999,999,999 are scaled, e.g. "1000" becomes 1,000,000 ms,
            // while larger, zero or negative numbers are kept as milliseconds. Other text goes
            // through DateTime.TryParse with the result's kind forced to UTC before conversion.
            ms = 0;
            try
            {
                if (long.TryParse(input, out long raw))
                {
                    if (raw > 0 && raw < 1000000000000) // If it looks like seconds
                        ms = raw * 1000L;
                    else
                        ms = raw; // Assume it's already ms
                    return true;
                }
                if (DateTime.TryParse(input, out DateTime dt))
                {
                    ms = new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 7.5  EventSubscribe
        /// </summary>
        /// <param name="requestBody">Optional JSON body with interval configuration</param>
        public string EventSubscribe(string requestBody)
        {
            // Flow: connection and driver checks, a JSON body check, then
            // ProcessEnhancedSubscription parses, validates, replaces any running subscription and
            // starts a new one. Events then reach eventPushUrl through the callback given to the
            // event driver in InitializeDrivers.
            try
            {
                // Validate device state
                var preconditionCheck = ValidateSubscriptionPreconditions();
                if (!preconditionCheck.IsValid)
                {
                    return preconditionCheck.ErrorResponse;
                }

                if (!IsJsonRequest(requestBody))
                {
                    return BuildResponse("EventSubscribe", null, CommonErrors.InvalidArguments, "A JSON body is required", true, null, null, true);
                }

                return ProcessEnhancedSubscription(requestBody);
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscribe: Unexpected error - {ex.Message}", LogType.Error);
                return BuildResponse("EventSubscribe", null, CommonErrors.EventSubscriptionFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Checks only for a leading '{' after whitespace; malformed JSON is caught later by
        /// deserialization.
        /// </summary>
        private bool IsJsonRequest(string requestBody)
        {
            return !string.IsNullOrWhiteSpace(requestBody) && 
                   requestBody.TrimStart().StartsWith("{");
        }

        private string ProcessEnhancedSubscription(string requestBody)
        {
            // The old subscription is stopped only after the new request has parsed and validated,
            // so a bad request leaves the current subscription running.
            try
            {
                // Parse and validate request
                var request = ParseSubscriptionRequest(requestBody);
                if (request == null)
                {
                    return BuildResponse("EventSubscribe", null, CommonErrors.InvalidArguments, "", true, null, null, true);
                }

                var validation = ValidateSubscriptionRequest(request);
                if (!validation.IsValid)
                {
                    return validation.ErrorResponse;
                }

                // Stop any existing subscription
                StopExistingEventSubscription();

                // Start new subscription
                var subscriptionResult = StartEventSubscription(request);
                if (!subscriptionResult.IsSuccess)
                {
                    return BuildResponse("EventSubscribe", null, CommonErrors.EventSubscriptionFailed, subscriptionResult.ErrorMessage, true, null, null, true);
                }

                return BuildSubscriptionSuccessResponse(request, subscriptionResult.SubscriptionId);
            }
            catch (Exception ex)
            {
                Logger.Log($"ProcessEnhancedSubscription: Error - {ex.Message}", LogType.Error);
                return BuildResponse("EventSubscribe", null, CommonErrors.EventSubscriptionFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Returns null for a blank body, a JSON null and parse errors, logging each; the caller
        /// turns null into InvalidArguments.
        /// </summary>
        private EventSubscriptionRequest ParseSubscriptionRequest(string requestBody)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    Logger.Log($"EventSubscription: Request body is empty", LogType.Error);
                    return null;
                }

                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<EventSubscriptionRequest>(requestBody);
                
                if (request == null)
                {
                    Logger.Log($"EventSubscription: Deserialized request is null", LogType.Error);
                    return null;
                }

                return request;
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Failed to parse request - {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Two checks: the request's own Validate, then a case-insensitive match of Identifier
        /// against deviceId, so a body naming another device is rejected.
        /// </summary>
        private ValidationResult ValidateSubscriptionRequest(EventSubscriptionRequest request)
        {
            // Validate request structure
            var (isValid, errorMessage) = request.Validate();
            if (!isValid)
            {
                Logger.Log($"EventSubscription: Request validation failed - {errorMessage}", LogType.Error);
                return ValidationResult.Failure(BuildResponse("EventSubscribe", null, CommonErrors.InvalidArguments, errorMessage, true, null, null, true));
            }

            // Check identifier matches device
            if (!string.Equals(request.Identifier, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log($"EventSubscription: Identifier mismatch - expected {deviceId}, got {request.Identifier}", LogType.Error);
                return ValidationResult.Failure(BuildResponse("EventSubscribe", null, CommonErrors.InvalidArguments, $"Identifier mismatch. Expected: {deviceId}", true, null, null, true));
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Stops only when the concrete driver reports an active subscription, then blocks the
        /// calling thread for 500 ms before the new one starts; errors are logged as warnings and
        /// do not abort the new subscription.
        /// </summary>
        private void StopExistingEventSubscription()
        {
            try
            {
                if (_events is proxyServer.AvigilonIntegration.Driver.EventSubscription eventDriver)
                {
                    if (eventDriver.IsSubscribed())
                    {
                        _events.Stop();
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Error stopping existing subscription - {ex.Message}", LogType.Warning);
            }
        }

        /// <summary>
        /// Subscribe is reached only through the concrete Avigilon EventSubscription type, so any
        /// other driver type yields a failure result; the id is read from the driver after a
        /// successful Subscribe.
        /// </summary>
        private SubscriptionResult StartEventSubscription(EventSubscriptionRequest request)
        {
            try
            {
                Logger.Log($"EventSubscription: Starting subscription - Mode: {(request.ContinuousPolling ? "Continuous" : "Fixed")}, Interval: {request.PollingInterval}s", LogType.Default);

                if (_events is proxyServer.AvigilonIntegration.Driver.EventSubscription eventDriver && eventDriver.Subscribe(request))
                {
                    string subscriptionId = eventDriver.GetSubscriptionId();
                    Logger.Log($"EventSubscription: Started successfully with ID: {subscriptionId}", LogType.Default);
                    return SubscriptionResult.Success(subscriptionId);
                }

                Logger.Log($"EventSubscription: Failed to start subscription", LogType.Error);
                return SubscriptionResult.Failure("Failed to start event subscription");
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Error starting subscription - {ex.Message}", LogType.Error);
                return SubscriptionResult.Failure($"Subscription start error: {ex.Message}");
            }
        }

        private string BuildSubscriptionSuccessResponse(EventSubscriptionRequest request, string subscriptionId)
        {
            try
            {
                dynamic response = new System.Dynamic.ExpandoObject();
                response.errorCode = 0;
                response.errorFlag = false;
                response.DeviceID = deviceId;
                response.response = "Event subscription started successfully";
                response.subscriptionId = subscriptionId;
                response.continuousPolling = request.ContinuousPolling;
                response.pollingInterval = request.PollingInterval;

                // startTime and endTime are reported only in fixed-interval mode with intervals
                // supplied; this success JSON is returned without a callback post.
                if (!request.ContinuousPolling && request.EventIntervals != null)
                {
                    response.startTime = request.EventIntervals.StartEpochMs;
                    response.endTime = request.EventIntervals.EndEpochMs;
                }

                return Newtonsoft.Json.JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Error building success response - {ex.Message}", LogType.Error);
                return BuildResponse("EventSubscription", null, CommonErrors.EventSubscriptionFailed, "Subscription started but response building failed", true, null, null, true);
            }
        }

        public string EventUnsubscribe(string requestBody)
        {
            // The body is optional; when present it must deserialize, pass Validate and name this
            // device. A body that deserializes to JSON null leaves request null and skips both
            // checks.
            try
            {
                // Validate device state
                if (!deviceConnectionState)
                {
                    Logger.Log("EventUnsubscribe: Device not connected", LogType.Warning);
                    return BuildResponse("EventUnsubscribe", null, CommonErrors.DeviceNotConnected, "", true, null, null, true);
                }

                if (_events == null)
                {
                    Logger.Log("EventUnsubscribe: Events capability not available", LogType.Warning);
                    return BuildResponse("EventUnsubscribe", null, CommonErrors.EventsNotSupported, "", true, null, null, true);
                }

                // Parse and validate request body if provided
                EventUnsubscriptionRequest request = null;
                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    try
                    {
                        request = Newtonsoft.Json.JsonConvert.DeserializeObject<EventUnsubscriptionRequest>(requestBody);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"EventUnsubscribe: Failed to parse request: {ex.Message}", LogType.Error);
                        return BuildResponse("EventUnsubscribe", null, CommonErrors.InvalidArguments, $"Invalid request format: {ex.Message}", true, null, null, true);
                    }

                    if (request != null)
                    {
                        var (isValid, errorMessage) = request.Validate();
                        if (!isValid)
                        {
                            Logger.Log($"EventUnsubscribe: Validation failed - {errorMessage}", LogType.Error);
                            return BuildResponse("EventUnsubscribe", null, CommonErrors.InvalidArguments, errorMessage, true, null, null, true);
                        }

                        // Verify device identifier matches
                        if (!string.Equals(request.Identifier, deviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Log($"EventUnsubscribe: Identifier mismatch - expected {deviceId}, got {request.Identifier}", LogType.Error);
                            return BuildResponse("EventUnsubscribe", null, CommonErrors.InvalidArguments, $"Identifier mismatch. Expected: {deviceId}", true, null, null, true);
                        }
                    }
                }

                // Check if there's an active subscription
                bool wasSubscribed = false;
                string subscriptionId = null;
                if (_events is proxyServer.AvigilonIntegration.Driver.EventSubscription eventDriver)
                {
                    wasSubscribed = eventDriver.IsSubscribed();
                    subscriptionId = eventDriver.GetSubscriptionId();
                }

                // With no active subscription the call still succeeds with errorCode 0 and an
                // explanatory message instead of an error.
                if (!wasSubscribed)
                {
                    Logger.Log("EventUnsubscribe: No active subscription found", LogType.Warning);
                    return BuildResponse("EventUnsubscribe", null, 0, "No active event subscription found", false);
                }

                // Stop the subscription
                _events.Stop();
                Logger.Log($"EventUnsubscribe: Stopped subscription {subscriptionId}", LogType.Default);

                // Build success response
                dynamic response = new System.Dynamic.ExpandoObject();
                response.errorCode = 0;
                response.errorFlag = false;
                response.DeviceID = deviceId;
                response.response = "Event subscription stopped successfully";
                response.subscriptionId = subscriptionId;

                return Newtonsoft.Json.JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                Logger.Log($"EventUnsubscribe: Unexpected error - {ex.Message}\n{ex.StackTrace}", LogType.Error);
                return BuildResponse("EventUnsubscribe", null, CommonErrors.EventUnsubscriptionFailed, ex.Message, true, null, null, true);
            }
        }

        /// <summary>
        /// Used by EventSubscribe before the body is read; building the failure response here also
        /// posts it to callbackUrl.
        /// </summary>
        private ValidationResult ValidateSubscriptionPreconditions()
        {
            if (!deviceConnectionState)
            {
                Logger.Log($"EventSubscription: Device not connected", LogType.Error);
                return ValidationResult.Failure(BuildResponse("EventSubscription", null, CommonErrors.DeviceNotConnected, "", true, null, null, true));
            }

            if (_events == null)
            {
                Logger.Log($"EventSubscription: Events capability not available", LogType.Error);
                return ValidationResult.Failure(BuildResponse("EventSubscription", null, CommonErrors.EventsNotSupported, "", true, null, null, true));
            }

            return ValidationResult.Success();
        }


        protected override void Dispose(bool disposing)
        {
            // On explicit disposal only the connect helper is disposed here; the base class then
            // runs its own disposal.
            if (disposing)
            {
                _connect?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

    }
}
