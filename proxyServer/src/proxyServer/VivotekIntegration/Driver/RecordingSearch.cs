/*
 * Builds a JSON list of recorded clips for one camera through the platform SDK, using a login
 * handle the caller has already opened. GetClipList reads camera and time filters from the query
 * string and asks the SDK for the recording devices. It picks one device and converts the start
 * and end filters to UTC seconds. It then requests the recorded time segments at that device's
 * location and turns each segment into a ClipInfo with millisecond times. Finding no devices, or
 * no matching location, yields an empty JSON array, while a nonzero SDK return code throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace proxyServer.VivotekIntegration.Driver
{
    public class RecordingSearch
    {
        public string GetClipList(System.IntPtr loginId, System.Collections.Specialized.NameValueCollection queryString, string deviceId)
        {
            if (loginId == System.IntPtr.Zero) throw new System.ArgumentException("loginId must not be zero", nameof(loginId));

            string identifier = queryString["identifier"];
            // Each lookup falls back to another key: camid is taken from cameraid when absent, and
            // externalSensorId from camid, so one camera parameter is enough to choose the device
            // below.
            string camid = queryString["camid"] ?? queryString["cameraid"];
            string externalSensorId = queryString["externalSensorId"] ?? camid;
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];

            Logger.Log($"Vivotek ClipList: incoming starttime='{startTime}', endtime='{endTime}'", LogType.Default);

            var deviceListReq = new PlatformSDK.TDeviceListRequest { timeoutMillisecond = 5000, stationID = null };
            PlatformSDK.TRecordingDeviceList deviceList = default(PlatformSDK.TRecordingDeviceList);
            // The SDK fills deviceList with a count and a pointer to an unmanaged array of
            // TRecordingDeviceInfo records.
            int ret = PlatformSDK.GetRecordingDeviceList(loginId, ref deviceListReq, ref deviceList);
            if (ret != 0) throw new System.InvalidOperationException($"GetRecordingDeviceList failed (code {ret})");

            var devices = new System.Collections.Generic.List<dynamic>();
            if (deviceList.deviceNum > 0 && deviceList.deviceList != System.IntPtr.Zero)
            {
                int devSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PlatformSDK.TRecordingDeviceInfo));
                System.IntPtr devPtr = deviceList.deviceList;
                // The pointer moves forward by the marshalled struct size on each pass, which
                // assumes the records are laid out back to back.
                for (uint i = 0; i < deviceList.deviceNum; i++)
                {
                    var d = System.Runtime.InteropServices.Marshal.PtrToStructure<PlatformSDK.TRecordingDeviceInfo>(devPtr);
                    devices.Add(new {
                        deviceID = d.deviceID,
                        refName = d.refName,
                        locationID = d.locationID
                    });
                    devPtr = System.IntPtr.Add(devPtr, devSize);
                }
            }

            if (devices.Count == 0)
                return Newtonsoft.Json.JsonConvert.SerializeObject(new System.Collections.Generic.List<dynamic>()); // nothing to return

            string resolvedDeviceId = null;
            string locationId = null;

            // If a sensor id is given but no device matches it (ignoring case), locationId stays
            // null and the method returns an empty array instead of using the first device.
            if (!string.IsNullOrWhiteSpace(externalSensorId))
            {
                foreach (var dev in devices)
                {
                    if (string.Equals(dev.deviceID as string, externalSensorId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        resolvedDeviceId = dev.deviceID as string;
                        locationId = dev.locationID as string;
                        break;
                    }
                }
            }
            else
            {
                // This branch is reached only when none of externalSensorId, camid or cameraid
                // were supplied.
                var firstDev = devices[0];
                resolvedDeviceId = firstDev.deviceID as string;
                locationId = firstDev.locationID as string;
            }

            if (string.IsNullOrWhiteSpace(locationId))
            {
                // nothing to look up
                return Newtonsoft.Json.JsonConvert.SerializeObject(new System.Collections.Generic.List<dynamic>());
            }

            uint utcStart = 0;
            // This default end bound applies when endtime is absent or can't be parsed.
            uint utcEnd = 2082758399;

            // A positive integer is read as epoch milliseconds and truncated to seconds, so 90500
            // gives 90. Zero, negative or non-numeric text falls through to DateTime parsing, and
            // utcStart stays 0 if that fails too.
            if (!string.IsNullOrWhiteSpace(startTime) && long.TryParse(startTime, out var ms) && ms > 0)
                utcStart = (uint)(ms / 1000);
            else if (!string.IsNullOrWhiteSpace(startTime) && System.DateTime.TryParse(startTime, out var dt))
            {
                // ToUniversalTime treats a parsed time with no zone as local time before the epoch
                // offset is taken, and the cast drops fractional seconds.
                var ts = dt.ToUniversalTime() - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                utcStart = (uint)ts.TotalSeconds;
            }

            // The end bound follows the same rules as the start, so an endtime of 5000 becomes 5
            // seconds.
            if (!string.IsNullOrWhiteSpace(endTime) && long.TryParse(endTime, out var ms2) && ms2 > 0)
                utcEnd = (uint)(ms2 / 1000);
            else if (!string.IsNullOrWhiteSpace(endTime) && System.DateTime.TryParse(endTime, out var dt2))
            {
                var ts = dt2.ToUniversalTime() - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                utcEnd = (uint)(ts.TotalSeconds);
            }

            Logger.Log($"Vivotek ClipList: using utcStart={utcStart}, utcEnd={utcEnd}", LogType.Default);

            var timeReq = new PlatformSDK.TRecordingTimeReqInfo { locationID = locationId, timeoutMillisecond = 5000, utcStartTimeSeconds = utcStart, utcEndTimeSeconds = utcEnd };
            PlatformSDK.TRecordingTimeList timeList = default(PlatformSDK.TRecordingTimeList);
            int ret2 = PlatformSDK.GetRecordingTimeList(loginId, ref timeReq, ref timeList);
            if (ret2 != 0) throw new System.InvalidOperationException($"GetRecordingTimeList failed (code {ret2})");

            var clips = new System.Collections.Generic.List<proxyServer.VivotekIntegration.Models.ClipInfo>();
            // Segments are read in the same way as devices, by stepping through an unmanaged array
            // of TRecordingTime records.
            if (timeList.timeNum > 0 && timeList.timeList != System.IntPtr.Zero)
            {
                int tsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PlatformSDK.TRecordingTime));
                System.IntPtr tptr = timeList.timeList;
                for (uint i = 0; i < timeList.timeNum; i++)
                {
                    var segment = System.Runtime.InteropServices.Marshal.PtrToStructure<PlatformSDK.TRecordingTime>(tptr);
                    var c = new proxyServer.VivotekIntegration.Models.ClipInfo
                    {
                        identifier = string.IsNullOrEmpty(identifier) ? deviceId : identifier,
                        camid = !string.IsNullOrEmpty(camid) ? camid : resolvedDeviceId ?? externalSensorId,
                        recordtype = "continuous",
                        starttime = segment.tServerTime.startSecond * 1000L,
                        endtime = segment.tServerTime.endSecond * 1000L
                    };
                    clips.Add(c);

                    tptr = System.IntPtr.Add(tptr, tsize);
                }
            }

            Logger.Log($"Vivotek ClipList: clips count={clips.Count}", LogType.Default);

            // The result is an array of ClipInfo objects, and it is empty when the SDK reports no
            // segments.
            return Newtonsoft.Json.JsonConvert.SerializeObject(clips);
        }
    }
}
