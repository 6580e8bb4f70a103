/*
 * Answers status, version and live-stream requests for a Dahua device by calling the NetSDK native
 * API through unmanaged buffers and turning the results into JSON strings. GetNewDevConfig fetches
 * a configuration text into a raw buffer, then parses it into an array of typed structures. Status
 * merges per-channel virtual camera state with matrix camera info into a "Device" array, then
 * separately queries camera states through QueryDevInfo. Version and LiveStream read their
 * query-string parameters, use SessionManager.ConstructJSON for error replies, and Version also
 * uses it for its success reply.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetSDKCS;
using System;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using VideoOS.Platform;

namespace proxyServer
{
    public partial class Dahua: Device
    {

        /// <summary>
        /// Two-step fetch: CLIENT_GetNewDevConfig fills a 1 MiB text buffer for strCommand, and
        /// CLIENT_ParseData decodes it into the structure array. Only when both succeed is objs
        /// replaced by a new array holding the parsed entries. Otherwise objs keeps its input and
        /// false is returned.
        /// </summary>
        public static bool GetNewDevConfig(IntPtr lLoginID, int lChannel, string strCommand, ref Object[] objs, Type typeName, int waittime)
        {
            bool bSuccess = false;
            IntPtr pBuffer = IntPtr.Zero;
            IntPtr pStcu = IntPtr.Zero;
            IntPtr pErrCode = IntPtr.Zero;
            uint dwBufferSize = 1024 * 1024;
            // Size of the whole structure array; an empty objs gives zero bytes.
            int dwStcuSzie = Marshal.SizeOf(typeName) * objs.Length;
            int nerroCode = 0;
            try
            {
                pBuffer = Marshal.AllocHGlobal((int)dwBufferSize);
                // AllocHGlobal does not clear memory, so the buffer is zeroed one byte at a time
                // before the SDK writes into it.
                for (int i = 0; i < dwBufferSize; i++)
                {
                    Marshal.WriteByte(pBuffer, i, 0);
                }
                pStcu = Marshal.AllocHGlobal(dwStcuSzie);
                for (int i = 0; i < objs.Length; i++)
                {
                    IntPtr pTemp = pStcu + (i) * Marshal.SizeOf(typeName);
                    // Elements of exactly typeName are copied in so the SDK sees their initial
                    // field values; any other element leaves a zeroed slot of the same size.
                    if (objs[i].GetType() == typeName)
                    {
                        Marshal.StructureToPtr(objs[i], pTemp, true);
                    }
                    else
                    {
                        for (int j = 0; j < Marshal.SizeOf(typeName); j++)
                            Marshal.WriteByte(pTemp, j, 0);
                    }
                }
                // ParseData writes an int here that is later divided by the structure size, so it
                // is read as a byte count.
                pErrCode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                Marshal.WriteInt32(pErrCode, 0);

                if (pBuffer != IntPtr.Zero && pStcu != IntPtr.Zero)
                {
                    bSuccess = DHNetSDK.CLIENT_GetNewDevConfig(lLoginID, strCommand, lChannel, pBuffer, dwBufferSize, out nerroCode, waittime);
                    if (bSuccess)
                    {
                        bSuccess = DHNetSDK.CLIENT_ParseData(strCommand, pBuffer, pStcu, (uint)dwStcuSzie, pErrCode);
                        if (bSuccess)
                        {
                            // Converts the returned byte count into an element count, e.g. 300
                            // bytes with a 100-byte structure gives 3 entries.
                            int nRet = Marshal.ReadInt32(pErrCode) / Marshal.SizeOf(typeName);
                            objs = new Object[nRet];
                            for (int i = 0; i < nRet; i++)
                            {
                                objs[i] = Marshal.PtrToStructure(IntPtr.Add(pStcu, (i) * Marshal.SizeOf(typeName)), typeName);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even if marshaling throws; FreeHGlobal does nothing for IntPtr.Zero, so
                // pointers that were never allocated are safe to pass.
                Marshal.FreeHGlobal(pBuffer);
                Marshal.FreeHGlobal(pStcu);
                Marshal.FreeHGlobal(pErrCode);

                pBuffer = IntPtr.Zero;
                pStcu = IntPtr.Zero;
                pErrCode = IntPtr.Zero;
            }
            return bSuccess;
        }

        public override string Status(NameValueCollection queryString)
        {
            if (queryString["statusLevel"] == null)
            {
                int statusLevel = 0;
                return Status(statusLevel);

            }
            else if (queryString["statusLevel"] != null)
            {
                // int.Parse throws FormatException when statusLevel is not an integer.
                int statusLevel = int.Parse(queryString["statusLevel"]);

                return Status(statusLevel);
            }
            else
            {
                return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
            }
        }
        /// <summary>
        /// Builds a JSON object of the form {"Device":[...]} with one entry per channel whose
        /// virtual camera query succeeded; failed channels are logged and left out.
        /// </summary>
        public override string Status(int state = 0)
        {
            NET_MATRIX_CAMERA_INFO[] matricsCameraInfo = new NET_MATRIX_CAMERA_INFO[m_DeviceInfo.nChanNum];
            dynamic listCameraStateInfo = new JObject();
            listCameraStateInfo.Device = new JArray();
            NET_VIRTUALCAMERA_STATE_INFO cameraInfo = new NET_VIRTUALCAMERA_STATE_INFO();
            // Set once because the same structure is reused for every channel, with only
            // nChannelID changed.
            cameraInfo.nStructSize = (uint)Marshal.SizeOf(typeof(NET_VIRTUALCAMERA_STATE_INFO));
            // The loop below reads entry i of this array for channel i, so it pairs each matrix
            // camera with the virtual camera state of the same index.
            NETClient.MatrixGetCameras(_LoginID, out matricsCameraInfo, (int)m_DeviceInfo.nChanNum, m_WaitTime);
            for (int i = 0; i < m_DeviceInfo.nChanNum; i++)
            {
                matricsCameraInfo[i].dwSize = (uint)Marshal.SizeOf(typeof(NET_MATRIX_CAMERA_INFO));
                cameraInfo.nChannelID = i;
                // QueryDevState takes a ref object, so the struct is boxed here and unboxed back
                // after a successful call.
                object objcameraInfo = cameraInfo;
                if (NETClient.QueryDevState(_LoginID, EM_DEVICE_STATE.VIRTUALCAMERA, ref objcameraInfo, typeof(NET_VIRTUALCAMERA_STATE_INFO), 3000))
                {
                    cameraInfo = (NET_VIRTUALCAMERA_STATE_INFO)objcameraInfo;

                    var device = new JObject();
                    device.Add("nChannelID", cameraInfo.nChannelID);
                    device.Add("szDeviceType", cameraInfo.szDeviceType);
                    device.Add("szSerialNo", cameraInfo.szSerialNo);
                    device.Add("szSystemType", cameraInfo.szSystemType);
                    device.Add("nVideoInput", cameraInfo.nVideoInput);
                    device.Add("szDevName", matricsCameraInfo[i].stuRemoteDevice.szDevName);
                    device.Add("szDevID", matricsCameraInfo[i].szDevID);
                    device.Add("bEnable", matricsCameraInfo[i].bEnable);
                    device.Add("bRemoteDevice", matricsCameraInfo[i].bRemoteDevice);
                    device.Add("szIp", matricsCameraInfo[i].stuRemoteDevice.szIp);
                    listCameraStateInfo.Device.Add(device);
                }
                else
                {
                    Console.WriteLine("QueryDevState_ChannelState fail, {0}", NETClient.GetLastError());
                }
            }
            IntPtr pInBuffer = IntPtr.Zero;
            IntPtr pOutBuff = IntPtr.Zero;
            var CamerasState = new NET_IN_GET_CAMERA_STATEINFO();
            var outCameraState = new NET_OUT_GET_CAMERA_STATEINFO();


            // dwSize fields tell the SDK which structure layout is being passed.
            CamerasState.dwSize = (uint)Marshal.SizeOf(typeof(NET_IN_GET_CAMERA_STATEINFO));
            CamerasState.bGetAllFlag = true;

            outCameraState.dwSize = (uint)Marshal.SizeOf(typeof(NET_OUT_GET_CAMERA_STATEINFO));
            // nMaxNum is the capacity of the caller-allocated array that pCameraStateInfo points
            // to, one NET_CAMERA_STATE_INFO per channel.
            outCameraState.nMaxNum = m_DeviceInfo.nChanNum;
            outCameraState.pCameraStateInfo = Marshal.AllocHGlobal(outCameraState.nMaxNum * Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO)));
            // The pointer is kept separately because outCameraState is overwritten from pOutBuff
            // further down, and this copy is what gets freed.
            IntPtr pCameraStateInfo = outCameraState.pCameraStateInfo;
            pInBuffer = Marshal.AllocHGlobal((int)CamerasState.dwSize);
            Marshal.StructureToPtr(CamerasState, pInBuffer, true);
            pOutBuff = Marshal.AllocHGlobal((int)outCameraState.dwSize);
            Marshal.StructureToPtr(outCameraState, pOutBuff, true);

            NETClient.QueryDevInfo(_LoginID, EM_QUERY_DEV_INFO.GET_CAMERA_STATE, pInBuffer, pOutBuff, 3000);

            // Reads back the output structure so nValidNum reflects how many entries the SDK
            // filled.
            outCameraState = (NET_OUT_GET_CAMERA_STATEINFO)Marshal.PtrToStructure(pOutBuff, typeof(NET_OUT_GET_CAMERA_STATEINFO));
            if (outCameraState.nValidNum > 0)
            {
                var camerasInfo = new NET_CAMERA_STATE_INFO[outCameraState.nValidNum];
                for (int i = 0; i < outCameraState.nValidNum; i++)
                {
                    // Entries are laid out back to back, so entry i starts i structure sizes past
                    // the array base.
                    camerasInfo[i] = (NET_CAMERA_STATE_INFO)Marshal.PtrToStructure(outCameraState.pCameraStateInfo + i * Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO)), typeof(NET_CAMERA_STATE_INFO));
                }
            }
            // All three unmanaged blocks allocated above are released here.
            Marshal.FreeHGlobal(pCameraStateInfo);
            Marshal.FreeHGlobal(pInBuffer);
            Marshal.FreeHGlobal(pOutBuff);
            return listCameraStateInfo.ToString();
        }
        /// <summary>
        /// Only the presence of "identifier" is checked, not its value. firmwareVersion is added
        /// only when the software-version query succeeds, so it is missing from the reply on
        /// failure. The serialized object is passed as the message with the error flag false.
        /// </summary>
        public override string Version(NameValueCollection queryString)
        {
            if (queryString["identifier"] != null)
            {
                dynamic jsonObject = new ExpandoObject();

                NET_DEV_VERSION_INFO devVersionInfo = new NET_DEV_VERSION_INFO();
                object outbuff = devVersionInfo;
                if (NETClient.QueryDevState(_LoginID, EM_DEVICE_STATE.SOFTWARE, ref outbuff, typeof(NET_DEV_VERSION_INFO), 10000))
                {
                    devVersionInfo = (NET_DEV_VERSION_INFO)outbuff;
                    jsonObject.firmwareVersion = devVersionInfo.szSoftWareVersion;
                }
                jsonObject.message = "pong";
                jsonObject.AssemblyVersion = assemblyVersion;
                jsonObject.PID = currentProcess.Id;
                jsonObject.SDKVersion = "V1.0.1";
                jsonObject.Model = m_DeviceInfo.nDVRType.ToString();

                string deviceInfo = JsonConvert.SerializeObject(jsonObject);

                return SessionManager.ConstructJSON(false, deviceInfo, -1);
            }
            else
            {
                return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
            }
        }

        public override string LiveStream(NameValueCollection queryString)
        {
            // "camid" is accepted as an alternative name when "cameraid" is absent.
            string cameraid = queryString["cameraid"] ?? queryString["camid"];

            // streamingid takes precedence as the port unless it is empty or the literal
            // "undefined". In that case the "port" parameter is used.
            string port = ((!string.IsNullOrEmpty(queryString["streamingid"]) && queryString["streamingid"] != "undefined") ? queryString["streamingid"] : queryString["port"]);

            string streamingid = queryString["streamingid"];
            if (string.IsNullOrEmpty(cameraid))
            {
                return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
            }

            // Only a missing streamingid starts a new stream; an empty or "undefined" streamingid
            // is still present, so StartStream is false even though port fell back to "port".
            bool StartStream = streamingid == null;
            bool U = true;
            return LiveStream(cameraid, StartStream, port, 0, 0, StreamingMediaType.RAW, U);
        }
    }
}
