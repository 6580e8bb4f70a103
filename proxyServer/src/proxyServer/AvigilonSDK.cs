/*
 * Wraps one Avigilon control center and a single NVR connection for the proxy. Connect finds or
 * registers the recorder, and Login authenticates and waits for devices. Later calls find cameras
 * in a map keyed by display name, which is rebuilt on authentication and on any lookup miss.
 * Camera commands (preset and continuous PTZ, relay trigger, timeline query) act through that map
 * or the NVR and throw when the SDK reports an error. Live video, local audio and cloud audio
 * streams are held in two dictionaries so they can be stopped by key, and StopAllStream, Logout
 * and Disconnect tear things down. Connect must have returned an NVR before Login or any other
 * method that uses it, since they use the cached NVR directly.
 */
using AvigilonDotNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Serilog;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Threading;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Dynamic;
using Serilog.Sinks.File;


namespace proxyServer
{
    public class AvigilonSDK
    {
        public readonly AvigilonDotNet.AvigilonSdk _sdk;
        public readonly IAvigilonControlCenter _controlCenter;
        /// <summary>
        /// Cached after the first successful Connect; every later Connect returns it unchanged, and
        /// Disconnect clears it.
        /// </summary>
        private INvr _nvr;
        /// <summary>
        /// Upper bound in seconds for each polling loop (NVR discovery, device arrival, query
        /// completion); each loop sleeps 500 ms per try, so about 20 tries.
        /// </summary>
        private const int _waitSeconds = 10;
        /// <summary>
        /// Keyed by camera DisplayName, not by an id; when two cameras share a name, the first one
        /// found is kept.
        /// </summary>
        private readonly IDictionary<string, IEntityCamera> _cameraMap = new Dictionary<string, IEntityCamera>();
        /// <summary>
        /// Holds live video streams keyed by the identifier passed to StartStream, and local audio
        /// streams keyed by that identifier plus "Audio".
        /// </summary>
        private readonly IDictionary<string, VideoStream> _videoStreamMap = new Dictionary<string, VideoStream>();
        /// <summary>
        /// Holds cloud audio input streams keyed by the camera identifier plus "_Audio";
        /// SendAudioData writes into these.
        /// </summary>
        private readonly IDictionary<string, IAudioInStream> _audioStreamMap = new Dictionary<string, IAudioInStream>();

        /// <summary>
        /// Builds the SDK and the one control center, which auto-discovers NVRs and runs in service
        /// mode; every other member works through this control center.
        /// </summary>
        public AvigilonSDK()
        {
            _sdk = new AvigilonDotNet.AvigilonSdk();
            if (_sdk != null)
            {
                var sdkInitParams = new SdkInitParams(6, 14)
                {
                    AutoDiscoverNvrs = true,
                    ServiceMode = true,
                };
                _controlCenter = _sdk.CreateInstance(sdkInitParams);
            }
        }

