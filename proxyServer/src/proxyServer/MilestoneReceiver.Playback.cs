/*
 * Handles one camera playback request and always answers with a JSON string, whether it succeeds
 * or fails. The camera is given as a GUID, as a 1-based channel index, or through
 * externalSensorId. The start and optional end times arrive as epoch milliseconds and become local
 * DateTimes. The camera Item is looked up in cameraListCache, which is reloaded through
 * getSelectedCamera when the device has no entry. With no streamingid, a new JPEGVideoSource is
 * configured, registered in portList under a generated id and handed to JPEGFetchThread on its own
 * thread; otherwise the existing portList entry gets new seek and end times and new render
 * settings.
 */
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Text.Json;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Data;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Failures are reported as serialized replies with errorCode -1 rather than thrown, so
        /// callers only need to parse the returned string.
        /// </summary>
        public string PlaybackRewamp(string identifier, string cameraIdentifier, string externalSensorId, string startTime, string endTime, string streamingid, StreamingProtocolType streamingProtocol, proxyServer.StreamingMediaType streamingMediaType, bool fileDump, int? liveWidth, int? liveHeight, int? liveFPS, int? liveCompression, bool? liveNoTransmit, bool? diagnostics)
        {
            // 1. INITIAL PROCESSING
            dynamic request = new System.Dynamic.ExpandoObject();
            // request is the default failure reply. It is returned, sometimes with a changed
            // message, for bad input, from the inner catch, and after the outer catch, so every
            // exception still yields errorCode -1 JSON.
            request.errorCode = -1;
            request.errorMessage = "Streaming request failed";
            request.DeviceID = deviceId;

            try
            {
                // Fallback render size used when the caller passes 0 for liveWidth or liveHeight;
                // for example, liveWidth 0 with liveHeight 720 renders at 3840x720.
                int width = 3840;
                int height = 2160;

                if (!string.IsNullOrEmpty(externalSensorId))
                {
                    // A non-empty externalSensorId replaces the channel value entirely and then
                    // goes through the same GUID-or-index test below.
                    cameraIdentifier = externalSensorId;
                }

                // cameraIdentifier is the index of channel, not the actual cameraID (unless externalSensorID is provided)
                if (!Guid.TryParse(cameraIdentifier, out Guid con))
                {
                    // Example: "3" becomes index 2, the third entry in sensorDetails[deviceId]. If
                    // the text is not numeric or the lookup throws, the outer catch returns the
                    // default failure reply.
                    var sensorId = Convert.ToInt32(cameraIdentifier);
                    sensorId = sensorId - 1;
                    cameraIdentifier = sensorDetails[deviceId][sensorId].ToString();
                }

                // Fetch cameraID (now that everything is resolved into cameraID)
                // Query fetch start/stop time in MilliSec
                if (!Guid.TryParse(cameraIdentifier, out Guid cameraId) || !long.TryParse(startTime, out long st))
                {
                    // Reached when the resolved identifier is still not a GUID or startTime is not
                    // a whole number; endTime is not validated here.
                    request.errorMessage = "Invalid Command";
                    return JsonConvert.SerializeObject(request);
                }
                else
                {
                    // 2. Prepare playback start/stop timestamps
                    var UtcDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                    // Start Time, shifted back by 8 seconds
                    st = st - 8000;
                    // Example: a startTime of 10000 becomes 2000 ms after the Unix epoch in UTC,
                    // which is then converted to the machine's local time zone.
                    DateTime _startTime = UtcDateTime.AddMilliseconds(st).ToLocalTime();

                    // End Time, after which the fetch thread sends no frame
                    DateTime _endTime;
                    // An endTime that is present but not numeric quietly falls back to the
                    // five-minute default instead of failing the request.
                    if (!string.IsNullOrEmpty(endTime) && long.TryParse(endTime, out long et))
                    {
                        // A supplied end time is not shifted back by 8 seconds, whereas the
                        // default end is measured from the already shifted start.
                        _endTime = UtcDateTime.AddMilliseconds(et).ToLocalTime();
                    }
                    else
                    {
                        _endTime = _startTime.AddMinutes(5); // If no end time is given, endTime is analytically resolved as start + 5mins
                    }

                    // 3. Fetch item belonging to the cameraID
                    Item camer = null;
                    // When no entry matches, FirstOrDefault yields a default pair whose Key is
                    // null, and the next check relies on that.
                    KeyValuePair<string, List<Item>> getCameraList = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();

                    // Query from cached list using known deviceId and query CameraID
                    if (getCameraList.Key != null)
                    {
                        // Find returns null when the device's list lacks this camera; that null
                        // leads to the "Camera not in the list" reply.
                        camer = getCameraList.Value.Find(c => c.FQID.ObjectId == cameraId);
                    }

                    // If not in cache, re-read the camera list
                    else
                    {
                        // If the cache still has no entry for deviceId after the reload, Value is
                        // null and Find throws, which the outer catch turns into the default
                        // failure reply.
                        getSelectedCamera(deviceId);
                        getCameraList = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                        camer = getCameraList.Value.Find(c => c.FQID.ObjectId == cameraId);
                    }

                    // 4. Playback Main Start
                    try
                    {
                        if (camer != null)
                        {
                            VideoOS.Platform.Data.JPEGVideoSource _jpegVideoSourceNew;

                            // 4A. Streaming type 'Push' (WS)
                            if (string.IsNullOrEmpty(streamingid))
                            {
                                // The generated id combines the resolved camera GUID, the raw
                                // startTime text and a fresh GUID, so repeated requests for the
                                // same camera and time still get distinct keys. AddQueue receives
                                // it before anything is registered in portList.
                                streamingid = $"{cameraIdentifier}_{startTime}_{Guid.NewGuid()}";
                                AddQueue(streamingid);

                                // 5. Initialize JPEGVideoSource
                                // More information on 'How to use Playback control using Item Jpeg Source' - https://doc.developer.milestonesys.com/html/index.html?https://doc.developer.milestonesys.com/html/valueadd/how_to/embed_content/playback-control-item-jpeg-source.html~main
                                _jpegVideoSourceNew = new VideoOS.Platform.Data.JPEGVideoSource(camer);

                                // 5A. Set Jpeg Viewport size
                                _jpegVideoSourceNew.AllowUpscaling = true;
                                _jpegVideoSourceNew.SetKeepAspectRatio(true, true);

                                // Upscaling is allowed, or else if your live source is 640x480 and you set renderSizeX and renderSizeY both to 640.. the resulting Jpeg would be 320x240.

                                if (liveWidth.HasValue && liveHeight.HasValue)
                                {
                                    // Size is applied only when both dimensions are given; a
                                    // single value is ignored. SetWidthHeight is called after both
                                    // properties have been assigned.
                                    _jpegVideoSourceNew.Width = liveWidth.Value == 0 ? width : liveWidth.Value;
                                    _jpegVideoSourceNew.Height = liveHeight.Value == 0 ? height : liveHeight.Value;
                                    _jpegVideoSourceNew.SetWidthHeight();
                                }

                                // 5B. Set quality (with which jpeg to be rendered)
                                if (liveCompression.HasValue)
                                {
                                    // The compression value is passed through as given, with no
                                    // range check here.
                                    _jpegVideoSourceNew.Compression = liveCompression.Value;
                                }

                                // 6. Prepare WS host to relay the playback data
                                proxyServer.models.PortDetails detailsRes = new proxyServer.models.PortDetails(false, _jpegVideoSourceNew, cameraIdentifier, streamingMediaType, fileDump, null, null, null, null, liveWidth, liveHeight, liveFPS, liveCompression, liveNoTransmit, null, camer.Name, null);
                                detailsRes.EndTime = _endTime;
                                Logger.Log("portList ==> streamIdentifier : " + streamingid, LogType.Default);

                                // Register the stream so the fetch thread works with the same parameters
                                portList.Add(streamingid, detailsRes);

                                // 7. Start thread for sending frame
                                Thread runPlaybackThread = new Thread(() => JPEGFetchThread(streamingid, _jpegVideoSourceNew, _startTime, detailsRes, liveNoTransmit, diagnostics));
                                // The thread is neither stored nor joined, so the method returns
                                // without waiting for it.
                                runPlaybackThread.Start();

                                // 8. Prepare Response message to be sent towards client
                                dynamic res = new System.Dynamic.ExpandoObject();

                                // port joins deviceId and the resolved camera identifier text with
                                // an underscore.
                                res.port = deviceId + "_" + cameraIdentifier;
                                res.streamingId = streamingid;

                                res.player = "canvasWS";
                                res.errorCode = 0;
                                res.pid = currentProcess.Id;
                                // Both URLs use localhost and BaseServer.port; socketUrl passes
                                // deviceId, the camera identifier and streamingid as query values.
                                res.controlPort = $"ws://localhost:{BaseServer.port}/controls";
                                res.playbackControls = getPlaybackControls(streamingMediaType);
                                res.streamingmediatype = streamingMediaType.ToString();
                                res.socketUrl = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}" +
                                    $"&camera={cameraIdentifier}&streamingid={streamingid}";

                                res.controlPortCapabilities = getControlportCapability("PLAYBACK");

                                return JsonConvert.SerializeObject(res);
                            }

                            // 4B. Existing stream: re-tune its source
                            else
                            {
                                // Looks the stream up by key; response is null when the id is not
                                // registered.
                                proxyServer.models.PortDetails response = portList.Where(x => x.Key == streamingid).Select(x => x.Value).FirstOrDefault();
                                VideoOS.Platform.Data.JPEGVideoSource _localJPEGSource = null;

                                if (response != null)
                                {
                                    if (response?.JPEGSource == null)
                                    {
                                        // An entry without a source is removed, so this request
                                        // still gets the "E-1" reply and a retry with the same id
                                        // gets "not available".
                                        portList.Remove(streamingid);
                                    }
                                    else if (response != null && response.JPEGSource != null)
                                    {
                                        // The as cast yields null when JPEGSource holds some other
                                        // type, which also ends in the "E-1" reply, but that entry
                                        // is not removed.
                                        _localJPEGSource = response.JPEGSource as VideoOS.Platform.Data.JPEGVideoSource;
                                    }
                                    else
                                    {
                                        _localJPEGSource = null;
                                    }

                                    if (_localJPEGSource != null)
                                    {
                                        // Only the seek and end times are handed over. The running
                                        // fetch thread is expected to read them; no new thread is
                                        // started.
                                        response.SeekTime = _startTime;
                                        response.EndTime = _endTime;
                                        // Unlike the new-stream path, AllowUpscaling is not set
                                        // here, and width and height change only when both are
                                        // supplied, with 0 again meaning the fallback size.
                                        _localJPEGSource.SetKeepAspectRatio(true, true);
                                        if (liveWidth.HasValue && liveHeight.HasValue)
                                        {
                                            _localJPEGSource.Width = liveWidth.Value == 0 ? width : liveWidth.Value;
                                            _localJPEGSource.Height = liveHeight.Value == 0 ? height : liveHeight.Value;
                                            _localJPEGSource.SetWidthHeight();
                                        }

                                        if (liveCompression.HasValue)
                                        {
                                            _localJPEGSource.Compression = liveCompression.Value;
                                        }

                                        dynamic res = new System.Dynamic.ExpandoObject();
                                        res.errorCode = 0;
                                        // This reply carries only errorCode, port and pid. Here
                                        // port uses the parsed cameraId Guid's string form rather
                                        // than the raw identifier text.
                                        res.port = deviceId + "_" + cameraId;
                                        res.pid = currentProcess.Id;
                                        return JsonConvert.SerializeObject(res);
                                    }

                                    // Stream is known but has no usable source
                                    dynamic resNoSource = new System.Dynamic.ExpandoObject();
                                    resNoSource.errorCode = -1;
                                    resNoSource.errorMessage = "E-1";
                                    resNoSource.DeviceID = deviceId;
                                    return JsonConvert.SerializeObject(resNoSource);
                                }

                                // Reached when streamingid was supplied but no portList entry has
                                // that key.
                                dynamic resNotAvailable = new System.Dynamic.ExpandoObject();
                                resNotAvailable.errorCode = -1;
                                resNotAvailable.errorMessage = "Streaming failed -not available";
                                resNotAvailable.DeviceID = deviceId;
                                return JsonConvert.SerializeObject(resNotAvailable);
                            }
                        }

                        // Reached when camer is null, meaning the camera GUID is not in the
                        // device's cached list.
                        dynamic resCmd = new System.Dynamic.ExpandoObject();
                        resCmd.errorCode = -1;
                        resCmd.errorMessage = "stream request Failed,Camera not in the list";
                        resCmd.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(resCmd);
                    }
                    catch (Exception)
                    {
                        // Any exception during source setup, registration or thread start ends
                        // here. Anything already added by AddQueue or portList.Add stays in place.
                        request.errorMessage = "Unknown Error";
                        return JsonConvert.SerializeObject(request);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions raised outside the inner try, such as a failed index conversion or
                // cache lookup, are only written to the console.
                Console.WriteLine("Playback error: {0}", e.Message);
                Console.WriteLine("Playback errorDetails: {0}", e.StackTrace);

            }
            // Reached only after the outer catch, returning the default "Streaming request failed"
            // reply.
            return JsonConvert.SerializeObject(request);
        }
    }
}
