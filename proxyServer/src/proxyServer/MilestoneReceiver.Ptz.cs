/*
 * Runs pan-tilt-zoom and preset commands on a camera and answers configuration queries, always
 * replying with a JSON string. ptzControl turns the camera argument into a GUID, finds the
 * matching camera item in cameraListCache for the current deviceId, and hands it to PtzPreset to
 * perform either a movement or a preset command. If the device has no entry in the cache,
 * getSelectedCamera is called first and the lookup is repeated. GetConfig checks its query
 * arguments and passes them on to GetPreset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using proxyServer.Milestone;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using static VideoOS.Platform.FQID;
using Newtonsoft.Json.Serialization;
using System.Dynamic;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        #region PTZ Controls

        /// <summary>
        /// Sends a PTZ movement or preset command to a camera.
        /// When no action is given, the preset command is used.
        /// </summary>
        /// <param name="identifier">device id</param>
        /// <param name="cameraIdentifier">
        /// camera id, or the index of the camera in the sensor details
        /// </param>
        /// <param name="action">
        /// up,down,left,right,in,out.
        /// </param>
        /// <param name="rectanglePTZ">ZoomToRectangle Panel Area</param>
        /// <param name="preset">home,id</param>
        /// <param name="momemtSpeed">movement speed</param>
        /// <returns>JSON result of the command</returns>
        public string ptzControl(
            string identifier,
            string cameraIdentifier,
            string action,
            string rectanglePTZ,
            string preset,
            double momemtSpeed)
        {
            dynamic eo = new System.Dynamic.ExpandoObject();
            // This default error object is what gets serialized when an exception is caught,
            // because every later reassignment is followed straight away by its own return.
            eo.errorCode = -1; eo.errorMessage = "Streaming request failed"; eo.DeviceID = deviceId;
            try
            {
                Guid cameraId;
                if (!Guid.TryParse(cameraIdentifier, out cameraId))
                {
                    // A value that is not a GUID is read as an index into this device's sensor
                    // list, so "0" picks the first entry. A non-numeric value makes
                    // Convert.ToInt32 throw, which ends in the catch block.
                    cameraIdentifier = sensorDetails[deviceId][Convert.ToInt32(cameraIdentifier)].ToString();

                    if (!Guid.TryParse(cameraIdentifier, out cameraId))
                    {
                        eo = new System.Dynamic.ExpandoObject();
                        eo.errorCode = -1; eo.errorMessage = "Invalid Command"; eo.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(eo);
                    }
                }
                Item item = null;
                // When deviceId is not cached, FirstOrDefault yields a default pair whose Key is
                // null, and that null Key is how a cache miss is detected.
                var cameras = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                if (cameras.Key != null)
                {
                    item = cameras.Value.Find(c => c.FQID.ObjectId == cameraId);
                }
                else
                {
                    // After the refill, if the device is still missing, Value is null and the next
                    // Find throws into the catch block.
                    getSelectedCamera(deviceId);
                    cameras = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                    item = cameras.Value.Find(c => c.FQID.ObjectId == cameraId);
                }

                if (item != null)
                {
                    PtzPreset _ptz = new PtzPreset(item);
                    string rMessage = "Failed";
                    // A null or empty action selects the preset path, where speed and rectanglePTZ
                    // are ignored. For example, action "in" runs PtzCmd.
                    string callType = string.IsNullOrEmpty(action) ? "preset" : "ptz";
                    if (callType == "ptz")
                        rMessage = _ptz.PtzCmd(action, momemtSpeed, rectanglePTZ);
                    else if (callType == "preset")
                        rMessage = _ptz.PresetCmd(preset);
                    eo = new System.Dynamic.ExpandoObject();
                    // errorCode is 0 whenever a camera was found; the command's own outcome
                    // appears only in message.
                    eo.errorCode = 0; eo.data = "Success"; eo.message = rMessage;
                    return JsonConvert.SerializeObject(eo);
                }
                else
                {
                    eo = new System.Dynamic.ExpandoObject();
                    eo.errorCode = -1; eo.errorMessage = "PTZ request Failed,Camera not in the list"; eo.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(eo);
                }
            }
            catch (Exception err)
            {
                // After logging, control falls through to return the default error object.
                Console.WriteLine("Live error: {0}", err.Message);
                Console.WriteLine("Live errorDetails: {0}", err.StackTrace);
            }
            return JsonConvert.SerializeObject(eo);
        }
        #endregion


        #region getConfig
        public override string GetConfig(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string camid = queryString["camid"];
            // Both identifier and camid are required. If either is missing, the reply is the
            // "Invalid arguments" JSON with code -1.
            if (identifier != null && camid != null)
            {
                return GetPreset(identifier, camid);
            }

            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }
        #endregion
    }
}
