using Newtonsoft.Json.Linq;
using NETSDKHelper;
using Torrolor.Utils;

namespace Torrolor.SDK.Features
{
    /// <summary>
    /// Moves a PTZ head or sends it to a preset and reports the outcome as a JSON object.
    /// </summary>
    public class PTZPreset
    {
        /// <summary>
        /// action is L, R, U, D, Z+, Z-, F+, F-, I+ or I- (argument is the speed), the same with
        /// _STOP or STOP alone to stop, or "preset" (argument is the preset number). The result
        /// carries errorMessage and errorCode, with 0 for success and -1 for failure.
        /// </summary>
        internal static object ptzcontrol(ClientResponse clientResponse, int camId, string action, int argument)
        {
            GeneralDef.DeviceInfo deviceInfo = clientResponse.data;
            dynamic responseObj = new JObject();
            // A '+' left unencoded in the query string arrives as a space.
            string command = (action ?? "").Replace(' ', '+').ToUpper();
            int nRet;
            if (command == "PRESET")
            {
                nRet = NETDEVSDK.NETDEV_PTZPreset(deviceInfo.m_lpDevHandle, camId, (int)NETDEV_PTZ_PRESETCMD_E.NETDEV_PTZ_GOTO_PRESET, argument);
            }
            else
            {
                NETDEV_PTZ_E ptzCommand;
                switch (command.EndsWith("STOP") ? "STOP" : command)
                {
                    case "STOP": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_STOP; break;
                    case "L": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_LEFT; break;
                    case "R": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_RIGHT; break;
                    case "U": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_UP; break;
                    case "D": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_DOWN; break;
                    case "Z+": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_ZOOMIN; break;
                    case "Z-": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_ZOOMOUT; break;
                    case "F+": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_FOCUSFAR; break;
                    case "F-": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_FOCUSNEAR; break;
                    case "I+": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_IRISOPEN; break;
                    case "I-": ptzCommand = NETDEV_PTZ_E.NETDEV_PTZ_IRISCLOSE; break;
                    default:
                        responseObj.errorMessage = "Invalid PTZ action";
                        responseObj.errorCode = -1;
                        return responseObj;
                }
                nRet = NETDEVSDK.NETDEV_PTZControl(deviceInfo.m_lpDevHandle, camId, (int)ptzCommand, argument);
            }

            // The library reports success as 1.
            if (1 != nRet)
            {
                responseObj.errorMessage = $"PTZ control failed due to : {NETDEVSDK.NETDEV_GetLastError().ToString()}";
                responseObj.errorCode = -1;
            }
            else
            {
                responseObj.errorMessage = "Ok";
                responseObj.errorCode = 0;
            }
            return responseObj;
        }
    }
}
