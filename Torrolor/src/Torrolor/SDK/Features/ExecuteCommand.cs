using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using NETSDKHelper;
using static NETSDKHelper.NETDEVSDK;
using Torrolor.Utils;

namespace Torrolor.SDK.Features
{
    /// <summary>
    /// Reads or sets one alarm relay output on a device channel and reports the outcome as a
    /// JSON object.
    /// </summary>
    public class ExecuteCommand
    {
        static ClientParameters clientParameters;
        /// <summary>
        /// The parameters go into a static field, so every instance shares whichever value was
        /// passed last.
        /// </summary>
        public ExecuteCommand(ClientParameters _clientParameters)
        {
            clientParameters = _clientParameters;
        }

        /// <summary>
        /// Turn on and off alarms for specific channel
        /// </summary>
        /// <param Name="ioIndex">0-64</param>
        /// <param Name="strCommand">on off info</param>

        internal static dynamic ExecuteGenericCommand(ClientResponse clientResponse, int channelId, int ioIndex, string strCommand)
        {
            GeneralDef.DeviceInfo deviceInfo = clientResponse.data;
            dynamic result = new JObject();
            // Both bounds are inclusive, so 0 and 64 pass. A rejected index still returns
            // errorCode 0.
            if (ioIndex < 0 || ioIndex > 64)
            {
                result.errorMessage = "Invalid IO Index";
                result.errorCode = 0;
                return result;
            }

            if ("info" == strCommand)
            {
                result.relay = ioIndex;
                // The state is false only when the default status is 1. Any other value, such as 0
                // or 2, gives true.
                result.state = (1 == deviceInfo.m_channelInfoList[channelId].m_IOInfo.stOutPutInfo.astAlarmOutputInfo[ioIndex].enDefaultStatus ? false : true);
                return result;
            }

            NETDEV_TRIGGER_ALARM_OUTPUT_S trigger = new NETSDKHelper.NETDEV_TRIGGER_ALARM_OUTPUT_S();
            trigger.szName = deviceInfo.m_channelInfoList[channelId].m_IOInfo.stOutPutInfo.astAlarmOutputInfo[ioIndex].szName;
            // "on" sends 0, the state that "info" reports as true; any other command sends 1.
            trigger.enOutputState =
                 (NETDEV_RELAYOUTPUT_STATE_E)("on" == strCommand ? 0 : 1);

            // The marshalled size of the struct goes with it, so the native call knows how many
            // bytes to read.
            int nRet = NETDEV_SetDevConfig(deviceInfo.m_lpDevHandle, channelId, (int)NETDEV_CONFIG_TYPE_E.NETDEV_CFG_TRIGGERALARMOUTCFG, ref trigger, Marshal.SizeOf(trigger));
            if (1 == nRet)
            {
                result.errorMessage = "ok";
                result.errorCode = 0;
            }
            else
            {
                result.errorMessage = NETDEV_GetLastError().ToString();
                result.errorCode = -1;
            }

            return result;
        }
    }
}
