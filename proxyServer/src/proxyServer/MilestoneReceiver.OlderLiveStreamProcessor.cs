/*
 * Handles start, configure and stop requests for one camera's live stream and answers each with a
 * JSON string carrying an errorCode plus either a message or the stream details. Starting takes
 * two calls. A call with an empty streamingid registers a new id in portList, starts a TCP server
 * on a free port and returns the connection URLs. A later call with that id attaches a
 * VideoOS.Platform raw or JPEG live source, sets it up and starts it. A call with livePlay false
 * closes the source, stops the TCP server and drops the id from the queue, portList and
 * actionList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Dynamic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VideoOS.Platform.Util;
using VideoOS.Platform.Live;
using System.Windows.Forms;
using System.Windows.Controls;

using Size = System.Windows.Size;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using RectangleF = System.Drawing.RectangleF;
using System.Net;
using WebSocketSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Avigilon.Command;
using VideoOS.Platform.Config;
using System.Net.Sockets;
using VideoOS.Platform.DriverFramework.Evaluation;
using System.Linq.Expressions;
using VideoOS.Platform.SDK.Media;
using System.Collections.Concurrent;
using ExportUSAUserControlPlugin;
using VideoOS.ConfigurationApi.ClientService;
using MasterData = VideoOS.Platform.Data.MasterData;
using MapInfo = VideoOS.Platform.Data.MapInfo;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights;
using System.Speech.Synthesis;
using NAudio.Wave;
using Newtonsoft.Json.Converters;
using proxyServer.models;
using Microsoft.ApplicationInsights.Channel;
using VideoOS.Platform.SDK.Environment;
using Serilog;




namespace proxyServer
{
    public partial class MilestoneReceiver : VideoOS.Platform.Data.Device
    {
        private string LiveStreamProcessor(string cameraIdentifier, bool livePlay, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType,
       int? liveWidth, int? liveHeight, int? liveFPS, int? livecompression, bool? livenoTransmit, bool? livekeyFramesOnly, StreamingProtocolType streamingProtocol, bool? isLivePropertyChangeOnly)
        {
            // Every call is logged with a timestamp so that start, property-change and stop
            // requests can be told apart in console output.
            Console.WriteLine("LiveStreamProcessor: Start " + DateTime.Now);
            // This default failure object is what reaches the caller when an exception is caught.
            // The E-4 and E-5 branches below also reuse it.
            dynamic responseObj = new ExpandoObject();
            responseObj.errorCode = -1;
            responseObj.errorMessage = "Streaming request failed";
            responseObj.DeviceID = deviceId;
            try
            {
                // Stop path: it runs before any camera lookup, so cameraIdentifier is not needed
                // to stop a stream, only streamingid.
                if (livePlay == false)//stop condition
                {
                    Console.WriteLine("LiveStreamProcessor: Stop Live " + DateTime.Now);

                    // portList is keyed by streamingid; FirstOrDefault yields null when the id was
                    // never registered or was already stopped.
                    PortDetails streamingDetails = portList.Where(x => x.Key == streamingid).Select(x => x.Value).FirstOrDefault();
                    if (streamingDetails != null)
                    {
                        // How a source is closed depends on whether it is live and on its media
                        // type, because JPEGSource holds whichever source type was attached, and
                        // each is cast back to that type before Close.
                        if (streamingDetails.IsLive && streamingDetails.JPEGSource != null)
                        {
                            if (streamingDetails.StreamingMediaType == StreamingMediaType.uncompressed)
                            {
                                (streamingDetails.JPEGSource as RawLiveSource).Close();
                                // Live streams stop the per-stream TCP server on close.
                                streamingDetails.TCPHelper.StopTcpServer();
                            }
                            else
                            {
                                (streamingDetails.JPEGSource as JPEGLiveSource).Close();
                                streamingDetails.TCPHelper.StopTcpServer();
                            }
                        }
                        else if (streamingDetails.JPEGSource != null)
                        {
                            // Non-live sources are closed as the playback types RawVideoSource or
                            // JPEGVideoSource; on this path the TCP server is stopped only for the
                            // raw type.
                            if (streamingDetails.StreamingMediaType == StreamingMediaType.uncompressed)
                            {
                                (streamingDetails.JPEGSource as VideoOS.Platform.Data.RawVideoSource).Close();
                                streamingDetails.TCPHelper.StopTcpServer();
                            }
                            else
                            {
                                (streamingDetails.JPEGSource as VideoOS.Platform.Data.JPEGVideoSource).Close();
                            }
                        }
                        else
                        {
                            // A stream that was registered by the first call but never started has
                            // no source yet, so only its TCP server is stopped.
                            streamingDetails.TCPHelper.StopTcpServer();
                        }

                        // This clears only the local variable; the entry itself is taken out of
                        // portList below.
                        streamingDetails = null;
                    }

                    // RemoveQueue undoes the AddQueue made when the id was registered. It runs
                    // even when no PortDetails was found, so an unknown id still gets a cleanup
                    // pass.
                    RemoveQueue(streamingid);
                    Console.WriteLine("Closed:" + streamingid);
                    // streamIdentifier is the key itself when the id is still in portList and null
                    // otherwise. It must be read before the Remove on the next line.
                    string streamIdentifier = portList.Where(x => x.Key == streamingid).Select(x => x.Key).FirstOrDefault();
                    portList.Remove(streamingid);
                    // SingleOrDefault throws if more than one action entry shares this StreamID.
                    // The exception is handled by the outer catch, which returns the default
                    // failure response.
                    ActionListDetails actionListDetails = actionList.SingleOrDefault(x => x.StreamID == streamIdentifier);
                    actionList.Remove(actionListDetails);
                    // The stop reply reports success whether or not the id was found in portList.
                    responseObj.errorCode = 0;
                    responseObj.errorMessage = "Streaming request stopped :" + streamingid;
                    responseObj.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(responseObj);
                }
                // cameraIdentifier may be a Guid string or a numeric index into sensorDetails for
                // this device.
                Guid cameraId;
                if (Guid.TryParse(cameraIdentifier, out cameraId) == false)
                {
                    // The index is turned into the camera's Guid text, which replaces
                    // cameraIdentifier for the rest of the call, including the generated
                    // streamingid and the socket URL. A non-numeric value makes Convert.ToInt32
                    // throw, and the outer catch then answers with the default failure.
                    cameraIdentifier = sensorDetails[deviceId][Convert.ToInt32(cameraIdentifier)].ToString();

                    if (Guid.TryParse(cameraIdentifier, out cameraId) == false)
                    {
                        dynamic responseObj1 = new ExpandoObject();
                        responseObj1.errorCode = -1;
                        responseObj1.errorMessage = "Invalid Command";
                        responseObj1.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(responseObj1);
                    }
                }

                Item itemData = null;
                // cameraListCache entries are key/value pairs; a default pair has a null Key,
                // which marks that this device has not been cached yet.
                var findCameraList = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                if (findCameraList.Key != null)
                {
                    itemData = findCameraList.Value.Find(c => c.FQID.ObjectId == cameraId);
                }
                else
                {
                    // getSelectedCamera is called to fill the cache for this device before it is
                    // searched a second time.
                    getSelectedCamera(deviceId);
                    findCameraList = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                    // If the cache still has no entry for deviceId, Value is null and the Find
                    // call throws. The outer catch then returns the default failure response.
                    itemData = findCameraList.Value.Find(c => c.FQID.ObjectId == cameraId);
                }
                // The camera must exist in the device's cached list; otherwise the request fails
                // before any port or source is allocated.
                if (itemData != null)
                {
                    // An empty streamingid means registration only. A stream id, a queue and a TCP
                    // server are set up here, but no video source is created until a second call
                    // passes this id back.
                    if (string.IsNullOrEmpty(streamingid))
                    {
                        // Whole seconds since the Unix epoch, for example 1700000000. If the id is
                        // already in portList, the timestamp is moved forward until it is free.
                        int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                        // Ids take the form "<camera guid>_<seconds>", for example
                        // "<guid>_1700000000"; a second request in the same second gets
                        // "<guid>_1700000001".
                        streamingid = cameraIdentifier + "_" + timestamp;
                        while (portList.Any(x => x.Key == streamingid))
                        {
                            timestamp++;
                            streamingid = cameraIdentifier + "_" + timestamp;
                        }
                        // The queue is created under the final, unique id, so the collision loop
                        // above must finish first.
                        AddQueue(streamingid);
                        int port = 0;
                        TCPHelper tcpHelper = new TCPHelper(true, false, 60000);
                        port = PortHelper.GetAvailablePort();
                        tcpHelper.StartTcpServer(port);
                        Logger.Log("portList ==> streamingid : " + streamingid, LogType.Default);
                        // The new PortDetails holds no source yet and keeps the requested size,
                        // FPS, compression, noTransmit and keyframe values. Later calls with this
                        // id fall back to these stored values when they pass nulls.
                        portList.Add(streamingid, new PortDetails(true, null, cameraIdentifier, streamingMediaType, false, tcpHelper, new IPEndPoint(IPAddress.Parse("192.168.1.100"), 5000), null, port,
                            liveWidth, liveHeight,
                        liveFPS, livecompression, livenoTransmit, livekeyFramesOnly, null, null));
                        dynamic responseObj2 = new ExpandoObject();
                        responseObj2.errorCode = 0;
                        // Despite its name, the port field holds "deviceId_cameraGuid", not a
                        // number.
                        responseObj2.port = deviceId + "_" + cameraId;
                        responseObj2.pid = currentProcess.Id;
                        responseObj2.streamingid = streamingid;
                        responseObj2.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                        responseObj2.rtsp = "tcp://127.0.0.1:" + port;
                        responseObj2.streamingmediatype = streamingMediaType.ToString();
                        responseObj2.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                        Console.WriteLine((responseObj2.socketUrl));
                        // Only the registration reply carries the LIVE capability list and the
                        // media type; the start replies further down leave them out.
                        responseObj2.controlPortCapabilities = getControlportCapability("LIVE");
                        return JsonConvert.SerializeObject(responseObj2);
                    }
                    else
                    {
                        // Second call: the id must already have been registered by an earlier call
                        // with an empty streamingid.
                        PortDetails streamingDetails = portList.Where(x => x.Key == streamingid).Select(x => x.Value).FirstOrDefault();

                        if (streamingDetails == null)
                        {
                            dynamic responseObj1 = new ExpandoObject();
                            responseObj1.errorCode = -1;
                            responseObj1.errorMessage = "Streaming failed -not available";
                            responseObj1.DeviceID = deviceId;
                            return JsonConvert.SerializeObject(responseObj1);
                        }

                        // The media type stored at registration decides the source type, not the
                        // type passed in this call.
                        if (streamingDetails.StreamingMediaType == StreamingMediaType.uncompressed)
                        {
                            RawLiveSource raw_source;
                            // Whether the source is new is recorded before JPEGSource is assigned
                            // on the next step, so the event handler further down is added just
                            // once per source.
                            bool isNewRawSource = streamingDetails.JPEGSource == null;
                            if (streamingDetails != null && streamingDetails.JPEGSource == null)
                            {
                                raw_source = new RawLiveSource(itemData);
                                streamingDetails.JPEGSource = raw_source;
                            }
                            else if (streamingDetails != null && streamingDetails.JPEGSource != null)
                            {
                                // A stored source that is not a RawLiveSource gives null here,
                                // which leads to the E-4 reply.
                                raw_source = streamingDetails.JPEGSource as RawLiveSource;
                            }
                            else
                            {
                                raw_source = null;
                            }

                            //connecting livesource.
                            if (raw_source != null)
                            {
                                // Unlike the JPEG path, the raw path applies none of the size, FPS
                                // or compression settings; it only enables live mode and raw
                                // output before Init.
                                raw_source.LiveModeStart = true;
                                raw_source.IsRawSource = true;
                                // The lambda captures streamingid so that frames are routed to
                                // this stream. The handler is added only when the source is
                                // first created.
                                if (isNewRawSource)
                                {
                                    raw_source.LiveContentEvent += new EventHandler((sender, e) => { RawLiveSource_LiveContentEvent(sender, e, streamingid, "127"); });
                                }
                                // Init is called on every request for this id, whether or not the
                                // source was just created.
                                raw_source.Init();//update livesource connection and live mode.

                                dynamic responseObj2 = new ExpandoObject();
                                responseObj2.errorCode = 0;
                                responseObj2.port = deviceId + "_" + cameraId;
                                responseObj2.pid = currentProcess.Id;
                                responseObj2.streamingid = streamingid;
                                responseObj2.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                                responseObj2.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                                return JsonConvert.SerializeObject(responseObj2);

                            }
                            else
                            {
                                responseObj.errorCode = -1;
                                responseObj.errorMessage = "E-4";
                                responseObj.DeviceID = deviceId;
                                return JsonConvert.SerializeObject(responseObj);
                            }
                        }
                        else
                        {
                            // JPEG path: the same reuse-or-create rule as the raw path, with
                            // isNewJpegSource recorded before JPEGSource is assigned.
                            JPEGLiveSource jpeg_source;
                            bool isNewJpegSource = streamingDetails.JPEGSource == null;
                            if (streamingDetails != null && streamingDetails.JPEGSource == null)
                            {
                                jpeg_source = new JPEGLiveSource(itemData);
                                streamingDetails.JPEGSource = jpeg_source;
                            }
                            else if (streamingDetails != null && streamingDetails.JPEGSource != null)
                            {
                                // A stored source that is not a JPEGLiveSource gives null here,
                                // which leads to the E-5 reply.
                                jpeg_source = streamingDetails.JPEGSource as JPEGLiveSource;
                            }
                            else
                            {
                                jpeg_source = null;
                            }
                            if (jpeg_source != null)
                            {
                                jpeg_source.LiveModeStart = true;
                                jpeg_source.AllowUpscaling = false;

                                // Each setting takes the request value first, then the value
                                // stored in PortDetails. Width and height default to -1 when both
                                // are null; for example, liveWidth null with a stored Width of 640
                                // gives 640, and both null gives -1.
                                int width = -1, height = -1;
                                if (liveWidth != null)
                                {
                                    width = (int)liveWidth;
                                }
                                else
                                {
                                    if (streamingDetails.Width != null)
                                    {
                                        width = (int)streamingDetails.Width;
                                    }
                                }
                                if (liveHeight != null)
                                {
                                    height = (int)liveHeight;
                                }
                                else
                                {
                                    if (streamingDetails.Height != null)
                                    {
                                        height = (int)streamingDetails.Height;
                                    }
                                }
                                jpeg_source.Width = width;
                                jpeg_source.Height = height;
                                // When neither the request nor PortDetails has FPS, compression or
                                // keyframe values, the source keeps whatever it already had
                                // instead of being reset.
                                if (liveFPS != null)
                                {
                                    jpeg_source.FPS = (int)liveFPS;
                                }
                                else
                                {
                                    if (streamingDetails.FPS != null)
                                    {
                                        jpeg_source.FPS = (int)streamingDetails.FPS;
                                    }
                                }
                                if (livecompression != null)
                                {
                                    jpeg_source.Compression = (int)livecompression;
                                }
                                else
                                {
                                    if (streamingDetails.Compression != null)
                                    {
                                        jpeg_source.Compression = (int)streamingDetails.Compression;
                                    }
                                }
                                if (livekeyFramesOnly != null)
                                {
                                    jpeg_source.KeyFramesOnly = (bool)livekeyFramesOnly;
                                }
                                else
                                {
                                    if (streamingDetails.KeyFramesOnly != null)
                                    {
                                        jpeg_source.KeyFramesOnly = (bool)streamingDetails.KeyFramesOnly;
                                    }
                                }
                                // noTransmit stays null when neither source gives a value, and the
                                // null is passed on as is in CustomData.
                                bool? noTransmit = null;
                                if (livenoTransmit != null)
                                {
                                    noTransmit = (bool)livenoTransmit;
                                }
                                else
                                {
                                    if (streamingDetails.NoTransmit != null)
                                    {
                                        noTransmit = (bool)streamingDetails.NoTransmit;
                                    }
                                }


                                // A fresh Guid is made on every call, so each start or property
                                // change tags the source with a new value alongside the stream id
                                // and TCP helper.
                                Guid guid1 = Guid.NewGuid();
                                Console.WriteLine("Guid :" + guid1);
                                jpeg_source.CustomData = new object[] { streamingid, streamingDetails.TCPHelper, noTransmit, guid1 };//to avoid multiple video frame content to single client

                                // A property-change-only request updates stream selection on the
                                // running source and skips Init.
                                if (isLivePropertyChangeOnly != null && (bool)isLivePropertyChangeOnly)
                                {
                                    // A width and height of exactly 0 select the standard stream.
                                    // Any other pair, including the -1 defaults, takes the
                                    // adaptive branch below.
                                    if (width == 0 && height == 0)
                                    {
                                        jpeg_source.StreamSelectionParams.StreamSelectionType = StreamSelectionType.Standard;
                                    }
                                    else
                                    {
                                        jpeg_source.SetWidthHeight();
                                        // The requested width and height select the stream.
                                        jpeg_source.StreamSelectionParams.SetStreamAdaptiveResolution(width, height);
                                        // This asks for the lowest stream whose resolution is at
                                        // least the requested width and height.
                                        jpeg_source.StreamSelectionParams.StreamSelectionType = StreamSelectionType.LowestStreamWithResolutionAtLeast;
                                    }
                                }
                                else
                                {
                                    // A full request, or one with isLivePropertyChangeOnly null or
                                    // false, calls Init to set up the connection with the settings
                                    // above.
                                    jpeg_source.Init();//update livesource connection and live mode.
                                }
                                // Both handlers are added only when the source is first created.
                                if (isNewJpegSource)
                                {
                                    // Frames and status changes from this source go to these two
                                    // handlers, which are shared by all JPEG streams instead of a
                                    // per-id lambda.
                                    jpeg_source.LiveContentEvent += new EventHandler(JpegLiveSourceLiveNotificationEvent_DirectWebsocket);
                                    jpeg_source.LiveStatusEvent += new EventHandler(JpegLiveEventSourceNotification);
                                }


                                dynamic responseObj2 = new ExpandoObject();
                                responseObj2.errorCode = 0;
                                responseObj2.port = deviceId + "_" + cameraId;
                                responseObj2.pid = currentProcess.Id;
                                responseObj2.streamingid = streamingid;
                                responseObj2.controlPort = "ws://localhost:" + BaseServer.port + "/controls";
                                responseObj2.socketUrl = "ws://localhost:" + BaseServer.port + "/streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + streamingid;
                                return JsonConvert.SerializeObject(responseObj2);
                            }
                            else
                            {
                                responseObj.errorCode = -1;
                                responseObj.errorMessage = "E-5";
                                responseObj.DeviceID = deviceId;
                                return JsonConvert.SerializeObject(responseObj);
                            }

                        }

                    }


                }
                else
                {
                    // The camera id parsed but was not found in the device's cached camera list.
                    dynamic responseObj1 = new ExpandoObject();
                    responseObj1.errorCode = -1;
                    responseObj1.errorMessage = "stream request Failed,Camera not in the list or Could not connect to camera, itemData empty";
                    responseObj1.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(responseObj1);
                }
            }
            catch (Exception error)
            {
                // Any exception in the steps above ends here, and the method then returns the
                // default failure response built at the start.
                Console.WriteLine("Live error: {0}", error.Message);
                Console.WriteLine("Live errorDetails: {0}", error.StackTrace);
            }
            // Every path inside try returns on its own, so this line runs only after an exception
            // has been caught.
            return JsonConvert.SerializeObject(responseObj);
        }

    }
}
