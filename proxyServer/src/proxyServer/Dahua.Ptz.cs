/*
 * Translates a short action code from the front end into one Dahua NetSDK PTZ call on a logged-in
 * device, and returns the outcome as a JSON string. Each motion, zoom, focus and iris code has a
 * matching "_STOP" code that sends the same control type with the pause flag set, so starting and
 * stopping are two separate requests. The m_IsPause field is shared state: it is set false on
 * entry, set true only for stop codes, and reset to false before the reply is built. Any code not
 * listed falls through to a reset-to-zero command.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetSDKCS;
using System;
using System.Dynamic;
using proxyServer;

namespace proxyServer
{
    public partial class Dahua : Device
    {
        /// <summary>
        /// Uses the session handle in _LoginID, so a login must already have succeeded. cameraId is
        /// the channel number as text. The reply has errorCode 0 and "Ok" on success, or -1 and a
        /// hexadecimal SDK error on failure.
        /// </summary>
        public override string ptzControl(string cameraId,string action, double Speed)
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4. Values outside the int range throw OverflowException.
            int iSpeed = Convert.ToInt32(Speed);
            m_IsPause = false; //控制停止是方向的
            // Non-numeric text such as "cam1" throws FormatException before any SDK call is made.
            int phyCameraID = int.Parse(cameraId);
            // Both extra SDK arguments stay zero for every command. Only the control type and the
            // pause flag vary between cases, and every case sends the same speed.
            int param1 = 0;
            int param3 = 0;
            // Holds the SDK call's boolean result, which alone decides which JSON reply is built.
            bool state = false;

            dynamic proxyBack = new ExpandoObject();

            // Matching is exact and case-sensitive, so "l" or "L_stop" reach the default branch.
            switch (action)
            {
                // Start commands pass m_IsPause as false, as set on entry. The matching "_STOP"
                // code is a separate call.
                case "L":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.LEFT_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "R":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.RIGHT_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "U":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.UP_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "D":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.DOWN_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "Z-":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.ZOOM_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "F+":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.FOCUS_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "F-":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.FOCUS_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "I+":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.APERTURE_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "I-":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.APERTURE_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                // A stop repeats its start command's control type and speed with the pause flag
                // true. The control type comes from the stop code itself, so the caller must name
                // the same action it started, e.g. "L" then "L_STOP".
                case "L_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.LEFT_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "R_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.RIGHT_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "U_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.UP_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "D_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.DOWN_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "Z-_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.ZOOM_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "F+_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.FOCUS_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "F-_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.FOCUS_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "I+_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.APERTURE_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                case "I-_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.APERTURE_DEC_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;                
                case "Z+":
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.ZOOM_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
                // The zoom-in pair sits after the iris cases, but case order has no effect in a
                // switch.
                case "Z+_STOP":
                    m_IsPause = true;
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.ZOOM_ADD_CONTROL, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;

                // Any unknown code, including null or an empty action, sends RESETZERO with the
                // given speed instead of being rejected.
                default:
                    state = NetSDKCS.NETClient.PTZControl(_LoginID, phyCameraID, EM_EXTPTZ_ControlType.RESETZERO, param1, iSpeed, param3, m_IsPause, IntPtr.Zero);
                    proxyBack.errorCode = NetSDKCS.NETClient.GetLastError();
                    break;
            }

            // 构造json字符串格式返回前端
            dynamic Back = new JObject();
            // Leaves the shared field in its start state after a stop code, matching the reset
            // done on entry.
            m_IsPause = false; //控制停止是方向的 
            if (state == true)
            {
                Back.errorMessage = "Ok";
                Back.errorCode = 0;
            }
            else
            {
                // The message is the SDK's last error in uppercase hexadecimal, e.g. a value of
                // 255 becomes "FF". errorCode is fixed at -1 rather than carrying the SDK value.
                Back.errorMessage = DHNetSDK.CLIENT_GetLastError().ToString("X");
                Back.errorCode = -1;
            }
            // JObject.ToString produces indented JSON, e.g. {"errorMessage": "Ok", "errorCode": 0}
            // spread over several lines.
            return Back.ToString();
        }
    }
}
