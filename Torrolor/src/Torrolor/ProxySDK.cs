/*
 * Connects to one IPC or NVR device through the NETDEV SDK. InitializeClient initializes the SDK,
 * copies the ClientParameters credentials into a static DeviceInfo and logs in. It returns a
 * ClientResponse whose data is that DeviceInfo on success, or whose message carries the SDK's last
 * error code. The static Logout later logs out that shared handle and calls Cleanup. The
 * DeviceInfo is static, so every instance shares it, and each InitializeClient call replaces the
 * one Logout will use.
 */
using System;
using System.Runtime.InteropServices;
using NETSDKHelper;
using Newtonsoft.Json.Linq;
using Torrolor.Utils;
using Newtonsoft.Json;

namespace Torrolor
{
    public class ProxySDK
    {
        private Utils.ClientParameters clientParameters;
        static GeneralDef.DeviceInfo deviceInfoTemp;
        public ProxySDK(Torrolor.Utils.ClientParameters _clientParameters) {
            clientParameters = _clientParameters;
        }


        /// <summary>
        /// Reads the SDK's error code for the most recent failing call, so it must run straight
        /// after that call.
        /// </summary>
        private int GetLastErrorCode() {
            return NETDEVSDK.NETDEV_GetLastError();
        }

        public ClientResponse InitializeClient() {
            ClientResponse response = new ClientResponse();
            JObject jsonObject = new JObject();
                          

            int nRet = NETDEVSDK.NETDEV_Init();
            // The SDK reports a successful init as 1; anything else stops before login.
            if (1 != nRet) {
                response.isSuccess = false;
                response.message = "Connection failed. Init failure " +  "Error code: " + GetLastErrorCode().ToString();
                return response;
            }

            // It is assigned before login, so even a failed login leaves it non-null and holding a
            // zero handle.
            deviceInfoTemp = new GeneralDef.DeviceInfo();
            deviceInfoTemp.m_ip = clientParameters.ipAddress;
            deviceInfoTemp.m_port = clientParameters.port;
            deviceInfoTemp.m_userName = clientParameters.userName;
            deviceInfoTemp.m_password = clientParameters.password;
            deviceInfoTemp.m_eDeviceType = GeneralDef.NETDEMO.NETDEMO_DEVICE_TYPE_E.NETDEMO_DEVICE_IPC_OR_NVR;

            NETDEV_DEVICE_LOGIN_INFO_S stLoginInfo = new NETDEV_DEVICE_LOGIN_INFO_S();
            NETDEV_SELOG_INFO_S stSELogInfo = new NETDEV_SELOG_INFO_S();

            stLoginInfo.szIPAddr = deviceInfoTemp.m_ip;
            stLoginInfo.dwPort = deviceInfoTemp.m_port;
            stLoginInfo.szUserName = deviceInfoTemp.m_userName;
            stLoginInfo.szPassword = deviceInfoTemp.m_password;

            // m_eDeviceType was just set to IPC_OR_NVR, so this picks login protocol 0.
            if (deviceInfoTemp.m_eDeviceType == GeneralDef.NETDEMO.NETDEMO_DEVICE_TYPE_E.NETDEMO_DEVICE_VMS)
                stLoginInfo.dwLoginProto = 1;
            else
                stLoginInfo.dwLoginProto = 0;

            try {
                deviceInfoTemp.m_lpDevHandle = NETDEVSDK.NETDEV_Login_V30(ref stLoginInfo, ref stSELogInfo);
                // A zero handle means the login failed; the error code is read at once, before any
                // other SDK call.
                if (deviceInfoTemp.m_lpDevHandle == IntPtr.Zero) {
                    response.isSuccess = false;
                    response.message = "Connection failed. " + "Error code: " + GetLastErrorCode().ToString();
                    return response;
                }
            }
            catch (Exception ex) {
                response.isSuccess = false;
                response.message = "Exception: " + ex.Message + ", " + "Last Error code: " + GetLastErrorCode().ToString();
                return response;
            }

            response.data = deviceInfoTemp;
            response.isSuccess = true;
            response.message = "Device connected";
            return response;
        }

        /// <summary>
        /// Logs out only when InitializeClient created deviceInfoTemp, which stays null until then.
        /// Logout runs before Cleanup releases the SDK.
        /// </summary>
        public static void Logout() {
            if (deviceInfoTemp != null)
                NETDEVSDK.NETDEV_Logout(deviceInfoTemp.m_lpDevHandle);
            NETDEVSDK.NETDEV_Cleanup();
        }

        public NETDEVSDK.NETDEV_DISCOVERY_CALLBACK_PF discoveryCB;
        private void discoveryCallBack(System.IntPtr pstDevInfo, System.IntPtr lpUserData)
        {
            // Copies the native discovery record into a managed struct through the pointer the SDK
            // passes in.
            NETDEV_DISCOVERY_DEVINFO_S stDevInfo = (NETDEV_DISCOVERY_DEVINFO_S)Marshal.PtrToStructure(pstDevInfo, typeof(NETDEV_DISCOVERY_DEVINFO_S));
            return;
        }
    }
 }
