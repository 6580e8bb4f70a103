/*
 * Lists recorded clips for one camera over a time window as JSON, hands out queued frames, tears
 * down the JPEG sources and SDK login, and parses playback-control query strings. ClipList
 * resolves a camera GUID, either directly from externalSensorId or by a one-based index into
 * sensorDetails, then looks up the camera Item in cameraListCache. If the device has no cache
 * entry yet, it calls getSelectedCamera to fill it. Disconnect removes that cache entry, so the
 * next ClipList call for the device fills it again. ClipList reports failures as serialized
 * objects carrying errorCode -1 and a message.
 */
using Newtonsoft.Json;
using proxyServer.models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        public string ClipList(string identifier, string externalSensorId, string sensorId, string cameraIdentifier, string startTime, string endTime)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            response.errorCode = -1;
            response.errorMessage = "Streaming request failed";
            response.DeviceID = deviceId;
            // externalSensorId takes precedence over the index lookup, and it must itself be a
            // GUID string to pass the check below.
            if (!string.IsNullOrEmpty(externalSensorId))
            {
                cameraIdentifier = externalSensorId;
            }
            else
            {
                try
                {
                    // cameraIdentifier is one-based, so "3" reads index 2 of
                    // sensorDetails[identifier]. Non-numeric input, an unknown identifier or an
                    // out-of-range index all fall into the catch and return "Invalid Command".
                    int camId = Convert.ToInt32(cameraIdentifier);
                    camId -= 1;
                    cameraIdentifier = sensorDetails[identifier][camId].ToString();
                }
                catch (Exception)
                {
                    response.errorMessage = "Invalid Command";
                    return JsonConvert.SerializeObject(response);
                }
            }

            Guid cameraId;
            bool isGuid = Guid.TryParse(cameraIdentifier, out cameraId);
            if (!isGuid)
            {
                response.errorMessage = "Invalid Command";
                return JsonConvert.SerializeObject(response);
            }
            // The default window is the last six hours of local time, in Unix milliseconds. Each
            // bound is replaced only when its own string parses as a long, so an unparsable value
            // silently keeps its default.
            long start = new DateTimeOffset(DateTime.Now.AddHours(-6)).ToUnixTimeMilliseconds();
            long end = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            long parsedStart;
            if (long.TryParse(startTime, out parsedStart))
            {
                start = parsedStart;
            }
            long parsedEnd;
            if (long.TryParse(endTime, out parsedEnd))
            {
                end = parsedEnd;
            }

            Item camera = null;
            // A default pair with a null Key means the device has no cache entry yet.
            var cameraPair = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
            if (cameraPair.Key != null)
            {
                camera = cameraPair.Value.Find(c => c.FQID.ObjectId == cameraId);
            }
            else
            {
                // getSelectedCamera is expected to populate cameraListCache for deviceId before
                // the lookup is repeated.
                this.getSelectedCamera(deviceId);
                cameraPair = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                camera = cameraPair.Value.Find(c => c.FQID.ObjectId == (cameraId));
            }

            try
            {
                // camera is null when no cached Item's ObjectId matches the GUID, and it is passed
                // on as is.
                Milestone.ClipInfo clipInfo = new Milestone.ClipInfo(deviceId, camera, cameraIdentifier, sensorId);

                List<Milestone.ClipInfoResponse> playbackData = clipInfo.SetShowTime(start, end);
                // A null list is reported as "No Data Found", while an empty list serializes as an
                // empty JSON array.
                if (playbackData != null)
                {
                    return JsonConvert.SerializeObject(playbackData);
                }
                else
                {
                    dynamic noDataResponse = new System.Dynamic.ExpandoObject();
                    noDataResponse.errorCode = -1;
                    noDataResponse.errorMessage = "No Data Found";
                    noDataResponse.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(noDataResponse);
                }
            }
            catch (Exception)
            {
                // Any exception from building ClipInfo or from SetShowTime returns "Unknown Error"
                // along with the DeviceID.
                response.errorMessage = "Unknown Error";
                return JsonConvert.SerializeObject(response);
            }
        }

        public override FrameContents GetByteFrame()
        {
            if (queue != null)
            {
                // The count is taken before dequeuing, so it includes the returned frame: with 5
                // frames queued, the frame reports 5 and 4 remain.
                int queueSize = queue.Count;
                if (queueSize > 0)
                {
                    var byteFrame = (FrameContents)queue.Dequeue();
                    byteFrame.queueSize = queueSize;
                    return byteFrame;
                }
                return null;
            }
            return null;
        }

        public override string Disconnect(ref bool status)
        {
            try
            {
                // Playback is stopped before the sources close. Each port's JPEGSource is cast by
                // IsLive: a JPEGLiveSource for live ports, a JPEGVideoSource otherwise.
                StopPlay();
                foreach (var port in portList)
                {
                    var portDetail = port.Value;
                    if (portDetail.IsLive)
                    {
                        (portDetail.JPEGSource as JPEGLiveSource).Close();
                    }
                    else
                    {
                        (portDetail.JPEGSource as JPEGVideoSource).Close();
                    }
                }

                int port_no;
                if (!int.TryParse(deviceHttpPort, out port_no))
                {
                    // A missing or non-numeric port falls back to 443 when httpsEnabled is true,
                    // and to 80 when it is false or null.
                    port_no = httpsEnabled.GetValueOrDefault() ? 443 : 80;
                }
                var serverURI = new UriBuilder("http://" + (deviceIP ?? string.Empty).Trim() + ":" + port_no.ToString()).Uri;
                // Logout runs only when the SDK reports an active session for this URI.
                if (serverURI != null && VideoOS.Platform.SDK.Environment.IsLoggedIn(serverURI))
                {
                    VideoOS.Platform.SDK.Environment.Logout(serverURI);
                }

                //clearing the camera list object
                cameraListCache.Remove(deviceId);
                // An empty string signals success, and any exception above yields "Unknown Error".
                return String.Empty;
            }
            catch (Exception)
            {
                return "Unknown Error";
            }
        }

        /// <summary>
        /// This API is used to control the playback of the stream
        /// </summary>
        public override string PlaybackControl(NameValueCollection queryString)
        {
            var identifier = queryString["identifier"];
            var cameraId = queryString["camid"];
            var action = queryString["action"];
            var speed = queryString["speed"];
            var streamingId = queryString["streamingid"];
            var startTime_s = queryString["starttime"];
            DateTime? startTime = null;
            long startTime_l;
            // starttime is Unix milliseconds converted to a UTC DateTime; if it is absent or
            // unparsable, startTime stays null.
            if (long.TryParse(startTime_s, out startTime_l))
            {
                startTime = DateTimeOffset.FromUnixTimeMilliseconds(startTime_l).UtcDateTime;
            }

            // Only camid and action are required. identifier, speed and streamingid may be null
            // and are passed through to the overload.
            if ((cameraId != null) && (action != null))
            {
                return PlaybackControl(identifier, cameraId, action, speed, streamingId, startTime);
            }
            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }
    }
}
