/*
 * Wraps the NetSDKCS client for one device. The constructor registers the SDK callbacks and
 * initializes the SDK. ConnectDevice logs in and can start alarm listening; the snapshot, channel
 * status, PTZ and two-way audio methods then use the login handle it stores in m_LoginID. The SDK
 * callbacks work through shared fields: disconnect and reconnect update deviceConnectionState and
 * post JSON to callbackUrl; the snapshot callback sets flags and buf, which getSnap polls; the
 * alarm callback tracks active alarms per type and channel in m_ManangeAlarmInfo and posts start
 * and stop events through UpdateAlarmInfo. Disconnect stops listening, logs out and calls the SDK
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetSDKCS;

namespace proxyServer
{
    public class DahuaReceiver
    {
		//////////////////////////////////////////////////////////////////////////
		//  Camera
		private static fDisConnectCallBack m_DisConnectCallBack = null;
		private static fHaveReConnectCallBack m_ReConnectCallBack = null;

		//////////////////////////////////////////////////////////////////////////
		//   Voice Talk

		private static fAudioDataCallBack m_AudioDataCallBack = null;

		//////////////////////////////////////////////////////////////////////////
		// Snap Image
		private fSnapRevCallBack _SnapRevCallBack = null;

		//////////////////////////////////////////////////////////////////////////
		// Alarm Subscribe

        private static fMessCallBackEx m_AlarmCallBack = null;

		// Start / Stop up alarm setting
		private const int ALARM_START = 1;
		private const int ALARM_STOP = 0;
		//  Max number of functions in the list
		private const int ListViewCount = 100;
		// Audio / voice talk
		private const int SendAudio = 0;
		private const int ReviceAudio = 1;

        /// <summary>
        /// Filled by LoginWithHighLevelSecurity. Its nChanNum sets the size of every per-channel
        /// array in GetDeviceDetails.
        /// </summary>
        private NET_DEVICEINFO_Ex m_DeviceInfo;
        /// <summary>
        /// Set true after a successful ConnectDevice and false in Disconnect.
        /// </summary>
        private bool m_IsListen;
        private NET_DEVICEINFO_Ex _DeviceInfo;
        /// <summary>
        /// Holds a copy of the most recent alarm buffer, one byte per channel.
        /// </summary>
        private byte[] data;
        private ushort devicePort;
        /// <summary>
        /// Snapshot handshake flags. getSnap resets them before each attempt and then polls them.
        /// SnapRevCallBack sets snapAccept on any delivery, then sets snapComplete after encoding
        /// the image, or sets snapError instead.
        /// </summary>
        private int snapRequest;
        private bool snapInit;
        private bool snapAccept;
        private bool snapComplete;
        private bool snapError;
        /// <summary>
        /// Set by ConnectDevice and Disconnect, and also set from SDK threads by the disconnect and
        /// reconnect callbacks.
        /// </summary>
        private bool deviceConnectionState;
        /// <summary>
        /// Base64 text of the latest snapshot. SnapRevCallBack writes it and getSnap reads it.
        /// </summary>
        private string buf;
        /// <summary>
        /// Zero until a login succeeds. Every SDK call after login passes this handle.
        /// </summary>
        private IntPtr m_LoginID = IntPtr.Zero;
        /// <summary>
        /// Nonzero only while a talk session started by AudioControl is open. AudioControl checks
        /// it to decide whether to start a session, and AudioDataCallBack checks it to filter
        /// incoming data.
        /// </summary>
        private IntPtr m_TalkID = IntPtr.Zero;
        /// <summary>
        /// Sequence number for posted alarm events. ConnectDevice resets it to 1, and each start or
        /// stop event posted increments it.
        /// </summary>
        private long m_ID = 1;
        /// <summary>
        /// Holds one entry per alarm type and channel currently active. A start event is posted
        /// only when no entry exists, and a stop event only when one does.
        /// </summary>
        private List<AlarmInfo> m_ManangeAlarmInfo = new List<AlarmInfo>();
        private string deviceId = "";
        private string deviceIP = "";
        private string deviceUser = "";
        private string devicePassword = "";
        /// <summary>
        /// Target of every PostMessage.SendPost call in this class.
        /// </summary>
        private string callbackUrl = "";

		/// <summary>
		/// The port string is converted before the try block, so a bad value throws out of the
		/// constructor. For example, "8080" gives 8080, while "abc" or "70000" throws. The
		/// callbacks are then created and registered with the SDK.
		/// </summary>
		public DahuaReceiver(string deviceid, string ip, string port, string user, string password, string callback)
        {
            callbackUrl = callback;
            deviceId = deviceid;
            deviceIP = ip;
            devicePort =  Convert.ToUInt16(port);
            deviceUser = user;
            devicePassword = password;
            m_DisConnectCallBack = new fDisConnectCallBack(DisConnectCallBack);
            m_ReConnectCallBack = new fHaveReConnectCallBack(ReConnectCallBack);

            m_AudioDataCallBack = new fAudioDataCallBack(AudioDataCallBack);

            _SnapRevCallBack = new fSnapRevCallBack(SnapRevCallBack);

            m_AlarmCallBack = new fMessCallBackEx(AlarmCallBackEx);

            try
            {
                

                // Init registers the disconnect callback. The reconnect, alarm and snapshot
                // callbacks are registered after it.
                NETClient.Init(m_DisConnectCallBack, IntPtr.Zero, null);

                NETClient.SetAutoReconnect(m_ReConnectCallBack, IntPtr.Zero);

                
                // set callback
                NETClient.SetDVRMessCallBack(m_AlarmCallBack, IntPtr.Zero);
                NETClient.SetSnapRevCallBack(_SnapRevCallBack, IntPtr.Zero);

                // Not subscription alarm
                m_IsListen = false;

                // Clear state function
                m_ManangeAlarmInfo.Clear();
            }
            catch (Exception ex)
            {
                // Any exception during SDK setup kills the whole process instead of returning a
                // half-initialized receiver.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Returns the last state recorded by login, Disconnect or the SDK connection callbacks,
        /// without querying the device.
        /// </summary>
        public bool getDeviceState()
        {
            return deviceConnectionState;
        }

        /// <summary>
        /// Logs in over TCP with trimmed credentials and stores the handle and device info. A zero
        /// handle means the login failed, and the method returns false. If eventSubscription is
        /// true and StartListen fails, the method returns false while the login stays open and
        /// deviceConnectionState stays true. On success it resets m_ID and sets m_IsListen, even
        /// when no subscription was requested.
        /// </summary>
        public bool ConnectDevice(bool eventSubscription)
        {
            // Registered device information structure
            m_DeviceInfo = new NET_DEVICEINFO_Ex();

            // Registered device login interface
            m_LoginID = NETClient.LoginWithHighLevelSecurity(deviceIP.Trim(), devicePort, deviceUser.Trim(), devicePassword.Trim(), EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref m_DeviceInfo);
            if (IntPtr.Zero == m_LoginID)
            {
                NETClient.GetLastError();
                deviceConnectionState = false;
                return false;
            }
            else
            {
                Console.WriteLine("Connected");
                deviceConnectionState = true;
            }

            if (eventSubscription)
            {
                if (!NETClient.StartListen(m_LoginID))
                {
                    return false;
                }
            }


            // Event IDs restart at 1 on every successful connect, so IDs posted to callbackUrl
            // repeat across reconnections.
            m_ID = 1;

            m_IsListen = true;

            return true;
        }


        /// <summary>
        /// Steps run in order: StopListen, Logout, then Cleanup. The method returns false at the
        /// first step that fails and skips the later ones. For example, if StopListen fails, the
        /// session stays logged in and m_LoginID is kept.
        /// </summary>
        public bool Disconnect()
        {

			if (!NETClient.StopListen(m_LoginID))
			{
				return false;
			}
			m_IsListen = false;

			m_ManangeAlarmInfo.Clear();

			if (!NETClient.Logout(m_LoginID))
			{
				return false;
			}

			m_LoginID = IntPtr.Zero;

            deviceConnectionState = false;

			NETClient.Cleanup();

			return true;
        }

		/// <summary>
		/// Returns a JSON array with one object holding "buffer" (the base64 image) per successful
		/// attempt. For example, with snapCount 3, if the second attempt times out the result has
		/// two entries. A snapCount of zero or less returns "[]".
		/// </summary>
		internal string getSnap(int cameraIndex, int snapCount)
        {
            snapRequest = snapCount;
            snapInit = true;
            snapError = false;
            int i = 0;

            // Only the channel varies per call. Quality, size, mode and interval are fixed.
            NET_SNAP_PARAMS netSnapParams = new NET_SNAP_PARAMS();
			netSnapParams.Channel = (uint)cameraIndex;
			netSnapParams.Quality = 1;
			netSnapParams.ImageSize = 1;
			netSnapParams.mode = 0;
			netSnapParams.InterSnap = 0;

            var jsonArray = new JArray();
            Console.WriteLine("enter");

			// Every attempt counts toward snapCount. If the SDK call fails, or acceptance times
			// out, that attempt adds no image.
			while (snapCount > 0)
			{
                i = 0;
                snapAccept = false;
                snapComplete = false;
                snapError = false;


                dynamic jsonObject = new JObject();

                // This call only issues the request. The image arrives later on an SDK thread
                // through SnapRevCallBack, which sets the flags polled below.
                bool ret = NETClient.SnapPictureEx(m_LoginID, netSnapParams, IntPtr.Zero);
                Console.WriteLine("SNap: " + snapCount);

                if (ret)
				{
                    

                    // Waits up to 20 × 500 ms = 10 s for the callback to report that an image
                    // arrived, and stops early if it reports an error.
                    while (!snapAccept && i < 20 && !snapError)
					{
                        Thread.Sleep((int)(500));
                        i++;
                    }

                    if (snapAccept && !snapError)
                    {
                        i = 0;
                        // A second wait of up to 10 s for the image data. In the worst case one
                        // shot takes about 20 s before the next attempt.
                        while (!snapComplete && i < 20 && !snapError)
                        {
                            Thread.Sleep(500);
                            i++;
                        }

                        // SnapRevCallBack sets snapAccept and snapComplete in the same call, so
                        // after a successful acceptance this wait usually ends at once.
                        if (snapComplete)
                        {
                            if (!snapError)
                            {
                                jsonObject.buffer = buf;
                                Console.WriteLine("Buffer: " + buf);
                                jsonArray.Add(jsonObject);
                            }

                        }
                    }
                }

                // The counter drops on every attempt, whether it succeeded, failed or timed out,
                // so the loop always ends after snapCount attempts.
                snapCount--;
			}

            return jsonArray.ToString();
        }



        /// <summary>
        /// Runs two device queries. The camera state query has a 3000 ms timeout, and the channel
        /// title read through GetNewDevConfig has a 5000 ms timeout. It returns a JSON object with
        /// errorCode 0 and a Health object listing each channel's name, connection flag and
        /// zero-based channelId. If either query fails, it returns an error JSON with errorCode -1.
        /// </summary>
        public string GetDeviceDetails()
        {
            Console.WriteLine("got request");
            NET_MATRIX_CAMERA_INFO[] Matrix = new NET_MATRIX_CAMERA_INFO[m_DeviceInfo.nChanNum];
            NET_CAMERA_STATE_INFO[] info = new NET_CAMERA_STATE_INFO[m_DeviceInfo.nChanNum];        
            IntPtr pIn = IntPtr.Zero;
            IntPtr pOut = IntPtr.Zero;
            NET_IN_GET_CAMERA_STATEINFO pStuIn = new NET_IN_GET_CAMERA_STATEINFO();
            NET_OUT_GET_CAMERA_STATEINFO pStuOut = new NET_OUT_GET_CAMERA_STATEINFO();

            // dwSize tells the SDK which structure layout is passed. nMaxNum tells it how many
            // NET_CAMERA_STATE_INFO entries fit in the unmanaged buffer allocated next. For
            // example, nChanNum 4 reserves four entries.
            pStuIn.dwSize = (uint)(Marshal.SizeOf(typeof(NET_IN_GET_CAMERA_STATEINFO)));
            pStuIn.bGetAllFlag = true;

            pStuOut.dwSize = (uint)(Marshal.SizeOf(typeof(NET_OUT_GET_CAMERA_STATEINFO)));
            pStuOut.nMaxNum = m_DeviceInfo.nChanNum;
            pStuOut.pCameraStateInfo = Marshal.AllocHGlobal(pStuOut.nMaxNum * (Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO))));

            pIn = Marshal.AllocHGlobal((int)pStuIn.dwSize);
            // The structures are copied into unmanaged memory, so the pointer to the state buffer
            // travels inside pOut.
            Marshal.StructureToPtr(pStuIn, pIn, true);

            pOut = Marshal.AllocHGlobal((int)pStuOut.dwSize);
            Marshal.StructureToPtr(pStuOut, pOut, true);
            if (NETClient.QueryDevInfo(m_LoginID, EM_QUERY_DEV_INFO.CAMERASTATE, pIn, pOut, 3000))
            {
                // Reads the output structure back to learn nValidNum, the number of entries the
                // device filled.
                pStuOut = (NET_OUT_GET_CAMERA_STATEINFO)Marshal.PtrToStructure(pOut, typeof(NET_OUT_GET_CAMERA_STATEINFO));
 
                // Get the state information for each channel
                if (pStuOut.nValidNum > 0)
                {
                    for (int i = 0; i < pStuOut.nValidNum; i++)
                    {
                        // Entry i is read at offset i times the structure size. Entries at or
                        // beyond nValidNum keep their default values in info.
                        info[i] = (NET_CAMERA_STATE_INFO)Marshal.PtrToStructure(pStuOut.pCameraStateInfo + i * Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO)), typeof(NET_CAMERA_STATE_INFO));
                    }
                }

                // Both branches free the same three unmanaged buffers before leaving the query
                // section.
                Marshal.FreeHGlobal(pStuOut.pCameraStateInfo);
                Marshal.FreeHGlobal(pIn);
                Marshal.FreeHGlobal(pOut);
            }
            else
            {
                Console.WriteLine(NETClient.GetLastError());
                Marshal.FreeHGlobal(pStuOut.pCameraStateInfo);
                Marshal.FreeHGlobal(pIn);
                Marshal.FreeHGlobal(pOut);
                return "{\"errorCode\" : -1, \"message\": \"Application error: "+ NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}";
            }


            // Each element gets nStructSize and is boxed into objNameArr, because GetNewDevConfig
            // takes and may replace an object array.
            AV_CFG_ChannelName[] channelName = new AV_CFG_ChannelName[m_DeviceInfo.nChanNum];
            object[] objNameArr = new object[m_DeviceInfo.nChanNum];

            for (int i = 0; i < channelName.Length; ++i)
            {
                channelName[i].nStructSize = Marshal.SizeOf(typeof(AV_CFG_ChannelName));
                objNameArr[i] = channelName[i];
            }

            // On failure this returns the SDK error code formatted in hexadecimal, not the decimal
            // value used by the earlier error reply.
            if (!GetNewDevConfig(m_LoginID, -1, "ChannelTitle", ref objNameArr, typeof(AV_CFG_ChannelName), 5000))
            {
                return "{\"errorCode\" : -1, \"message\": \"Application error: " + NetSDKCS.DHNetSDK.CLIENT_GetLastError().ToString("X") + "\", \"DeviceID\": \"" + deviceId + "\"}";
            }


            dynamic jsonObject = new JObject();
            jsonObject.errorCode = 0;
            jsonObject.Health = new JObject();
            // Both counts are the login's channel count, not the number of names the device
            // returned.
            jsonObject.Health.cameraCount = channelName.Length;
            jsonObject.Health.totalCount = channelName.Length;
            jsonObject.Health.model = m_DeviceInfo.nDVRType.ToString();
            jsonObject.Health.siteName = "";
            jsonObject.Health.serialNumber = m_DeviceInfo.sSerialNumber;

            jsonObject.Health.cameraList = new JArray();
            
            for (int i = 0; i < Math.Min(channelName.Length, objNameArr.Length); i++)
            {
                // objNameArr may have been replaced by GetNewDevConfig with as many entries as the
                // device returned. The loop runs only over the entries present in both arrays.
                channelName[i] = (AV_CFG_ChannelName)objNameArr[i];

                dynamic jsonCameraObject = new JObject();
                jsonCameraObject.name = channelName[i].szName;
                // A channel counts as enabled (1) only when its state entry reports CONNECTED.
                // Channels with no filled state entry report 0.
                jsonCameraObject.enabled = info[i].emConnectionState == EM_CAMERA_STATE_TYPE.CONNECTED ? 1 : 0;
                jsonCameraObject.channelId = i;
                jsonObject.Health.cameraList.Add(jsonCameraObject);
            }



            return jsonObject.ToString();
        }



        /// <summary>
        /// Maps a command string to a PTZ direction and a stop flag, where sGo false starts a move
        /// and true stops it. For example, "L" starts a left pan and "L_STOP" ends it. A string not
        /// listed keeps RESETZERO with the stop flag set. It returns JSON with errorCode 0 and
        /// "Ok", or -1 and the hex SDK error.
        /// </summary>
        public string ptzcontrol(int cameraIndex, string strCommand)
        {
            EM_EXTPTZ_ControlType type = EM_EXTPTZ_ControlType.RESETZERO;
            bool sGo = true;

            // Matching is exact and case-sensitive, including spaces inside the strings.
            switch (strCommand)
            {
                case "L":
                    type = EM_EXTPTZ_ControlType.LEFT_CONTROL;
                    sGo = false;
                    break;
                case "L_STOP":
                    type = EM_EXTPTZ_ControlType.LEFT_CONTROL;
                    sGo = true;
                    break;
                case "R":
                    type = EM_EXTPTZ_ControlType.RIGHT_CONTROL;
                    sGo = false;
                    break;
                case "R_STOP":
                    type = EM_EXTPTZ_ControlType.RIGHT_CONTROL;
                    sGo = true;
                    break;
                case "D":
                    type = EM_EXTPTZ_ControlType.DOWN_CONTROL;
                    sGo = false;
                    break;
                case "D_STOP":
                    type = EM_EXTPTZ_ControlType.DOWN_CONTROL;
                    sGo = true;
                    break;
                case "U":
                    type = EM_EXTPTZ_ControlType.UP_CONTROL;
                    sGo = false;
                    break;
                case "U_STOP":
                    type = EM_EXTPTZ_ControlType.UP_CONTROL;
                    sGo = true;
                    break;
                case "Z ":
                    type = EM_EXTPTZ_ControlType.ZOOM_ADD_CONTROL;
                    sGo = false;
                    break;
                case "Z _STOP":
                    type = EM_EXTPTZ_ControlType.ZOOM_ADD_CONTROL;
                    sGo = true;
                    break;
                case "Z-":
                    type = EM_EXTPTZ_ControlType.ZOOM_DEC_CONTROL;
                    sGo = false;
                    break;
                case "Z-_STOP":
                    type = EM_EXTPTZ_ControlType.ZOOM_DEC_CONTROL;
                    sGo = true;
                    break;
            }

            // The three numeric arguments are fixed for every command.
            bool bRet = NETClient.PTZControl(m_LoginID, cameraIndex, type, 4, 4, 0, sGo, IntPtr.Zero);
            dynamic obj = new JObject();
            if (bRet)
            {
                obj.errorMessage = "Ok";
                obj.errorCode = 0;
                
            }
            else
            {
                obj.errorMessage = NetSDKCS.DHNetSDK.CLIENT_GetLastError().ToString("X");
                obj.errorCode = -1;
            }

            return obj.ToString();
        }



        /// <summary>
        /// State true with no open talk session starts one. State false always takes the stop path,
        /// even when m_TalkID is already zero. State true while a session is open changes nothing
        /// and returns the ok reply.
        /// </summary>
        public string AudioControl(int lChannel, bool state)
        {
            if (IntPtr.Zero == m_TalkID && state != false)
            {
                // Device mode for setting DEVICE_TALKDECODE_INFO structure
                NET_DEV_TALKDECODE_INFO decode = new NET_DEV_TALKDECODE_INFO();
                decode.encodeType = EM_TALK_CODING_TYPE.PCM;
                decode.dwSampleRate = 8000;
                decode.nAudioBit = 16;
                decode.nPacketPeriod = 25;
                decode.reserved = new byte[60];

                IntPtr ptrDecode = IntPtr.Zero;
                IntPtr ptrDevice = IntPtr.Zero;
                IntPtr ptrPlayChannel = IntPtr.Zero;
                IntPtr ptrTransferParam = IntPtr.Zero;
                ptrDecode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_DEV_TALKDECODE_INFO)));
                Marshal.StructureToPtr(decode, ptrDecode, true);
                // The encode type, the optional play channel and the transfer mode are all set on
                // the login before StartTalk opens the session.
                NETClient.SetDeviceMode(m_LoginID, EM_USEDEV_MODE.TALK_ENCODE_TYPE , ptrDecode);

                // Set transparent parameters
                NET_TALK_TRANSFER_PARAM transfer = new NET_TALK_TRANSFER_PARAM();
                transfer.dwSize = (uint)Marshal.SizeOf(typeof(NET_TALK_TRANSFER_PARAM));
                // A negative channel, such as -1, turns transfer off and sets no talk channel, so
                // ptrPlayChannel stays zero.
                if (lChannel < 0)
                {
                    transfer.bTransfer = false;
                }
                else
                {
                    transfer.bTransfer = true;
                    // Set the audio output channel
                    ptrPlayChannel = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                    Marshal.WriteInt32(ptrPlayChannel, lChannel);
                    NETClient.SetDeviceMode(m_LoginID, EM_USEDEV_MODE.TALK_TALK_CHANNEL, ptrPlayChannel);
                }

                ptrTransferParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_TALK_TRANSFER_PARAM)));
                Marshal.StructureToPtr(transfer, ptrTransferParam, true);
                NETClient.SetDeviceMode(m_LoginID, EM_USEDEV_MODE.TALK_TRANSFER_MODE, ptrTransferParam);

                // Initiate voice
                m_TalkID = NETClient.StartTalk(m_LoginID, m_AudioDataCallBack, IntPtr.Zero);

                // The parameter buffers are freed right after StartTalk. ptrDevice is never
                // allocated and ptrPlayChannel may still be zero; Marshal.FreeHGlobal does nothing
                // for IntPtr.Zero.
                Marshal.FreeHGlobal(ptrDecode);
                Marshal.FreeHGlobal(ptrDevice);
                Marshal.FreeHGlobal(ptrTransferParam);
                Marshal.FreeHGlobal(ptrPlayChannel);

                if (IntPtr.Zero == m_TalkID)
                {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"" + NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }

                // Open collection
                if (NETClient.RecordStart(m_LoginID) == false)
                {
                    NETClient.StopTalk(m_TalkID);
                    m_TalkID = IntPtr.Zero;
                    return "{\"errorCode\" : -1, \"errorMessage\": \"" + NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }
            }
            else
            {
                if (state == false)
                {
                    // Stop collection
                    NETClient.RecordStop(m_LoginID);
                    // Stop voice talk
                    NETClient.StopTalk(m_TalkID);
                    m_TalkID = IntPtr.Zero;
                }
            }

            return "{\"errorCode\" : 0, \"message\": \"ok\"}";
        }

        /// <summary>
        /// Reads a named configuration into objs. It fills a zeroed 1 MiB text buffer with
        /// CLIENT_GetNewDevConfig, then parses that text into a structure array with
        /// CLIENT_ParseData. Only when both calls succeed is objs replaced with a new array whose
        /// length is the parsed count. Otherwise objs is left unchanged and false is returned. The
        /// finally block frees all unmanaged memory, even if an exception is thrown.
        /// </summary>
        public  static bool GetNewDevConfig(IntPtr lLoginID, Int32 lChannel, string strCommand, ref object[] objs, Type typeName, int waittime)
        {
            bool bRet = false;
            IntPtr szOutBuffer = IntPtr.Zero;
            IntPtr ptrStruct = IntPtr.Zero;
            IntPtr ptrNum = IntPtr.Zero;
            uint dwOutBufferSize = 1024 * 1024;
            // The structure buffer holds exactly objs.Length elements. For example, 4 objects take
            // 4 × Marshal.SizeOf(typeName) bytes.
            int nStructSize = Marshal.SizeOf(typeName) * objs.Length;
            int nError = 0;
            try
            {
                szOutBuffer = Marshal.AllocHGlobal((int)dwOutBufferSize);
                // Zeroes the output buffer one byte at a time, which is 1,048,576 writes per call.
                for (int i = 0; i < (int)dwOutBufferSize; i++)
                {
                    Marshal.WriteByte(szOutBuffer, i, 0);
                }

                ptrStruct = Marshal.AllocHGlobal(nStructSize);
                for (int i = 0; i < objs.Length; ++i)
                {
                    IntPtr ptr = ptrStruct + i * Marshal.SizeOf(typeName);
                    // Elements of the expected type are copied in. Any other element becomes a
                    // zero-filled slot of the same size.
                    if (objs[i].GetType() == typeName)
                    {
                        Marshal.StructureToPtr(objs[i], ptr, true);
                    }
                    else
                    {
                        for (int j = 0; j < Marshal.SizeOf(typeName); j++)
                        {
                            Marshal.WriteByte(ptr, j, 0);
                        }
                    }
                }

                ptrNum = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                Marshal.WriteInt32(ptrNum, 0);

                if (szOutBuffer != IntPtr.Zero && ptrStruct != IntPtr.Zero)
                {
                    bRet = DHNetSDK.CLIENT_GetNewDevConfig(lLoginID, strCommand, lChannel, szOutBuffer, dwOutBufferSize, ref nError, waittime);
                    if (bRet)
                    {
                        bRet = DHNetSDK.CLIENT_ParseData(strCommand, szOutBuffer, ptrStruct, (uint)nStructSize, ptrNum);
                        if (bRet)
                        {
                            // ptrNum receives a byte count, so dividing by the structure size
                            // gives the element count. For example, 2 × size bytes gives 2
                            // elements.
                            int num = Marshal.ReadInt32(ptrNum) / Marshal.SizeOf(typeName);
                            objs = new object[num];
                            for (int i = 0; i < num; i++)
                            {
                                objs[i] = Marshal.PtrToStructure(IntPtr.Add(ptrStruct, i * Marshal.SizeOf(typeName)), typeName);
                            }
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(szOutBuffer);
                Marshal.FreeHGlobal(ptrStruct);
                Marshal.FreeHGlobal(ptrNum);
                szOutBuffer = IntPtr.Zero;
                ptrStruct = IntPtr.Zero;
                ptrNum = IntPtr.Zero;
            }

            return bRet;
        }


        /**
         * private:
         */
        private void DisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, Int32 nDVRPort, IntPtr dwUser)
        {
            deviceConnectionState = false;
             PostMessage.SendPost(callbackUrl, "{\"event\" : true, \"Event\": \"Device disconnected\", \"DeviceID\": \"" + deviceId + "\", \"TypeID\": \"1\", \"Type\": \"CONNECT\", \"status\": 1}");
        }

        private void ReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, Int32 nDVRPort, IntPtr dwUser)
        {
            deviceConnectionState = true;
            PostMessage.SendPost(callbackUrl, "{\"event\" : true, \"Event\": \"Device reconnected\", \"DeviceID\": \"" + deviceId + "\", \"TypeID\": \"1\", \"Type\": \"CONNECT\", \"status\": 0}");
        }

        /// <summary>
        /// Only data for the current talk handle is handled, so callbacks from a closed session are
        /// ignored. With SendAudio the buffer goes to TalkSendData; with ReviceAudio it goes to
        /// AudioDec, where exceptions are logged rather than thrown. Any other flag is ignored.
        /// </summary>
        private void AudioDataCallBack(System.IntPtr lTalkHandle, System.IntPtr pDataBuf, uint dwBufSize, byte byAudioFlag, System.IntPtr dwUser)
        {
            if (lTalkHandle == m_TalkID)
            {
                if (byAudioFlag == SendAudio)//发送数据
                {
                    NETClient.TalkSendData(lTalkHandle, pDataBuf, dwBufSize);
                }
                else if (byAudioFlag == ReviceAudio)//接收数据
                {
                    try
                    {
                        NETClient.AudioDec(pDataBuf, dwBufSize);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }
   
        /// <summary>
        /// Reads the buffer as one byte per channel: ALARM_START means active, and any other value
        /// means inactive. Events are posted only on changes. For example, [1,0,1] first posts
        /// starts for channels 0 and 2, and a following [0,0,1] posts only a stop for channel 0.
        /// Exceptions are posted to callbackUrl, and the method always returns true.
        /// </summary>
        private bool AlarmCallBackEx(Int32 lCommand, IntPtr lLoginID, IntPtr pBuf, UInt32 dwBufLen, IntPtr pchDVRIP, Int32 nDVRPort, bool bAlarmAckFlag, Int32 nEventID, IntPtr dwUser)
        {
            try
            {
                EM_ALARM_TYPE enumAlarmType = (EM_ALARM_TYPE)lCommand;

                switch (enumAlarmType)
                {
                    case EM_ALARM_TYPE.ALARM_ALARM_EX:
                    case EM_ALARM_TYPE.ALARM_MOTION_EX:
                    case EM_ALARM_TYPE.ALARM_VIDEOLOST_EX:
                    case EM_ALARM_TYPE.ALARM_SHELTERALARM_EX:
                    case EM_ALARM_TYPE.ALARM_DISKFULL_EX:
                    case EM_ALARM_TYPE.ALARM_DISKERROR_EX:
                    {
                        // This branch copies before checking the length. The default branch below
                        // checks the length first.
                        data = new byte[dwBufLen];
                        Marshal.Copy(pBuf, data, 0, (int)dwBufLen);

                        //Alarm info on
                        if (0 != data.Length)
                        {
                            for (int i = 0; i < dwBufLen; i++)
                            {
                                   if (data[i] == ALARM_START)
                                {
                                    // Add Alarm start info
                                    AlarmInfo objAddInfo = new AlarmInfo();
                                    objAddInfo.AlarmType = enumAlarmType;
                                    objAddInfo.ID = m_ID;
                                    objAddInfo.Time = System.DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                                    objAddInfo.TimeStamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                                    objAddInfo.Channel = i;
                                    objAddInfo.Status = 1;

                                    // find the alram info from state function
                                    AlarmInfo findAddInfo = m_ManangeAlarmInfo.Find(delegate(AlarmInfo p) { return (p.AlarmType == enumAlarmType) && (p.Channel == i); });

                                    // new alarm 
                                    if (null == findAddInfo)
                                    {
                                        m_ManangeAlarmInfo.Add(objAddInfo);
                                        // The event keeps the ID it was given, and only then does
                                        // the counter advance, so each posted event gets a
                                        // distinct ID.
                                        m_ID++;
                                        UpdateAlarmInfo(objAddInfo);
                                    }

                                }
                                else
                                {
                                    // Alarm stop info
                                    AlarmInfo objDelInfo = m_ManangeAlarmInfo.Find(delegate(AlarmInfo p) { return (p.AlarmType == enumAlarmType) && (p.Channel == i); });

                                    // alarm stop message
                                    if (null != objDelInfo)
                                    {
                                        // alarm stop messsage
                                        AlarmInfo objUpdateInfo = new AlarmInfo();
                                        objUpdateInfo.AlarmType = enumAlarmType;
                                        objUpdateInfo.ID = m_ID;
                                        objUpdateInfo.Time = System.DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                                        objUpdateInfo.TimeStamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                                        objUpdateInfo.Channel = i;
                                        objUpdateInfo.Status = ALARM_STOP;

                                        // remove alarm state
                                        m_ManangeAlarmInfo.Remove(objDelInfo);
                                        m_ID++;
                                        UpdateAlarmInfo(objUpdateInfo);
                                    }
                                }
                            }
                        }

                        break;
                    }
                    // The same start and stop tracking applies to alarm types not listed above.
                    // UpdateAlarmInfo gives them the message "unknown".
                    default:
                    {
                        data = new byte[dwBufLen];

                        //Alarm info on
                        if (0 != data.Length)
                        {
                            Marshal.Copy(pBuf, data, 0, (int)dwBufLen);
                            //One by one callback
                            for (int i = 0; i < dwBufLen; i++)
                            {
                                // Start/stop
                                if (data[i] == ALARM_START)
                                {

                                    // Add for alarm start message
                                    AlarmInfo objAddInfo = new AlarmInfo();
                                    objAddInfo.AlarmType = enumAlarmType;
                                    objAddInfo.ID = m_ID;
                                    objAddInfo.Time = System.DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                                    objAddInfo.TimeStamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                                    objAddInfo.Channel = i;
                                    objAddInfo.Status = 1;
    
                                    // find the alram info from state function
                                    AlarmInfo findAddInfo = m_ManangeAlarmInfo.Find(delegate(AlarmInfo p) { return (p.AlarmType == enumAlarmType) && (p.Channel == i); });
    
                                    // New
                                    if (null == findAddInfo)
                                    {
                                        m_ManangeAlarmInfo.Add(objAddInfo);
                                        m_ID++;
                                        UpdateAlarmInfo(objAddInfo);
                                    }

                                }
                                else
                                {
                                    // find the stop alram info
                                    AlarmInfo objDelInfo = m_ManangeAlarmInfo.Find(delegate(AlarmInfo p) { return (p.AlarmType == enumAlarmType) && (p.Channel == i); });
    
                                    if (null != objDelInfo)
                                    {
                                        // Alarm stop message
                                        AlarmInfo objUpdateInfo = new AlarmInfo();
                                        objUpdateInfo.AlarmType = enumAlarmType;
                                        objUpdateInfo.ID = m_ID;
                                        objUpdateInfo.Time = System.DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                                        objUpdateInfo.TimeStamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                                        objUpdateInfo.Channel = i;
                                        objUpdateInfo.Status = ALARM_STOP;
                            
                                        // remove alarm state
                                        m_ManangeAlarmInfo.Remove(objDelInfo);
                                        m_ID++;
                                        UpdateAlarmInfo(objUpdateInfo);
                                    }

                                }
                            }
                        }


                        break;
                    }
                }

              }
            catch (Exception ex)
            {
                // The exception text is inserted into the JSON string without escaping.
                PostMessage.SendPost(callbackUrl, "{\"exception\" : true, \"message\": \"" + ex.Message + "\", \"DeviceID\": \"" + deviceId + "\"}");
            }

            return true;
        }

        /// <summary>
        /// Any delivery sets snapAccept, which ends getSnap's first wait. If EncodeType is 10, the
        /// bytes are copied and base64-encoded into buf, then snapComplete is set. Any other encode
        /// type, or a failed conversion, sets snapError, which ends both waits without adding an
        /// image.
        /// </summary>
        private void SnapRevCallBack(IntPtr lLoginID, IntPtr pBuf, UInt32 RevLen, UInt32 EncodeType, UInt32 CmdSerial, IntPtr dwUser)
        {
            snapAccept = true;

            string strPath = System.AppDomain.CurrentDomain.BaseDirectory + "image";


            if (EncodeType == 10)
			{
                byte[] arr = new byte[(int)RevLen];

                Marshal.Copy(pBuf, arr, 0, (int)RevLen);
				try
				{
                    buf = System.Convert.ToBase64String(arr);
                    snapComplete = true;
				}
				catch
				{
                    snapError = true;
				}
            }
            else
            {
                snapError = true;
            }
        }


        /// <summary>
        /// Chooses a message from the alarm type and whether Status equals ALARM_START. It then
        /// posts the event with TypeID as the numeric type, Type as the enum's string form, and the
        /// ID and times fixed when the event was created.
        /// </summary>
        private void UpdateAlarmInfo(AlarmInfo info)
        {
            
                switch (info.AlarmType)
                {
                    case EM_ALARM_TYPE.ALARM_ALARM_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "External alarm Start";

                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "External alarm Stop";
                        }
                        break;
                    case EM_ALARM_TYPE.ALARM_MOTION_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "Motion detection alarm Start";
                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "Motion detection alarm Stop";
                        }
                        break;
                    case EM_ALARM_TYPE.ALARM_VIDEOLOST_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "Video loss alarm Start";
                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "Video loss alarm Stop";
                        }
                        break;
                    case EM_ALARM_TYPE.ALARM_SHELTERALARM_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "Camera masking alarm Start";
                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "Camera masking alarm Stop";
                        }
                        break;
                    case EM_ALARM_TYPE.ALARM_DISKFULL_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "HDD full alarm Start";
                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "HDD full alarm Stop";
                        }
                        break;
                    case EM_ALARM_TYPE.ALARM_DISKERROR_EX:
                        if (ALARM_START == info.Status)
                        {
                            info.Message = "HDD error alarm Start";
                        }
                        else
                        {
                            // Alarm stop
                            info.Message = "HDD error alarm Stop";
                        }
                        break;
                    default:
                        info.Message = "unknown";
                        break;
                }

            // Channels are posted one-based, so buffer index 0 is reported as Channel 1.
            // GetDeviceDetails reports zero-based channelId.
            PostMessage.SendPost(callbackUrl, "{\"event\" : true, \"TypeID\":" + ((int)info.AlarmType) + ", \"Type\": \"" + info.AlarmType + "\", \"Event\": \"" + info.Message + "\", \"status\" : "+ info.Status +", \"Channel\" : " + (info.Channel+1) + ", \"ID\": " + info.ID + ", \"Time\": \"" + info.Time + "\", \"Timestamp\": " + info.TimeStamp + ", \"DeviceID\": \"" + deviceId + "\"}");
		}
    }
}
