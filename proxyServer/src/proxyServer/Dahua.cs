/*
 * Connects the proxy to one Dahua device through the NetSDK client and reports results as JSON
 * strings. The constructor stores each handler in a field and registers the disconnect,
 * auto-reconnect and snapshot handlers. Connect logs in, syncs time and records the channel
 * numbers; Disconnect logs out and releases the SDK. The disconnect and reconnect callbacks flip
 * deviceConnectionState and post JSON events to callbackUrl. GetSocketStatus reconnects on demand
 * whenever no login handle is held.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.Dynamic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using NetSDKCS;

namespace proxyServer
{
    public partial class Dahua : Device
    {
        #region "Constant"

        // 设备断线通知回调

        // Device Disconnect Notify Callback
        static fDisConnectCallBack m_DisConnectCallBack;

        /// <summary>
        /// Static, so all instances share this slot and each constructor overwrites it with its own
        /// handler.
        /// </summary>
        static fAudioDataCallBack m_AudioDataCallBack;

        // 网络连接恢复

        // Network Connection Resume
        static fHaveReConnectCallBack m_ReConnectCallBack;

        /// <summary>
        /// Filled by the login call in Connect; its nChanNum decides how many channel numbers are
        /// recorded.
        /// </summary>
        private NET_DEVICEINFO_Ex m_DeviceInfo = new NET_DEVICEINFO_Ex();

        /// <summary>
        /// Login handle from Connect; IntPtr.Zero means not logged in, which Disconnect and
        /// GetSocketStatus test.
        /// </summary>
        private IntPtr _LoginID = IntPtr.Zero;

        /// <summary>
        /// Connect appends one entry per device channel, numbered from 1.
        /// </summary>
        private List<int> iChannelNum = new List<int>();

        /// <summary>
        /// Set from the SDK init result in Connect; Disconnect calls Cleanup only when it is true,
        /// then clears it.
        /// </summary>
        private bool m_bInitSDK;

        private string sVideoFileName;

        #region Download
        #region 定义

        private IntPtr m_DownloadID = IntPtr.Zero;
        private const int DOWNLOAD_END = -1;
        private const int DOWNLOAD_FAILED = -2;
        private bool result;
        private uint iLastErr = 0;

        #endregion

        #region 回调定义

        /// <summary>
        /// Static, like the other handler slots, so the most recently constructed instance's
        /// DownLoadPosCallBack is the one held.
        /// </summary>
        private static fTimeDownLoadPosCallBack cbTimeDownLoadPos;
        private static fDataCallBack fDownLoadDataCallBack;

        #endregion

        #endregion

        /// <summary>
        /// Registered with SetSnapRevCallBack in the constructor; being static, a later instance
        /// replaces it.
        /// </summary>
        private static fSnapRevCallBack _SnapRevCallBack;

        #region Time Syncronize

        DateTime next_ntpcheck;

        NET_DEV_NTP_CFG ntp_config;

        // syncronize time
        int ntp_update_interval; // in minute
        /// <summary>
        /// Returned to the client as time_offset in Connect's success response, read right after
        /// syncNTP runs.
        /// </summary>
        int time_offset_mins = 0;       // this value should be initialized with zero with no time shift

        #endregion
        #region Talk

        /// <summary>
        /// Talk session handle; AudioDataCallBack ignores audio from any other handle.
        /// </summary>
        private IntPtr m_TalkID = IntPtr.Zero;
        /// <summary>
        /// Values of byAudioFlag: 0 sends the buffer to the device, 1 decodes it locally.
        /// </summary>
        private const int SendAudio = 0;
        private const int ReviceAudio = 1;

        #endregion
        #region File Download
        private bool m_IsPause = false;

        /// <summary>
        /// 重播录像
        /// 标识
        /// </summary>
        private bool downloadstart_button = false;

        private bool snapError = false, snapComplete = false;

        private fRealDataCallBackEx2 m_RealDataCallBackEx2;
        fDataCallBack m_fDataCallBack;
        fOriDataCallBack m_fOriDataCallBack;
        private const int m_WaitTime = 5000;

        #endregion

        #endregion

        public Dahua(NameValueCollection collection) : base(collection)
        {
            m_DisConnectCallBack = DisConnectCallBack;
            m_ReConnectCallBack = ReConnectCallBack;
            m_AudioDataCallBack = AudioDataCallBack;
            m_RealDataCallBackEx2 = new fRealDataCallBackEx2(RealDataCallBackEx);
            m_fDataCallBack = PlaybackDataCallBack;
            m_fOriDataCallBack = PlaybackDataCallBack;
            _SnapRevCallBack = SnapRevCallBack;
            cbTimeDownLoadPos = DownLoadPosCallBack;
            try
            {
                // Registers the disconnect, auto-reconnect and snapshot handlers once per instance; failures
                // here are swallowed, so a missing SDK does not stop construction.
                NETClient.Init(m_DisConnectCallBack, IntPtr.Zero, null);
                NETClient.SetAutoReconnect(m_ReConnectCallBack, IntPtr.Zero);
                NETClient.SetSnapRevCallBack(_SnapRevCallBack, IntPtr.Zero);
            }
            catch (Exception)
            { }
        }



        /// <summary>
        /// On a failed login returns errorFlag true and errorCode -1 with the SDK's last error, and
        /// sets status and deviceConnectionState false; on success syncs time, records channels and
        /// returns the offset.
        /// </summary>
        public override string Connect(Boolean eventSubscription, ref Boolean status, string eventList = "")
        {
            m_bInitSDK = NETClient.Init(null, IntPtr.Zero, null);
            m_DeviceInfo = new NET_DEVICEINFO_Ex();

            dynamic responseToReturn = new ExpandoObject();

            // Credentials and IP are trimmed first; Convert.ToUInt16 throws if deviceSDKPort does
            // not fit an unsigned 16-bit value.
            _LoginID = NETClient.LoginWithHighLevelSecurity(deviceIP.Trim(), Convert.ToUInt16(deviceSDKPort), deviceUser.Trim(), devicePassword.Trim(), EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref m_DeviceInfo);
            Console.WriteLine("_LoginID :: " + _LoginID.ToString());
            if (IntPtr.Zero == _LoginID)
            {
                status = false;
                responseToReturn.errorFlag = true;
                responseToReturn.errorCode = -1;
                responseToReturn.response = "Connection failed:" + DHNetSDK.CLIENT_GetLastError().ToString();
                responseToReturn.DeviceID = deviceId;
                var resp = JsonConvert.SerializeObject(responseToReturn);
                deviceConnectionState = false;
                return resp;
            }
            syncNTP();
            // For example, nChanNum 4 appends 1, 2, 3 and 4.
            for (int nIndex = 0; nIndex < m_DeviceInfo.nChanNum; nIndex++)
            {
                iChannelNum.Add(nIndex + 1);
            }
            status = true;
            responseToReturn.errorFlag = false;
            responseToReturn.errorCode = 0;
            responseToReturn.response = "Device connected";
            responseToReturn.DeviceID = deviceId;
            responseToReturn.time_offset = time_offset_mins;
            responseToReturn.accountId = deviceId;
            var result = JsonConvert.SerializeObject(responseToReturn);
            deviceConnectionState = true;
            return result;
        }

        /// <summary>
        /// status is false when no login handle was held, otherwise true whatever Logout returned;
        /// the response is always an empty string.
        /// </summary>
        public override string Disconnect(ref Boolean status)
        {
            status = false;
            if (_LoginID != IntPtr.Zero)
            {
                status = NETClient.Logout(_LoginID);
                _LoginID = IntPtr.Zero;
                status = true;
            }

            if (m_bInitSDK == true)
            {
                NETClient.Cleanup();
                m_bInitSDK = false;
            }
            deviceConnectionState = false;
            return "";
        }

        public override String rebootDevice(NameValueCollection queryString)
        {
            // errorCode is read from GetLastError even when the reboot call succeeds.
            Boolean status = NETClient.RebootDev(_LoginID);
            dynamic responseToReturn = new ExpandoObject();
            responseToReturn.errorFlag = !status;
            responseToReturn.errorCode = NETClient.GetLastError();
            responseToReturn.response = (status) ? "Reboot Successful" : "Reboot Failed";

            return JsonConvert.SerializeObject(responseToReturn);
        }

        #region Library
        /// <summary>
        /// With no login handle it tries Connect and returns whether a handle was obtained, leaving
        /// camid untouched; otherwise it copies streamingID into camid and returns true.
        /// </summary>
        private Boolean GetSocketStatus(string streamingID, ref string camid)
        {
            if (_LoginID == IntPtr.Zero)
            {
                bool status = false;
                Connect(false, ref status);
                if (_LoginID != IntPtr.Zero)
                {
                    return true;
                }
                return false;
            }
            else
            {
                camid = streamingID;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Posts a CONNECT_FAILURE event with status 1 and marks the device offline.
        /// </summary>
        private void DisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, Int32 nDVRPort, IntPtr dwUser)
        {
            deviceConnectionState = false;
            PostMessage.SendPost(callbackUrl, "{\"isEvent\" : true, \"Event\": \"Device Disconnected\", \"DeviceID\": \"" + deviceId + "\", \"TypeID\": \"1\", \"Type\": \"CONNECT_FAILURE\", \"status\": 1}");
        }

        /// <summary>
        /// 断线重连回调
        /// </summary>
        /// <param name="lLoginID"></param>
        /// <param name="pchDVRIP"></param>
        /// <param name="nDVRPort"></param>
        /// <param name="dwUser"></param>
        private void ReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, Int32 nDVRPort, IntPtr dwUser)
        {
            // Uses the same Type as the disconnect event; receivers tell them apart by Event and
            // by status 0.
            deviceConnectionState = true;
            PostMessage.SendPost(callbackUrl, "{\"isEvent\" : true, \"Event\": \"Device Reconnected\", \"DeviceID\": \"" + deviceId + "\", \"TypeID\": \"1\", \"Type\": \"CONNECT_FAILURE\", \"status\": 0}");
        }

        private void AudioDataCallBack(IntPtr lTalkHandle, IntPtr pDataBuf, uint dwBufSize, byte byAudioFlag, IntPtr dwUser)
        {
            // Audio from any handle other than the current talk session is dropped; decode errors
            // are only written to the console.
            if (lTalkHandle == m_TalkID)
            {
                if (byAudioFlag == SendAudio)
                {
                    NETClient.TalkSendData(lTalkHandle, pDataBuf, dwBufSize);
                }
                else if (ReviceAudio == byAudioFlag)
                {
                    try
                    {
                        NETClient.AudioDec(pDataBuf, dwBufSize);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A missing, empty or "null" (any case) cameraNumber becomes "-1"; state is true only for
        /// the exact string "true", so "True" gives false.
        /// </summary>
        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            string cameraNumber = queryString["cameraNumber"];

            if (string.IsNullOrEmpty(cameraNumber) || cameraNumber.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                cameraNumber = "-1";
            }
            bool state = false;
            if (queryString["state"] == "true")
                state = true;
            return AudioAnnoucementControl(cameraNumber, state);
        }
    }
}