        /// <summary>
        /// Returns the cached NVR if one exists, ignoring the arguments; otherwise it resolves the
        /// host, registers it with the control center and polls until the NVR object appears.
        /// Returns null when the control center is missing, AddNvr fails, or the NVR is not visible
        /// within about 10 seconds.
        /// </summary>
        public INvr Connect(string hostNameOrIpAddress, int? port)
        {
            if (_nvr != null)
            {
                return _nvr;
            }

            if (_controlCenter == null)
            {
                return null;
            }

            IPAddress ipAddress = null;
            // Validate if the provided string is a valid IP address
            if (!System.Net.IPAddress.TryParse(hostNameOrIpAddress, out ipAddress))
            {
                // A host name is resolved through DNS and the first address is used; a resolution
                // error is rethrown as a plain Exception carrying only the original message.
                try
                {
                    // Resolve hostname to IP address
                    var hostEntries = Dns.GetHostAddresses(hostNameOrIpAddress);
                    if (hostEntries.Length > 0)
                    {
                        ipAddress = hostEntries[0]; // Use the first resolved IP address
                    }
                    else
                    {
                        throw new Exception("No IP addresses found for the given hostname.");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to resolve hostname: {ex.Message}");
                }
            }

            // A null port falls back to the control center's default NVR port.
            var endPoint = new System.Net.IPEndPoint(ipAddress, port ?? _controlCenter.DefaultNvrPortNumber);
            if (_controlCenter.AddNvr(endPoint).IsSuccess())
            {
                // GetNvr is retried every 500 ms until the NVR appears or the 10-second deadline
                // passes.
                var dateTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
                while (DateTime.Now < dateTime && _nvr == null)
                {
                    _nvr = _controlCenter.GetNvr(endPoint.Address);
                    if (_nvr == null)
                    {
                        Thread.Sleep(500);
                    }
                }

                if (_nvr == null)
                {
                    return null;
                }

                return _nvr;
            }

            return null;

        }


        /// <summary>
        /// Requires a prior successful Connect. On success it subscribes to authentication changes,
        /// which rebuild the camera map, then waits up to 10 seconds for devices; it still returns
        /// true if none arrive in time.
        /// </summary>
        public bool Login(string userName, string password)
        {
            var loginResult = _nvr.Login(userName, password);
            if (loginResult != LoginResult.Success)
            {
                return false;
            }

            _nvr.AuthenticatedChanged += _nvr_AuthenticatedChanged;

            var dateTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
            while (DateTime.Now < dateTime && !_nvr.HasDevices)
            {
                Thread.Sleep(500);
            }
            return true;
        }


        private void _nvr_AuthenticatedChanged(bool value)
        {
            if (value)
            {
                InitializeCameraNdDigitalOutputMap();
            }
        }

        /// <summary>
        /// Clears and refills the camera map by walking every entity of every device on the NVR;
        /// when the NVR reports no devices the map stays empty. Only camera entities are stored.
        /// </summary>
        public void InitializeCameraNdDigitalOutputMap()
        {
            _cameraMap.Clear();
            if (_nvr.HasDevices)
            {
                foreach (var device in _nvr.Devices)
                {
                    foreach (var entity in device.Entities)
                    {
                        if (entity.Type == EntityType.Camera)
                        {
                            var cameraEntity = entity as IEntityCamera;
                            if (!_cameraMap.ContainsKey(cameraEntity.DisplayName))
                            {
                                _cameraMap.Add(cameraEntity.DisplayName, cameraEntity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a camera to a stored preset; the preset text is parsed as an unsigned 16-bit
        /// number, which throws on non-numeric text, and narrowed to a byte for the SDK.
        /// </summary>
        public void PtzControl(string cameraIdentifier, string preset)
        {
            var cameraEntity = FindCameraEntity(cameraIdentifier);
            var ptz = cameraEntity.GetControllingPtz();
            var result = ptz.DoPtzPresetAction(PtzPresetAction.GoTo, (byte)Convert.ToUInt16(preset));

            if (result.IsError())
            {
                throw new Exception("Preset action failed. " + result.ToString());
            }
        }

        /// <summary>
        /// Triggers a digital output found by entity id on the NVR. When the NVR has no devices or
        /// the id names an entity of another type, nothing is triggered and no error is raised,
        /// because result stays Success.
        /// </summary>
        public void RelayControl(string digitalOutputId)
        {
            var result = AvgError.Success;
            if (_nvr.HasDevices)
            {
                var digitalOutput = _nvr.GetEntityById(digitalOutputId);
                if (digitalOutput.Type == EntityType.DigitalOutput)
                {
                    result = (digitalOutput as IEntityDigitalOutput).Trigger();
                }
            }

            if (result.IsError())
            {
                throw new Exception("RelayControl action failed. " + result.ToString());
            }
        }


        /// <summary>
        /// Starts continuous motion; the camera must report both continuous pan/tilt and continuous
        /// zoom support, otherwise this throws before moving.
        /// </summary>
        public void PtzControl(string cameraIdentifier, string action, double speed)
        {
            var cameraEntity = FindCameraEntity(cameraIdentifier);
            var ptz = cameraEntity.GetControllingPtz();
            if ((ptz.Capabilities & PtzEntityCapabilities.SupportContinuousPtz) != 0 && (ptz.Capabilities & PtzEntityCapabilities.SupportContinuousZoom) != 0)
            {
                float panSpeed = 0;
                float tiltSpeed = 0;
                float zoomSpeed = 0;
                // A speed of 0.25 is used unchanged and any other value is scaled by 0.1, e.g.
                // speed 5 gives 0.5 and speed 1 gives 0.1.
                float defaultSpeed = (float)((speed == 0.25) ? speed : 0.10 * speed);
                // U, R and Z+ give positive values and D, L and Z- negative ones; an unrecognised
                // action leaves all three speeds at 0.
                switch (action)
                {
                    case "U":
                        tiltSpeed = defaultSpeed;
                        break;
                    case "UR":
                        panSpeed = defaultSpeed; tiltSpeed = defaultSpeed;
                        break;
                    case "UL":
                        panSpeed = -defaultSpeed; tiltSpeed = defaultSpeed;
                        break;
                    case "D":
                        tiltSpeed = -defaultSpeed;
                        break;
                    case "DR":
                        panSpeed = defaultSpeed; tiltSpeed = -defaultSpeed;
                        break;
                    case "DL":
                        panSpeed = -defaultSpeed; tiltSpeed = -defaultSpeed;
                        break;
                    case "R":
                        panSpeed = defaultSpeed;
                        break;
                    case "L":
                        panSpeed = -defaultSpeed;
                        break;
                    case "Z+":
                    // Percent-encoded form of Z+.
                    case "Z%2B":
                        zoomSpeed = defaultSpeed;
                        break;
                    case "Z-":
                        zoomSpeed = -defaultSpeed;
                        break;
                }

                // The movement mask names Pan, Tilt and Zoom, so all three speeds take effect.
                var result = ptz.PtzContinuous(PtzMovement.Pan | PtzMovement.Tilt | PtzMovement.Zoom, panSpeed, tiltSpeed, zoomSpeed);
                if (result.IsError())
                {
                    throw new Exception("Ptz control action failed. " + result.ToString());
                }
            }
            else
            {
                throw new Exception("Camera doesn't have continuous pan/tilt/zoom ptz capability");
            }
        }


        /// <summary>
        /// Finds the camera by cameraUuid and queries recording events for its device over the time
        /// range; deviceId and cameraId are only copied into the clips. Returns clips sorted by
        /// start time, or throws if the query fails to execute or does not finish within about 10
        /// seconds.
        /// </summary>
        public List<Clip> QueryTimeline(string deviceId, string cameraId, string cameraUuid, DateTime startTime, DateTime endTime)
        {
            var cameraEntity = FindCameraEntity(cameraUuid);

            // Query resolved, start new query
            var deviceIds = new List<string>();
            deviceIds.Add(cameraEntity.DeviceId);
            var query = _nvr.QueryTimelineEvents(startTime, endTime, deviceIds, TimelineEventPrecision.Exact);
            var result = query.Execute();

            if (result.IsError())
            {
                throw new Exception("Timeline events query failed. " + result.ToString());
            }

            // Polls the query state every 500 ms; Completed, Canceled and Error all end the wait,
            // and results are read in each of those cases.
            var dateTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
            var isFinished = false;
            while (DateTime.Now < dateTime && !isFinished)
            {
                switch (query.State)
                {
                    case QueryState.Submitted:
                    case QueryState.Processing:
                        Thread.Sleep(500);
                        break;

                    case QueryState.Completed:
                    case QueryState.Canceled:
                    case QueryState.Error:
                        isFinished = true;
                        break;

                    default:
                        break;
                }
            }

            if (!isFinished)
            {
                throw new Exception("Timeline events query failed.");
            }

            // get query results
            var queryResults = query.GetQueryResults(false);
            List<Clip> clipList = null;
            clipList = new List<Clip>();
            // A null results collection is treated as empty.
            foreach (var qResult in queryResults ?? Enumerable.Empty<AvigilonDotNet.IQueryResult>())
            {
                if (qResult != null && qResult.Type == QueryResultType.Events)
                {
                   
                    var qTlResult = qResult as IQueryResultEvents;
                    foreach (var timelineEvent in qTlResult.Results ?? Enumerable.Empty<IQueryResultEvents.Result>())
                    {
                        // An event without its linked event cannot give an end time, so it is
                        // skipped.
                        if (timelineEvent.originalEvent == null || timelineEvent.linkedEvent == null)
                        {
                            continue;
                        }
                        // Three start/stop pairs become clips: continuous recording gives
                        // recordtype "continuous", while event recording and arm recording both
                        // give "event". Timestamps pass through DateTimeOffset, which treats
                        // non-UTC times as local, and become Unix milliseconds.
                        if (timelineEvent.originalEvent.Category == EventCategory.Recording)
                        {
                            if (timelineEvent.originalEvent.Type == EventType.RecordContinuous && timelineEvent.linkedEvent.Type == EventType.StopRecordingContinuous)
                            {
                            Clip clip = new Clip() {
                                identifier = deviceId,
                                camid = cameraId,
                                starttime = (new DateTimeOffset(timelineEvent.originalEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                endtime = (new DateTimeOffset(timelineEvent.linkedEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                recordtype = "continuous"
                            };
                            clipList.Add(clip);    

                            }
                            else if (timelineEvent.originalEvent.Type == EventType.RecordEvent && timelineEvent.linkedEvent.Type == EventType.StopRecordingEvent)
                            {
                                Clip clip = new Clip()
                                {
                                    identifier = deviceId,
                                    camid = cameraId,
                                    starttime = (new DateTimeOffset(timelineEvent.originalEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                    endtime = (new DateTimeOffset(timelineEvent.linkedEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                    recordtype = "event"
                                };
                                clipList.Add(clip);

                            }else if (timelineEvent.originalEvent.Type == EventType.ArmRecording && timelineEvent.linkedEvent.Type == EventType.ArmStopRecording)
                            {
                                Clip clip = new Clip()
                                {
                                    identifier = deviceId,
                                    camid = cameraId,
                                    starttime = (new DateTimeOffset(timelineEvent.originalEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                    endtime = (new DateTimeOffset(timelineEvent.linkedEvent.TimeStamp)).ToUnixTimeMilliseconds(),
                                    recordtype = "event"
                                };
                                clipList.Add(clip);

                            }
                        }
                    }
                }
            }


            // Ascending by start time, so clips of the three pair kinds are interleaved in time
            // order.
            clipList.Sort((a, b) => a.starttime.CompareTo(b.starttime));

            return clipList;
        }

        /// <summary>
        /// Starts a live JPEG frame stream for a camera unless the map already holds one under the
        /// same key, in which case it returns false. The stream is added only after it has started,
        /// so a failure leaves no entry, and the error is rethrown with the original as its inner
        /// exception.
        /// </summary>
        public bool StartStream(Device device ,string cameraUuid, string streamIdentifier)
        {
            if (!_videoStreamMap.ContainsKey(cameraUuid))
            {
                try
                {
                    var cameraEntity = FindCameraEntity(cameraUuid);
                    var videoStream = new VideoStream(device ,_controlCenter, cameraEntity, streamIdentifier);
                    videoStream.CreateStreamGroup(PlaybackMode.Live);
                    videoStream.StartStream();
                    _videoStreamMap.Add(cameraUuid, videoStream);
                    return true;
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to start stream. ", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Handles two audio paths chosen by isCloudOnly. The cloud path opens or closes an NVR
        /// audio input stream under the key plus "_Audio"; the local path creates a stream window
        /// with audio under the key plus "Audio" in the video map. Any exception is rethrown
        /// wrapped.
        /// </summary>
        public bool StartAudioStream(Device device, string cameraUuid, string streamIdentifier, bool state, bool isCloudOnly)
        {
            try
            {
                if (isCloudOnly)
                {
                    Console.WriteLine("Cloud audio triggered for : " + cameraUuid);
                    string msg = string.Format("Cloud audio triggered for : {0} :: State : {1} ", cameraUuid, state);
                    DateTime new_time_stamp = DateTime.Now;
                    Logger.Log(msg + new_time_stamp.ToString(), LogType.Default);

                    // Handle audio for cameras without video capability
                    string audioStreamKey = cameraUuid + "_Audio";
                    
                    // Turning audio off returns true even when no cloud stream existed.
                    if (!state)
                    {

                        // Stop audio if currently active
                        if (_audioStreamMap.ContainsKey(audioStreamKey))
                        {
                            var audioStreamControl = _audioStreamMap[audioStreamKey];
                            audioStreamControl.Dispose();
                            _audioStreamMap.Remove(audioStreamKey);
                        
                        }
                        return true;
                    }
                    else
                    {

                        var cameraEntity = FindCameraEntity(cameraUuid);
                        if (cameraEntity == null)
                        {
                            Console.WriteLine("Camera not found: " + cameraUuid);
                            return false;
                        }

                        // The stream is opened for 16 kHz 16-bit PCM; SendAudioData passes its
                        // bytes to it as given.
                        var formatParams = new FormatParams(AudioFrequency.Hz16000, AudioFormat.Pcm16);
                        var audioStreamControl = _nvr.CreateAudioInStream(cameraEntity, formatParams);
                        
                        if (audioStreamControl == null)
                        {
                            Console.WriteLine("Failed to create audio stream for camera: " + cameraUuid);
                            return false;
                        }

                        // Indexer assignment replaces any stream already stored under this key.
                        _audioStreamMap[audioStreamKey] = audioStreamControl;
                        Console.WriteLine("Audio stream started successfully for camera: " + cameraUuid);
                        return true;
                    }
                }

                Console.WriteLine("Local audio triggered for : " + cameraUuid);
                string msg2 = string.Format("Local audio triggered for : {0} :: State : {1} ", cameraUuid, state);
                DateTime new_time_stamp2 = DateTime.Now;
                Logger.Log(msg2 + new_time_stamp2.ToString(), LogType.Default);


                // The camera is looked up even when turning audio off, so an unknown camera throws
                // for both states.
                var cameraEntity2 = FindCameraEntity(cameraUuid);

                string streamKey = cameraUuid + "Audio";
                bool isAudioStarted = false;

                // Any earlier local audio stream is disposed first, so state false only tears down
                // and returns false.
                if (_videoStreamMap.ContainsKey(streamKey))
                {
                    _videoStreamMap[streamKey].Dispose();
                    _videoStreamMap.Remove(streamKey);
                }

                if (state)
                {

                    var videoStream = new VideoStream(device, _controlCenter, cameraEntity2, streamIdentifier);
                    videoStream.CreateStreamGroup(PlaybackMode.Live);
                    // The stream is kept only when StartAudio reports a stream window; otherwise
                    // it is disposed at once.
                    isAudioStarted = videoStream.StartAudio(state);
                    if (isAudioStarted)
                    {
                         Console.WriteLine("Local audio Connected for : " + cameraUuid);
                         _videoStreamMap.Add(streamKey, videoStream);
                    }
                    else {
                        videoStream.Dispose();
                    }
                    
                }
                return isAudioStarted;

            }
            catch (Exception ex)
            {
                throw new Exception("Failed to start stream. ", ex);
            }
        }

        /// <summary>
        /// Stops the video stream stored under the key and the cloud audio stream under the key
        /// plus "_Audio". Errors go to the console instead of being thrown, and a stream that
        /// failed to stop stays in its map. Returns true if either stream was stopped.
        /// </summary>
        public bool StopStream(string cameraUuid)
        {
            bool isStopped = false;

            // Handle audio stream stop
            string audioStreamKey = cameraUuid + "_Audio";

            if (_videoStreamMap.TryGetValue(cameraUuid, out VideoStream videoStream))
            {
                try
                {
                    videoStream.StopStream();
                    _videoStreamMap.Remove(cameraUuid);
                    isStopped = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error stopping video stream: " + ex.Message);
                }
            }

            // Also stop any associated audio stream
            if (_audioStreamMap.TryGetValue(audioStreamKey, out IAudioInStream audioStream))
            {
                try
                {
                    audioStream.Dispose();
                    _audioStreamMap.Remove(audioStreamKey);
                    isStopped = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error stopping audio stream: " + ex.Message);
                }
            }

            return isStopped;
        }

        /// <summary>
        /// Keys are copied first because StopStream removes entries while the loop runs; afterwards
        /// both maps are cleared, which also drops entries that failed to stop.
        /// </summary>
        public void StopAllStream()
        {
            if (_videoStreamMap != null)
            {
                var keys = new List<string>(_videoStreamMap.Keys);
                foreach (var key in keys)
                {
                    StopStream(key);
                }
                _videoStreamMap.Clear();
                _audioStreamMap.Clear();
            }
        }

        /// <summary>
        /// Stops all streams before logging out, and clears the camera map only after a successful
        /// logout, so the next lookup rebuilds it.
        /// </summary>
        public void Logout()
        {
            // disconnect all streams
            StopAllStream();


            var result = _nvr.Logout();

            if (result.IsError())
            {
                throw new Exception("Failed to logout from NVR. " + result.ToString());
            }

            _cameraMap.Clear();

        }

        /// <summary>
        /// Forgets the NVR, disposes the control center and shuts down the SDK, in that order.
        /// </summary>
        public void Disconnect()
        {
            _nvr = null;
            _controlCenter.Dispose();
            var result = _sdk.Shutdown();
            if (result.IsError())
            {
                throw new Exception("Failed to shutdown SDK. " + result.ToString());
            }
        }

        /// <summary>
        /// Looks a camera up by display name and rebuilds the map once on a miss; throws rather
        /// than returning null when it is still absent.
        /// </summary>
        private IEntityCamera FindCameraEntity(string cameraIdentifier)
        {
            if (!_cameraMap.ContainsKey(cameraIdentifier))
            {
                InitializeCameraNdDigitalOutputMap();
                if (!_cameraMap.ContainsKey(cameraIdentifier))
                {
                    throw new Exception("Unable to find the camera entity with Uuid - " + cameraIdentifier);                   
                }
            }

            return _cameraMap[cameraIdentifier];
        }

        /// <summary>
        /// Pushes one chunk of audio to the cloud audio stream opened by StartAudioStream. Returns
        /// false instead of throwing for empty input, a missing stream, an SDK error or an
        /// exception; an exception also removes the stream from the map.
        /// </summary>
        public bool SendAudioData(string cameraUuid, byte[] audioData)
        {
            if (string.IsNullOrEmpty(cameraUuid) || audioData == null || audioData.Length == 0)
            {
                Console.WriteLine("Invalid parameters: camera UUID or audio data is null/empty");
                return false;
            }

            string audioStreamKey = cameraUuid + "_Audio";

            try
            {
                if (!_audioStreamMap.ContainsKey(audioStreamKey))
                {
                    Console.WriteLine("No audio stream found for camera: " + cameraUuid);
                    return false;
                }

                var audioStreamControl = _audioStreamMap[audioStreamKey];
                if (audioStreamControl == null)
                {
                    Console.WriteLine("Audio stream is null for camera: " + cameraUuid);
                    _audioStreamMap.Remove(audioStreamKey);
                    return false;
                }

                Console.WriteLine($"Sending audio chunk size: {audioData.Length}");
                var result = audioStreamControl.SendData(audioData);
                if (result.IsError())
                {
                    Console.WriteLine($"Error sending audio chunk(size: {audioData.Length}): {result}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in SendAudioData: " + ex.Message);
                
                // Remove invalid stream on exception
                if (_audioStreamMap.ContainsKey(audioStreamKey))
                {
                    _audioStreamMap.Remove(audioStreamKey);
                }
                
                return false;
            }
        }

    }
}
