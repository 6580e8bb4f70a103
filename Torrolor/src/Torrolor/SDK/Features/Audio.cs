/*
 * Starts and stops a two-way voice talk session on a device through the NETDEV SDK. AudioControl
 * takes the device handle from the client response and a camera index, and either opens a session
 * or closes the one held in the static talk handle. Each outcome is reported as a dynamic JSON
 * object with errorMessage and errorCode, where 0 means success and -1 failure.
 */
using Newtonsoft.Json.Linq;
using NETSDKHelper;
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace Torrolor.SDK.Features
{
    public class Audio
    {
        private static Utils.ClientParameters clientParameters;
        public Audio(Utils.ClientParameters _clientParameters)
        {
            clientParameters = _clientParameters;
        }

        /// <summary>
        /// A true state opens a session and a false state closes it; for example, calling with
        /// false before any successful start returns errorCode -1 without calling the SDK.
        /// </summary>
        internal static object AudioControl(Utils.ClientResponse clientResponse, int cameraIndex, bool state)
        {
            GeneralDef.DeviceInfo m_DevInfo = clientResponse.data;
            dynamic responseObj = new JObject();
            try
            {
                if (true == state)
                {
                    // Stopping an already open session first keeps its handle from being
                    // overwritten while that session is still running.
                    if (IntPtr.Zero != m_talkHandle)
                    {
                        NETDEVSDK.NETDEV_StopVoiceCom(m_talkHandle);
                        m_talkHandle = IntPtr.Zero;
                    }
                    m_talkHandle = NETDEVSDK.NETDEV_StartVoiceCom(m_DevInfo.m_lpDevHandle, cameraIndex, IntPtr.Zero, IntPtr.Zero);
                    // A zero handle from the SDK signals failure, and the SDK's last error code is
                    // put into the message.
                    if (IntPtr.Zero == m_talkHandle)
                    {
                        responseObj.errorMessage = $"Audio connection failed due to : {NETDEVSDK.NETDEV_GetLastError().ToString()}";
                        responseObj.errorCode = -1;
                    }
                    else
                    {
                        responseObj.errorMessage = "Ok";
                        responseObj.errorCode = 0;
                    }
                }
                else if (IntPtr.Zero == m_talkHandle)
                {
                    responseObj.errorMessage = "Audio connection was not established";
                    responseObj.errorCode = -1;
                }
                else
                {
                    int ret = NETDEVSDK.NETDEV_StopVoiceCom(m_talkHandle);

                    // The stop call reports success as 1, and only then is the handle cleared, so
                    // a failed stop leaves it set for a retry.
                    if (1 != ret)
                    {
                        responseObj.errorMessage = $"Audio Stop failed due to : {NETDEVSDK.NETDEV_GetLastError().ToString()}";
                        responseObj.errorCode = -1;
                    }
                    else
                    {
                        m_talkHandle = IntPtr.Zero;
                        responseObj.errorMessage = "Ok";
                        responseObj.errorCode = 0;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception still stops an open session before errorCode -1 is reported.
                if (IntPtr.Zero != m_talkHandle)
                {
                    NETDEVSDK.NETDEV_StopVoiceCom(m_talkHandle);
                }
                responseObj.errorMessage = "Exception while doing audio connection";
                responseObj.errorCode = -1;
            }
            return responseObj;
        }

        /// <summary>
        /// One handle shared by every Audio caller and device, so only one talk session is tracked
        /// at a time; a second start stops the first before replacing it.
        /// </summary>
        private static IntPtr m_talkHandle = IntPtr.Zero;
    }
}
