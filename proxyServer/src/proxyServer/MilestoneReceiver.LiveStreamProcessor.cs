/*
 * Starts, stops and changes live camera streams, and answers every request with a serialized JSON
 * object. A stop request closes the source stored in portList under the streaming id, then removes
 * its queue, its portList entry and its actionList entry. A start request without a streaming id
 * resolves the camera to a Guid, finds its Item in cameraListCache and builds a JPEGLiveSource. It
 * registers the source in portList, configures and initialises it, hooks its content and status
 * events, and returns websocket URLs that carry the new id. A request with an id changes the size,
 * frame rate and other settings of the existing source, or replies without touching it when
 * nothing differs. Any exception is logged and ends in the generic failure object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using proxyServer.models;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.SDK.Media;
using VideoOS.Platform.Util;

namespace proxyServer
{
    public partial class MilestoneReceiver:Device
    {
        /// <summary>
        /// Every path returns JSON in which errorCode 0 means success and -1 means failure. In the
        /// change path a null live setting means "leave as is". A width or height of 0 is replaced
        /// by the 3840x2160 defaults, so liveWidth 0 with liveHeight 720 gives 3840x720.
        /// </summary>
        private string LiveStreamProcessorRewamp(string cameraIdentifier, string externalSensorId, bool livePlay, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, int? liveWidth, int? liveHeight, int? liveFPS, int? liveCompression, bool? liveNoTransmit, bool? liveKeyFramesOnly, StreamingProtocolType streamingProtocol, bool? isLivePropertyChangeOnly)
        {
            Console.WriteLine("LiveStreamProcessor Rewamp: Start "+ DateTime.Now);
            // This default reply is returned only when the try block throws; every other path
            // builds and returns its own object.
            dynamic error = new System.Dynamic.ExpandoObject();
            error.errorCode = -1;
            error.errorMessage = "Streaming request failed";
            error.DeviceID = deviceId;
            int defaultWidth = 3840;
            int defaultHeight = 2160;
            try
            {
                if (!livePlay)
                {
                    // If needs to end this live streaming session
                    Console.WriteLine("LiveStreamProcessor: Stop Live {0} {1}", streamingid, DateTime.Now);
                    // The lookup yields null for an unknown id. In that case the close step is
                    // skipped, but the removals still run and the reply still reports the stream
                    // as stopped.
                    PortDetails _port_detail = portList.Where(x => x.Key == streamingid).Select(x => x.Value).FirstOrDefault();
                    if (_port_detail != null)
                    {
                        string liveSourceLogMessage = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Live stream STOP/CLOSE : Sensorname :" + _port_detail.SensorName;
                        Logger.Log(SessionManager.ConstructJSON(false, liveSourceLogMessage), LogType.WebSocketProcessing);

                        // The concrete class of the stored source depends on IsLive and
                        // StreamingMediaType, so each branch casts to the matching class before
                        // Close. RAW sources also own a TCP helper whose server is stopped after
                        // the source closes.
                        if (_port_detail.IsLive && _port_detail.JPEGSource != null)
                        {
                            if (_port_detail.StreamingMediaType == StreamingMediaType.RAW)
                            {
                                (_port_detail.JPEGSource as RawLiveSource).Close();
                                _port_detail.TCPHelper.StopTcpServer();
                            }
                            else
                            {
                                (_port_detail.JPEGSource as JPEGLiveSource).Close();
                            }
                        }
                        else if (_port_detail.JPEGSource != null)
                        {
                            if (_port_detail.StreamingMediaType == StreamingMediaType.RAW)
                            {
                                (_port_detail.JPEGSource as RawVideoSource).Close();
                                _port_detail.TCPHelper.StopTcpServer();
                            }
                            else
                            {
                                (_port_detail.JPEGSource as JPEGVideoSource).Close();
                            }

                        }

                        _port_detail = null;
                    }

                    // Teardown runs in a fixed order: queue first, then the portList entry, then
                    // the actionList entry whose StreamID matches.
                    RemoveQueue(streamingid);
                    Console.WriteLine("Closed:" + streamingid);
                    // This reads the key before the Remove on the next line, so it is either
                    // streamingid itself or null when the id was never registered.
                    string streamIdentifier = portList.Where(x => x.Key == streamingid).Select(x => x.Key).FirstOrDefault();
                    portList.Remove(streamingid);
                    // SingleOrDefault throws if two actionList entries share the id, and the
                    // request then ends in the catch block's generic failure reply.
                    var _removeActionListData = actionList.SingleOrDefault(x => x.StreamID == streamIdentifier);
                    actionList.Remove(_removeActionListData);
                    dynamic response = new System.Dynamic.ExpandoObject();
                    response.errorCode = 0;
                    response.errorMessage = "Streaming request stopped :" + streamingid;
                    response.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(response);
                }
                else
                {
                    // Only JPEG is accepted for start and change requests. Any other media type is
                    // refused before any camera lookup.
                    if (streamingMediaType != StreamingMediaType.JPEG)
                    {
                        dynamic errorObj = new System.Dynamic.ExpandoObject();
                        errorObj.errorCode = -1;
                        errorObj.errorMessage = "stream request Failed,Camera not in the list or Could not connect to camera, itemData empty";
                        errorObj.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(errorObj);
                    }
                    // When externalSensorId is given it replaces cameraIdentifier, so it goes into
                    // the Guid parse, the new streaming id and the returned socketUrl.
                    if (!string.IsNullOrEmpty(externalSensorId))
                        cameraIdentifier = externalSensorId;
                    Guid cameraId;
                    // Text that is not a Guid is treated as an integer index into sensorDetails
                    // for this device; "2" selects the entry at index 2, whose text must parse as
                    // a Guid. From here on cameraIdentifier holds that Guid text. Non-numeric text
                    // makes Convert.ToInt32 throw, which leads to the generic failure reply.
                    if (!Guid.TryParse(cameraIdentifier, out cameraId))
                    {
                        cameraIdentifier = sensorDetails[deviceId][Convert.ToInt32(cameraIdentifier)].ToString();

                        if (!Guid.TryParse(cameraIdentifier, out cameraId))
                        {

                            dynamic errorObj = new System.Dynamic.ExpandoObject();
                            errorObj.errorCode = -1;
                            errorObj.errorMessage = "Invalid Command";
                            errorObj.DeviceID = deviceId;
                            return JsonConvert.SerializeObject(errorObj);
                        }
                    }
                    VideoOS.Platform.Item itemData = null;
                    // FirstOrDefault on the pairs gives a default pair with a null Key when the
                    // device has no cached camera list, and that is the test on the next line.
                    var cameras = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                    if (cameras.Key != null)
                    {
                        // itemData stays null when no cached camera has this ObjectId. A new
                        // request then gets the "itemData empty" error.
                        itemData = cameras.Value.Find(c => c.FQID.ObjectId == cameraId);
                    }
                    else
                    {
                        // On a cache miss, getSelectedCamera is called for the device and the
                        // lookup is repeated. If there is still no entry, Value is null and Find
                        // throws into the catch block.
                        getSelectedCamera(deviceId);
                        cameras = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                        itemData = cameras.Value.Find(c => c.FQID.ObjectId == cameraId);
                    }

                    if (string.IsNullOrWhiteSpace(streamingid))
                    {
                        // If new request
                        if (itemData != null)
                        {
                            // Creating Streaming ID
                            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                            // Seconds since the Unix epoch; if the id is already in portList, the
                            // number is moved forward until it is free.
                            int secondsSinceEpoch = (int)t.TotalSeconds;
                            streamingid = cameraIdentifier + "_" + secondsSinceEpoch;
                            while (portList.ContainsKey(streamingid))
                            {
                                secondsSinceEpoch++;
                                streamingid = cameraIdentifier + "_" + secondsSinceEpoch;
                            }
                            // The queue is created under the final unique id. RemoveQueue in the
                            // stop path uses the same key.
                            AddQueue(streamingid);
                            int frameCount = 0;

                            JPEGLiveSource _jpegLiveSource = new JPEGLiveSource(itemData);
                            Logger.Log("portList ==> streamingid : " + streamingid);
                            // The entry is registered before the source is configured and started,
                            // so a later stop or change request can find it by this id.
                            portList.Add(streamingid,
                                    new PortDetails(true, _jpegLiveSource, cameraIdentifier, streamingMediaType, false, null, null, null, frameCount, liveWidth,
                                        liveHeight, liveFPS, liveCompression, liveNoTransmit, liveKeyFramesOnly, itemData.Name));

                            // These source settings are assigned before Init on the following
                            // lines, so they are in place when the source starts.
                            _jpegLiveSource.AllowUpscaling = true;
                            _jpegLiveSource.LiveModeStart = true;
                            _jpegLiveSource.SetKeepAspectRatio(true, true);

                            Console.WriteLine("INIT ==>width :{0} height :{1} FPS :{2} time{3}", liveWidth, liveHeight, liveFPS, DateTime.Now);


                            // Size is applied only when both width and height are given; one
                            // without the other is ignored. The same values feed the adaptive
                            // stream selection, which is set to KeepQualityToPrimaryResolution.
                            if (liveWidth != null && liveHeight != null)
                            {
                                _jpegLiveSource.Width = ((liveWidth.Value == 0) ? defaultWidth : liveWidth.Value);
                                _jpegLiveSource.Height = ((liveHeight.Value == 0) ? defaultHeight : liveHeight.Value);
                                _jpegLiveSource.SetWidthHeight();
                                _jpegLiveSource.StreamSelectionParams.SetStreamAdaptiveResolution(((liveWidth.Value == 0) ? defaultWidth : liveWidth.Value), ((liveHeight.Value == 0) ? defaultHeight : liveHeight.Value));
                                _jpegLiveSource.StreamSelectionParams.StreamSelectionType = VideoOS.Platform.Util.AdaptiveStreaming.StreamSelectionType.KeepQualityToPrimaryResolution;
                            }

                            // A null or 0 FPS leaves the source's own frame rate untouched on
                            // start.
                            if (liveFPS != null && liveFPS != 0)
                            {
                                _jpegLiveSource.FPS = liveFPS.Value;
                            }

                            if (liveCompression != null)
                            {
                                _jpegLiveSource.Compression = liveCompression.Value;
                            }

                            if (liveKeyFramesOnly != null)
                            {
                                _jpegLiveSource.KeyFramesOnly = ((bool)liveKeyFramesOnly);
                            }

                            // The streaming id and the no-transmit flag are attached to the source
                            // object itself; the middle slot is left null.
                            _jpegLiveSource.CustomData = new object[] { streamingid, null, liveNoTransmit };

                            Console.WriteLine("_jpegLiveSource Init  ==>width :{0}" , DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                            // Init runs first, then the content and status handlers are
                            // subscribed, all on one line.
                            _jpegLiveSource.Init(); _jpegLiveSource.LiveContentEvent += JpegLiveSourceLiveNotificationEvent_DirectWebsocket; _jpegLiveSource.LiveStatusEvent += JpegLiveEventSourceNotification;


                            string liveSourceLogMessage = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Live stream INIT ==>width :" + liveWidth.ToString() + "height :" + liveHeight.ToString() + "FPS :" + liveFPS.ToString() + "CamerName :" + itemData.Name;
                            Logger.Log(SessionManager.ConstructJSON(false, liveSourceLogMessage), LogType.WebSocketProcessing);
                            // Best response schenario
                            Console.WriteLine("Response1 prepration started ==> :{0}" ,DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                            dynamic response1 = new System.Dynamic.ExpandoObject();
                            response1.errorCode = 0;
                            // "port" here is deviceId and the camera Guid joined by an underscore,
                            // not a network port. The websocket URLs point to the local server on
                            // BaseServer.port and pass device, camera and streaming id as query
                            // parameters.
                            response1.port = deviceId + "_" + cameraId;
                            response1.pid = currentProcess.Id;
                            response1.streamingid = streamingid;
                            // Only the start reply carries player, streamingmediatype and
                            // controlPortCapabilities; the change and unchanged replies omit them.
                            response1.player = "canvasWS";
                            response1.controlPort = "ws://localhost:"+BaseServer.port+"/controls";
                            response1.streamingmediatype = streamingMediaType.ToString();
                            response1.socketUrl = "ws://localhost:"+BaseServer.port+"/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                            response1.controlPortCapabilities = getControlportCapability("LIVE");
                            string res1 = JsonConvert.SerializeObject(response1);
                            Console.WriteLine("Response1 ==> :{0}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                            return res1;
                        }
                        else
                        {
                            dynamic errorObj = new System.Dynamic.ExpandoObject();
                            errorObj.errorCode = -1;
                            errorObj.errorMessage = "stream request Failed,Camera not in the list or Could not connect to camera, itemData empty";
                            errorObj.DeviceID = deviceId;
                            return JsonConvert.SerializeObject(errorObj);
                        }
                    }
                    else
                    {
                        // If its a resolution change
                        PortDetails _port_detail = portList.Where(x => x.Key == streamingid).Select(x => x.Value).FirstOrDefault();
                        // With width, height and FPS all null the request is a no-op. Any
                        // compression, no-transmit or key-frame values sent with it are also
                        // dropped.
                        if (liveWidth == null && liveHeight == null && liveFPS == null)
                        {
                            //Debounce change
                            Logger.Log("Debouncing change - no value " + DateTime.Now, LogType.WebSocketProcessing);
                            dynamic unchangedReply = new System.Dynamic.ExpandoObject();
                            unchangedReply.errorCode = 0;
                            unchangedReply.port = deviceId + "_" + cameraId;
                            unchangedReply.pid = currentProcess.Id;
                            unchangedReply.streamingid = streamingid;
                            unchangedReply.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                            unchangedReply.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                            return JsonConvert.SerializeObject(unchangedReply);
                        }

                        // Only width, height and FPS are compared, and two nulls compare equal.
                        // The stored values are the substituted ones, so a repeated request with
                        // width 0 compares 3840 against 0 and is applied again.
                        if (_port_detail != null && _port_detail.Height == liveHeight && _port_detail.Width == liveWidth && _port_detail.FPS == liveFPS)
                        {
                            //Debounce change
                            Logger.Log("Debouncing change - no change " + DateTime.Now, LogType.WebSocketProcessing);
                            Console.WriteLine("socketUrl2");
                            dynamic unchangedReply = new System.Dynamic.ExpandoObject();
                            unchangedReply.errorCode = 0;
                            unchangedReply.port = deviceId + "_" + cameraId;
                            unchangedReply.pid = currentProcess.Id;
                            unchangedReply.streamingid = streamingid;
                            unchangedReply.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                            unchangedReply.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                            return JsonConvert.SerializeObject(unchangedReply);
                        }
                        
                        if (_port_detail != null)
                        {
                            // An entry without a source is dropped from portList. The cast below
                            // then yields null, and the reply is "E1".
                            if (_port_detail.JPEGSource == null)
                            {
                                Console.WriteLine("Removing the non-alive streamingid");
                                portList.Remove(streamingid);
                            }
                            // This resolves to the stored source as a JPEGLiveSource. It is null
                            // when there is no source or when the source is of another class, such
                            // as a RAW source.
                            JPEGLiveSource _jpegLiveSource = ((_port_detail != null && _port_detail.JPEGSource == null)) ? null : ((_port_detail != null && _port_detail.JPEGSource != null) ? (_port_detail.JPEGSource as JPEGLiveSource) : null);

                            if (_jpegLiveSource != null)
                            {
                                // Handle LiveJPEG 
                                Console.WriteLine("Change ==>width :{0} height :{1} FPS :{2} time :{3}", liveWidth, liveHeight, liveFPS, DateTime.Now);
                                // SuspendSettingsUpdate and ResumeSettingsUpdate bracket the
                                // changes, so every setter below runs between the two calls.
                                _jpegLiveSource.SuspendSettingsUpdate();
                                _jpegLiveSource.SetKeepAspectRatio(true, true);

                                if (liveWidth != null && liveHeight != null)
                                {
                                    // The new size is also written back to the PortDetails, so the
                                    // debounce check on the next request compares against it.
                                    _port_detail.Width = ((liveWidth.Value == 0) ? defaultWidth : liveWidth.Value); 
                                    _port_detail.Height = ((liveHeight.Value == 0) ? defaultHeight : liveHeight.Value); 
                                    _jpegLiveSource.Width = ((liveWidth.Value == 0) ? defaultWidth : liveWidth.Value);
                                    _jpegLiveSource.Height = ((liveHeight.Value == 0) ? defaultHeight : liveHeight.Value);
                                    _jpegLiveSource.SetWidthHeight();
                                    _jpegLiveSource.StreamSelectionParams.SetStreamAdaptiveResolution(((liveWidth.Value == 0) ? defaultWidth : liveWidth.Value), ((liveHeight.Value == 0) ? defaultHeight : liveHeight.Value));
                                    _jpegLiveSource.StreamSelectionParams.StreamSelectionType = VideoOS.Platform.Util.AdaptiveStreaming.StreamSelectionType.KeepQualityToPrimaryResolution;
                                }

                                // Unlike the start path, an FPS of 0 is passed to the source here.
                                if (liveFPS != null)
                                {
                                    _jpegLiveSource.FPS = liveFPS.Value;
                                    _port_detail.FPS = (liveFPS.Value);
                                }

                                if (liveCompression != null)
                                {
                                    _jpegLiveSource.Compression = liveCompression.Value;
                                    _port_detail.Compression = liveCompression.Value;
                                }

                                if (liveNoTransmit != null)
                                {
                                    // Setting no-transmit replaces the whole CustomData array with
                                    // a new one that keeps the same streaming id.
                                    _jpegLiveSource.CustomData = new object[] { streamingid, null, liveNoTransmit };
                                }

                                if (liveKeyFramesOnly != null)
                                {
                                    _jpegLiveSource.KeyFramesOnly = ((bool)liveKeyFramesOnly);
                                }

                                _jpegLiveSource.ResumeSettingsUpdate();

                                // The change is logged with the requested values as they arrived,
                                // before any default substitution.
                                string changeLogMessage = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Change ==>width :" + liveWidth.ToString() + "height :" + liveHeight.ToString() + "FPS :" + liveFPS.ToString() + "CamerName :" + itemData.Name;
                                Logger.Log(SessionManager.ConstructJSON(false, changeLogMessage), LogType.WebSocketProcessing);
                                Console.WriteLine("socketUrl3");
                                dynamic response1 = new System.Dynamic.ExpandoObject();
                                response1.errorCode = 0;
                                response1.port = deviceId + "_" + cameraId;
                                response1.pid = currentProcess.Id;
                                response1.streamingid = streamingid;
                                response1.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                                response1.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                                return JsonConvert.SerializeObject(response1);
                            }
                            else
                            {

                                // Handle LiveRaw 
                                dynamic errorObj = new System.Dynamic.ExpandoObject();
                                // "E1" is returned when the stored entry has no JPEGLiveSource.
                                errorObj.errorCode = -1;
                                errorObj.errorMessage = "E1";
                                errorObj.DeviceID = deviceId;
                                return JsonConvert.SerializeObject(errorObj);
                            }
                        }
                        else
                        {
                            // The streaming id is not in portList, so there is nothing to change.
                            dynamic errorObj = new System.Dynamic.ExpandoObject();
                            errorObj.errorCode = -1;
                            errorObj.errorMessage = "Streaming failed -not available";
                            errorObj.DeviceID = deviceId;
                            return JsonConvert.SerializeObject(errorObj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace go both to the console and to the websocket log, tagged
                // with externalSensorId. Control then falls through to the generic failure reply.
                Console.WriteLine("Live error: {0}", ex.Message);
                Console.WriteLine("Live errorDetails: {0}", ex.StackTrace);
                string liveSourceExceptionLoMessage = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + "Sensorname :" + externalSensorId + " Live stream Exception :" + ex.Message;
                Logger.Log(SessionManager.ConstructJSON(false, liveSourceExceptionLoMessage), LogType.WebSocketProcessing);
                string liveSourceExceptionStackTraceLogMessage = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + "Sensorname :" + externalSensorId + " Live stream StackTrace :" + ex.StackTrace;
                Logger.Log(SessionManager.ConstructJSON(false, liveSourceExceptionStackTraceLogMessage), LogType.WebSocketProcessing);
            }
            // Reached only after an exception, because every other branch returns earlier.
            return JsonConvert.SerializeObject(error);
        }
    }
}
