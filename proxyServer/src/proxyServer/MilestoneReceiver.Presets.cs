/*
 * Answers a request for a camera's PTZ presets as a JSON string. It resolves a camera GUID from
 * the sensorDetails table, finds the matching Item in cameraListCache for this deviceId, and fills
 * that cache through getSelectedCamera when it is empty. It then lists the presets through
 * PtzPreset. Every outcome, including exceptions, is returned as a serialized ExpandoObject with
 * an errorCode field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Raw;
using Serilog.Sinks.File;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using System.Dynamic;
using proxyServer.Milestone;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        public string GetPreset(string identifier, string cameraIdentifier)
        {
            // Default failure reply; the catch block leaves it in place, so an exception returns
            // exactly this object.
            dynamic response = new ExpandoObject();
            response.errorCode = -1;
            response.errorMessage = "GetConfig request failed";
            response.DeviceID = deviceId;
            try
            {
                Guid cameraId;
                // The incoming cameraIdentifier is a numeric index into the entries stored under
                // identifier, so "1" selects the second entry. An unknown identifier or a
                // non-numeric index throws, which ends in the default failure reply.
                cameraIdentifier = sensorDetails[identifier][Convert.ToInt32(cameraIdentifier)].ToString();
                bool isCameraId = Guid.TryParse(cameraIdentifier, out cameraId);
                // The stored entry has to parse as a GUID because it is compared with
                // FQID.ObjectId below.
                if (isCameraId == false)
                {
                    response.errorMessage = "Invalid Command";
                    return JsonConvert.SerializeObject(response);
                }

                Item cameraDeivce = null;

                // Check whether the camera list of the device is already cached.
                var cachedDevice = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();

                if (cachedDevice.Key != null)
                {
                    // Already cached. Just get the camera.
                    cameraDeivce = cachedDevice.Value.Find(c => c.FQID.ObjectId == cameraId);
                }
                else
                {
                    // Try re-populating it
                    getSelectedCamera(deviceId);
                    cachedDevice = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                    cameraDeivce = cachedDevice.Value.Find(c => c.FQID.ObjectId == cameraId);
                }

                if (cameraDeivce != null)
                {
                    PtzPreset ptzDeviceCapabilities = new PtzPreset(cameraDeivce);
                    List<Item> presetList = ptzDeviceCapabilities.ListPresets();
                    // A null list is reported as presets being unavailable rather than as an empty
                    // success.
                    if (presetList != null)
                    {
                        List<String> presetNames = presetList.Select(x => x.Name).ToList();
                        // The speed options are a fixed list and are not read from the camera.
                        string[] speedPreset = { "0.25x", "0.5x", "1x", "2x", "4x", "8x", "16x" };
                        
                        // A fresh object replaces the default, so the success reply carries no
                        // DeviceID or errorMessage; preset names go in message1 and speeds in
                        // message2.
                        response = new ExpandoObject();
                        response.errorCode = 0;
                        response.data = "Success";
                        response.message1 = presetNames;
                        response.message2 = speedPreset;
                        return JsonConvert.SerializeObject(response);
                    }
                    else
                    {
                        
                        response = new ExpandoObject();
                        response.errorCode = -1;
                        response.errorMessage = "PTZ Preset Not available";
                        response.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(response);
                    }
                }
                else
                {
                    
                    response = new ExpandoObject();
                    response.errorCode = -1;
                    response.errorMessage = "PTZ request Failed,Camera not in the list";
                    response.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(response);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetPreset error: {0}", e.Message);
                Console.WriteLine("GetPreset errorDetails: {0}", e.StackTrace);
            }
            // Reached only after an exception was caught.
            return JsonConvert.SerializeObject(response);
        }
    }
}
