/*
 * Translates pan-tilt control requests into native PlatformSDK calls and always answers with a
 * JSON string. HttpControl reads camid, action and momentSpeed from a query string. It may turn a
 * numeric camid into a camera device ID by listing the devices on the login, then hands off to
 * ContinuousControl. ContinuousControl checks the connection and camera, maps the action to a stop
 * call or a direction vector, clamps the speed and calls the SDK. Every outcome passes through the
 * two private builders, which emit the same fields, so callers can parse success and failure
 * alike.
 */
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace proxyServer.VivotekIntegration.Driver
{
    /// <summary>
    /// Holds no fields, so calls share nothing but the loginId handle passed in.
    /// </summary>
    public class Ptz
    {
        /// <summary>
        /// 云台持续控制
        /// </summary>
        /// <param name="loginId">设备登录ID</param>
        /// <param name="deviceConnected">设备连接状态</param>
        /// <param name="deviceId">设备ID</param>
        /// <param name="cameraIdentifier">相机标识（可以是cameraId或索引）</param>
        /// <param name="action">动作：L,R,U,D,STOP</param>
        /// <param name="momemtSpeed">动作速度</param>
        /// <returns>JSON响应字符串</returns>
        public string ContinuousControl(IntPtr loginId, bool deviceConnected, string deviceId, string cameraIdentifier, string action, double momemtSpeed)
        {
            // A zero handle is rejected even when the flag says connected; -1 marks local checks
            // and is distinct from SDK return codes.
            if (!deviceConnected || loginId == IntPtr.Zero)
            {
                return BuildErrorResponse("Vivotek: Device not connected", -1, deviceId);
            }

            if (string.IsNullOrWhiteSpace(cameraIdentifier))
            {
                return BuildErrorResponse("Vivotek: Missing camera identifier", -1, deviceId);
            }

            // Upper-casing lets "l" or "stop" work; a null action becomes empty and later hits the
            // unsupported-action error.
            action = action?.ToUpperInvariant() ?? string.Empty;

            int x = 0;
            int y = 0;

            if (action == "STOP")
            {
                // A stop sends zero speed and a zero vector; channel and stream index are fixed at
                // 1 here and for moves.
                var stopRequest = new PlatformSDK.TContinuousPTZRequest
                {
                    cameraID = cameraIdentifier,
                    channelIndex = 1,
                    streamIndex = 1,
                    speed = 0,
                    x = 0,
                    y = 0
                };

                // Any nonzero SDK result counts as failure and is passed through as errorCode.
                int stopResult = PlatformSDK.StopPTZControl(loginId, ref stopRequest);
                if (stopResult != 0)
                {
                    return BuildErrorResponse($"Vivotek: PTZ stop failed (code {stopResult})", stopResult, deviceId);
                }

                return BuildSuccessResponse("Vivotek: PTZ stop success", 0, deviceId);
            }

            // 其他动作
            switch (action)
            {
                // In this mapping, negative x is left and positive x right; negative y is up and
                // positive y down.
                case "L": // 左
                    x = -1;
                    y = 0;
                    break;
                case "R": // 右
                    x = 1;
                    y = 0;
                    break;
                case "U": // 上
                    x = 0;
                    y = -1;
                    break;
                case "D": // 下
                    x = 0;
                    y = 1;
                    break;
                default:
                    return BuildErrorResponse("Vivotek: Unsupported PTZ action (use L,R,U,D,STOP)", -1, deviceId);
            }

            // A speed of zero becomes 1; otherwise the value is clamped to 1..64 and truncated,
            // e.g. 100 → 64, 3.7 → 3, -5 → 1.
            int speedInt = (int)Math.Max(1, Math.Min(64, Math.Abs(momemtSpeed) < double.Epsilon ? 1 : momemtSpeed));

            var pReq = new PlatformSDK.TContinuousPTZRequest
            {
                cameraID = cameraIdentifier,
                channelIndex = 1,
                streamIndex = 1,
                speed = speedInt,
                x = x,
                y = y
            };

            // Nonzero results surface as errorCode, the same as the stop path.
            int ret = PlatformSDK.ContinuousPTZControl(loginId, ref pReq);
            if (ret != 0)
            {
                return BuildErrorResponse($"Vivotek: PTZ continuous control failed (code {ret})", ret, deviceId);
            }

            return BuildSuccessResponse("Vivotek: PTZ control success", 0, deviceId);
        }

        /// <summary>
        /// 处理HTTP命令
        /// </summary>
        /// <param name="loginId">设备登录ID</param>
        /// <param name="deviceConnected">设备连接状态</param>
        /// <param name="deviceId">设备ID</param>
        /// <param name="queryString">查询字符串参数</param>
        /// <returns>JSON响应字符串</returns>
        public string HttpControl(IntPtr loginId, bool deviceConnected, string deviceId, NameValueCollection queryString)
        {
            if (!deviceConnected || loginId == IntPtr.Zero)
            {
                return BuildErrorResponse("Vivotek: Device not connected", -1, deviceId);
            }

            // The NameValueCollection indexer gives null for absent keys, which the whitespace
            // check below catches.
            string camid = queryString["camid"];
            string action = queryString["action"];

            if (string.IsNullOrWhiteSpace(camid) || string.IsNullOrWhiteSpace(action))
            {
                return BuildErrorResponse("Vivotek: Missing camid or action", -1, deviceId);
            }

            // 处理特殊camid格式（C_开头为直接使用，否则为索引）
            string cameraIdentifier = camid;

            // 如果不是C_开头且是数字，尝试获取实际cameraId
            if (!cameraIdentifier.StartsWith("C_", StringComparison.OrdinalIgnoreCase) && int.TryParse(cameraIdentifier, out int index) && index >= 0)
            {
                // 获取设备列表
                try
                {
                    // A non-negative integer camid without a C_ prefix is treated as a zero-based
                    // position among cameras from GetDeviceList, using a 5000 ms timeout; other
                    // camids pass through unchanged.
                    var deviceListRequest = new PlatformSDK.TDeviceListRequest
                    {
                        timeoutMillisecond = 5000,
                        stationID = string.Empty
                    };

                    var deviceListResponse = new PlatformSDK.TDeviceListResponse();

                    // The list is read only when the call returns 0 and reports at least one
                    // device.
                    int querySuccess = PlatformSDK.GetDeviceList(loginId, ref deviceListRequest, ref deviceListResponse);
                    if (querySuccess == 0 && deviceListResponse.deviceNum > 0)
                    {
                        // pDeviceList is read as a packed array of TDeviceInfo, so the pointer
                        // moves by the struct size each step.
                        int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PlatformSDK.TDeviceInfo));
                        IntPtr ptr = deviceListResponse.pDeviceList;

                        System.Collections.Generic.List<string> cameraList = new System.Collections.Generic.List<string>();
                        for (int i = 0; i < deviceListResponse.deviceNum; i++)
                        {
                            PlatformSDK.TDeviceInfo deviceInfo = System.Runtime.InteropServices.Marshal.PtrToStructure<PlatformSDK.TDeviceInfo>(ptr);
                            // Non-camera entries and blank IDs are skipped, so the index counts
                            // only cameras: with devices [recorder, camA, camB], camid "1" selects
                            // camB.
                            if (deviceInfo.deviceType == PlatformSDK.EDeviceType.camera && !string.IsNullOrWhiteSpace(deviceInfo.deviceID))
                            {
                                cameraList.Add(deviceInfo.deviceID);
                            }
                            ptr = IntPtr.Add(ptr, size);
                        }

                        // An out-of-range index, like any exception caught below, leaves the
                        // numeric camid as the identifier.
                        if (index < cameraList.Count)
                        {
                            cameraIdentifier = cameraList[index];
                        }
                    }
                }
                catch
                {
                    // 忽略设备列表获取失败，使用原始camid
                }
            }

            // 解析动作速度
            if (!double.TryParse(queryString["momentSpeed"], out double momemtSpeed))
            {
                // A missing or unparsable momentSpeed (parsed with the current culture) falls back
                // to 1.0.
                momemtSpeed = 1.0;
            }

            // 调用统一的方法
            return ContinuousControl(loginId, deviceConnected, deviceId, cameraIdentifier, action, momemtSpeed);
        }

        private string BuildErrorResponse(string response, int errorCode, string deviceId)
        {
            // Json.NET writes the expando's members in the order added, with DeviceID appended
            // only when deviceId is non-empty.
            dynamic message = new System.Dynamic.ExpandoObject();
            message.errorFlag = true;
            message.errorCode = errorCode;
            message.response = response;

            if (!string.IsNullOrEmpty(deviceId))
                message.DeviceID = deviceId;

            return JsonConvert.SerializeObject(message);
        }

        private string BuildSuccessResponse(string response, int errorCode, string deviceId)
        {
            // The shape matches the error builder except errorFlag is false; callers here always
            // pass 0 as errorCode.
            dynamic message = new System.Dynamic.ExpandoObject();
            message.errorFlag = false;
            message.errorCode = errorCode;
            message.response = response;

            if (!string.IsNullOrEmpty(deviceId))
                message.DeviceID = deviceId;

            return JsonConvert.SerializeObject(message);
        }
    }
}
