/*
 * Queries the platform SDK for the device list of a logged-in session, copies each unmanaged
 * device record into a dynamic object, and turns the camera records into a JSON reply.
 * GetDeviceInfo walks the native array one struct size at a time and sets camera records aside. It
 * then maps them to CameraEntry values whose names are trimmed by ProcessRefName. A nonzero return
 * code or an exception from the SDK call is kept as a message rather than rethrown, so the method
 * still returns a JSON result.
 */
using proxyServer.VivotekIntegration.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace proxyServer.VivotekIntegration.Driver
{
    public class DeviceInfo
    {


        public string GetDeviceInfo(IntPtr loginId, string deviceId, string deviceType)
        {
            // A zero handle is rejected before any SDK call is made.
            if (loginId == IntPtr.Zero)
                throw new ArgumentException("loginId must not be zero", nameof(loginId));

            dynamic response = new System.Dynamic.ExpandoObject();
            response.deviceId = deviceId;
            response.deviceType = deviceType;

            PlatformSDK.TDeviceListRequest reqInfo = new PlatformSDK.TDeviceListRequest
            {
                timeoutMillisecond = 5000,
                stationID = string.Empty
            };

            // Holds only camera-type device objects, and is filled inside the try, so it stays
            // empty if the list call fails.
            var cameraRefNames = new List<object>();
            string listError = null;

            try
            {
                PlatformSDK.TDeviceListResponse listResponse = default(PlatformSDK.TDeviceListResponse);
                int rc = PlatformSDK.GetDeviceList(loginId, ref reqInfo, ref listResponse);

                if (rc == 0)
                {
                    dynamic deviceListCategory = new System.Dynamic.ExpandoObject();
                    deviceListCategory.deviceNum = listResponse.deviceNum;
                    var deviceArray = new List<object>();

                    // Both checks must pass before memory is read; a zero count still yields a
                    // deviceList entry with an empty pDeviceList.
                    if (listResponse.deviceNum > 0 && listResponse.pDeviceList != IntPtr.Zero)
                    {
                        // The unmanaged struct size is the stride between records; with a size of
                        // 200, the third record starts at pDeviceList plus 400.
                        int size = Marshal.SizeOf(typeof(PlatformSDK.TDeviceInfo));
                        IntPtr cur = listResponse.pDeviceList;

                        for (int i = 0; i < listResponse.deviceNum; ++i)
                        {
                            PlatformSDK.TDeviceInfo deviceInfo = Marshal.PtrToStructure<PlatformSDK.TDeviceInfo>(cur);

                            dynamic deviceObj = new System.Dynamic.ExpandoObject();
                            deviceObj.deviceType = deviceInfo.deviceType.ToString();
                            deviceObj.deviceID = deviceInfo.deviceID;
                            deviceObj.refName = deviceInfo.refName;
                            deviceObj.IP = deviceInfo.IP;
                            deviceObj.port = (uint)deviceInfo.port;
                            deviceObj.userName = deviceInfo.userName;
                            deviceObj.password = deviceInfo.password;

                            // These values are cast to int, so they serialize as plain numbers.
                            deviceObj.channelIndex = (int)deviceInfo.channelIndex;
                            deviceObj.DINum = (int)deviceInfo.DINum;
                            deviceObj.DONum = (int)deviceInfo.DONum;

                            deviceArray.Add(deviceObj);

                            // Only camera records reach the reply data; other device types stay in
                            // deviceArray alone.
                            if (deviceInfo.deviceType == PlatformSDK.EDeviceType.camera)
                                cameraRefNames.Add(deviceObj);

                            // The pointer advances only after the current record has been copied,
                            // so the order of these steps matters.
                            cur = IntPtr.Add(cur, size);
                        }
                    }

                    deviceListCategory.pDeviceList = deviceArray;
                    response.deviceList = deviceListCategory;
                }
                else
                {
                    // Any nonzero code counts as failure; a non-null listError later drives
                    // errorFlag, errorCode and errorMessage.
                    listError = $"GetDeviceList failed with code {rc}";
                    response.deviceListError = listError;
                }
            }
            catch (Exception ex)
            {
                listError = "GetDeviceList exception: " + ex.Message;
                response.deviceListError = listError;
            }

            // Runs even when the device list call failed or threw, so the reply then carries an
            // empty camera list alongside the error flag.
            var cameras = new List<CameraEntry>();
            foreach (var obj in cameraRefNames)
            {
                // A null refName or deviceID becomes an empty string, and the channel index
                // becomes chn.
                cameras.Add(new CameraEntry
                {
                    chn = (int)((dynamic)obj).channelIndex,
                    status = 4098,
                    name = ProcessRefName((string)((dynamic)obj).refName ?? ""),
                    deviceId = (string)(((dynamic)obj).deviceID ?? "")
                });
            }

            dynamic devices = new System.Dynamic.ExpandoObject();
            devices.data = cameras;
            // The camera list is serialized here as a string shaped like {"data":[...]}, which is
            // then nested as a string value inside the outer JSON.
            string camerasData = JsonConvert.SerializeObject(devices);
            response.data = cameras; // re-use same list from dynamic above

            dynamic result = new System.Dynamic.ExpandoObject();
            // The flag, code and message reflect a failed or throwing device list call.
            result.errorFlag = listError != null;
            // Gives -1 for any failure and 0 otherwise; errorMessage is assigned only on failure,
            // so it is absent from the JSON on success.
            result.errorCode = listError != null ? -1 : 0;
            if (listError != null)
                result.errorMessage = listError;
            result.response = camerasData;

            result.DeviceID = deviceId;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Drops the first two characters: "01Lobby" becomes "Lobby" and "AB" becomes "", while
        /// null or one-character input returns "".
        /// </summary>
        private string ProcessRefName(string refName)
        {
            if (refName != null && refName.Length >= 2)
            {
                return refName.Substring(2);
            }
            return string.Empty;
        }
    }
}
