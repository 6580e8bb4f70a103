/*
 * Builds a JSON health report for a Dahua device through the NetSDK client, using the login handle
 * and device info held by the partial class. On multi-channel devices it first reads each camera's
 * connection state into native buffers. It then reads channel titles to build the camera list and
 * active count, and reads the firmware version. Disk usage is added only when asked, and alarm
 * input and output ports are always probed. Every part except the camera-state query fails softly,
 * leaving its keys unset rather than aborting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetSDKCS;
using Serilog;
using System;
using System.Runtime.InteropServices;

namespace proxyServer
{
    public partial class Dahua : Device
    {
        public override string Health(bool pullHealth)
        {
            int usedCount = 0;
            // Sized to the channel count and left at default values when the state query is
            // skipped or returns fewer entries, so unfilled channels compare as not connected.
            NET_CAMERA_STATE_INFO[] cameraState = new NET_CAMERA_STATE_INFO[m_DeviceInfo.nChanNum];
            // Single-channel devices skip the state query; the enabled test further down treats
            // them as connected.
            if (m_DeviceInfo.nChanNum > 1)
            {
                IntPtr pInBuf = IntPtr.Zero;
                IntPtr pOutBuf = IntPtr.Zero;

                #region 获取摄像头状态
                NET_IN_GET_CAMERA_STATEINFO inParam = new NET_IN_GET_CAMERA_STATEINFO();
                NET_OUT_GET_CAMERA_STATEINFO outParam = new NET_OUT_GET_CAMERA_STATEINFO();
                inParam.dwSize = (uint)Marshal.SizeOf(typeof(NET_IN_GET_CAMERA_STATEINFO));
                inParam.bGetAllFlag = true;
                outParam.dwSize = (uint)Marshal.SizeOf(typeof(NET_OUT_GET_CAMERA_STATEINFO));
                outParam.nMaxNum = m_DeviceInfo.nChanNum;
                // Native array holding one state struct per channel; its address travels inside
                // outParam when outParam is marshalled into pOutBuf.
                outParam.pCameraStateInfo = Marshal.AllocHGlobal(outParam.nMaxNum * Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO)));
                // The address is kept separately because outParam is overwritten from pOutBuf
                // after the query, and this copy is what gets freed on both paths.
                IntPtr pStateInfo = outParam.pCameraStateInfo;
                pInBuf = Marshal.AllocHGlobal((int)inParam.dwSize);
                Marshal.StructureToPtr(inParam, pInBuf, true);
                pOutBuf = Marshal.AllocHGlobal((int)outParam.dwSize);
                Marshal.StructureToPtr(outParam, pOutBuf, true);
                // The last argument is a 3000 ms timeout; on failure the method returns the error
                // JSON below instead of a report.
                if (NETClient.QueryDevInfo(_LoginID, EM_QUERY_DEV_INFO.GET_CAMERA_STATE, pInBuf, pOutBuf, 3000))
                {
                    outParam = (NET_OUT_GET_CAMERA_STATEINFO)Marshal.PtrToStructure(pOutBuf, typeof(NET_OUT_GET_CAMERA_STATEINFO));
                    if (outParam.nValidNum > 0)
                    {
                        for (int i = 0; i < outParam.nValidNum; i++)
                        {
                            // Entry i sits at the base address plus i times the struct size,
                            // copied out into the managed array.
                            cameraState[i] = (NET_CAMERA_STATE_INFO)Marshal.PtrToStructure((System.IntPtr)outParam.pCameraStateInfo + i * Marshal.SizeOf(typeof(NET_CAMERA_STATE_INFO)), typeof(NET_CAMERA_STATE_INFO));
                        }
                    }
                    Marshal.FreeHGlobal(pStateInfo);
                    Marshal.FreeHGlobal(pInBuf);
                    Marshal.FreeHGlobal(pOutBuf);
                }
                else
                {
                    Marshal.FreeHGlobal(pStateInfo);
                    Marshal.FreeHGlobal(pInBuf);
                    Marshal.FreeHGlobal(pOutBuf);
                    Console.WriteLine(NETClient.GetLastError());
                    // Failure payload carries errorCode -1, the SDK's last error and the device
                    // id.
                    return "{\"errorCode\" : -1, \"message\": \"Application error: " + NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId.ToString() + "\"}";
                }
                #endregion
            }
            AV_CFG_ChannelName[] stuChannelName = new AV_CFG_ChannelName[m_DeviceInfo.nChanNum];
            object[] objChannelNames = new object[m_DeviceInfo.nChanNum];
            for (int i = 0; i < stuChannelName.Length; i++)
            {
                // The size field is set before boxing, since boxing copies the struct and later
                // edits to stuChannelName would not reach the boxed copy.
                stuChannelName[i].nStructSize = Marshal.SizeOf(typeof(AV_CFG_ChannelName));

                objChannelNames[i] = stuChannelName[i];
            }
            // The result is discarded; if the config read fails, names stay null and each channel
            // falls back to a generated name counted as enabled.
            _ = GetNewDevConfig(_LoginID, -1, "ChannelTitle", ref objChannelNames, typeof(AV_CFG_ChannelName), m_WaitTime);

            dynamic returnData = new JObject();
            returnData.errorCode = 0;

            returnData.Health = new JObject();
            returnData.Health.pID = currentProcess.Id;
            returnData.Health.cameraCount = stuChannelName.Length;
            returnData.Health.activeCameraCount = 0;
            returnData.Health.totalCount = stuChannelName.Length;
            returnData.Health.model = m_DeviceInfo.nDVRType.ToString();
            returnData.Health.siteName = "";
            returnData.Health.serialNumber = m_DeviceInfo.sSerialNumber;
            returnData.Health.cameraList = new JArray();

            for (int i = 0; i < stuChannelName.Length; i++)
            {
                // The config call may replace the boxed objects with as many as the device
                // returned, so each name is read back from objChannelNames while it has one; a
                // channel past its end keeps no name.
                if (i < objChannelNames.Length)
                    stuChannelName[i] = (AV_CFG_ChannelName)objChannelNames[i];
                dynamic camera = new JObject();
                if (stuChannelName[i].szName != null)
                {
                    camera.name = stuChannelName[i].szName;
                    // The conditional binds loosest, so this is (connected || single channel) ? 1
                    // : 0; only named, connected channels add to usedCount.
                    camera.enabled = cameraState[i].emConnectionState == EM_CAMERA_STATE_TYPE.CONNECTED || m_DeviceInfo.nChanNum == 1 ? 1 : 0;
                    if ((int)camera.enabled == 1)
                    {
                        usedCount += 1;
                    }
                }
                else
                {
                    // Fallback name pads the one-based index to two digits, e.g. channel 0 becomes
                    // "Camera 01".
                    camera.name = "Camera " + (i + 1).ToString("D2");
                    camera.enabled = 1;
                    usedCount += 1;
                }
                camera.channelId = i;
                returnData.Health.cameraList.Add(camera);
            }

            returnData.Health.activeCameraCount = usedCount;

            #region Get the Device version information
            NET_DEV_VERSION_INFO stuDevVersion = new NET_DEV_VERSION_INFO();
            object objVersion = stuDevVersion;
            // Version query with a 10000 ms timeout; on failure the firmware keys are simply
            // absent.
            if (NETClient.QueryDevState(_LoginID, EM_DEVICE_STATE.SOFTWARE, ref objVersion, typeof(NET_DEV_VERSION_INFO), 10000))
            {
                stuDevVersion = (NET_DEV_VERSION_INFO)objVersion;
                returnData.Health.firmwareVersion = stuDevVersion.szSoftWareVersion;
                // Splits the packed build value into its low byte, next byte and top 16 bits
                // joined by dashes; e.g. 0x00020301 gives "1-3-2".
                returnData.Health.firmwareReleaseDate = (stuDevVersion.dwSoftwareBuildDate & 0x000000FF).ToString() + "-" + ((stuDevVersion.dwSoftwareBuildDate >> 8) & 0x00FF).ToString() + "-" + ((stuDevVersion.dwSoftwareBuildDate >> 16) & 0xFFFF).ToString();
            }
            #endregion
            // Disk details are gathered only on request.
            if (pullHealth)
            {
                #region Get disk usage information

                NET_HARDDISK_STATE stuDiskStatus = new NET_HARDDISK_STATE();
                object objDiskState = stuDiskStatus;
                if (NETClient.QueryDevState(_LoginID, EM_DEVICE_STATE.DISK, ref objDiskState, typeof(NET_HARDDISK_STATE), m_WaitTime))
                {
                    long dwDiskVolume = 0;
                    long dwDiskFreeSpace = 0;
                    stuDiskStatus = (NET_HARDDISK_STATE)objDiskState;
                    returnData.Health.diskDetails = new JObject();
                    returnData.Health.diskDetails.diskCount = stuDiskStatus.dwDiskNum;
                    // Walks the whole stDisks array rather than dwDiskNum entries, summing volume
                    // and free space only for disks whose status is 1.
                    for (int i = 0; i < stuDiskStatus.stDisks.Length; i++)
                    {
                        if (stuDiskStatus.stDisks[i].dwStatus == 1)
                        {
                            dwDiskVolume += stuDiskStatus.stDisks[i].dwVolume;
                            dwDiskFreeSpace += stuDiskStatus.stDisks[i].dwFreeSpace;
                        }
                    }
                    if (dwDiskVolume != 0)
                    {
                        // Free space as a percentage to one decimal, e.g. 250 free of 1000 gives
                        // 25.0; left unset when no disk qualified, which also avoids dividing by
                        // zero.
                        returnData.Health.diskDetails.diskFree = Math.Round(((double)dwDiskFreeSpace / (double)dwDiskVolume) * 100, 1);
                    }
                }
                #endregion
            }

            // The IO object is always present, but input and output arrays appear only when a
            // count between 1 and 16 comes back.
            returnData.Health.IO = new JObject();
            int iportCount = 0;
            // Called with no buffer; only the port count written to iportCount is used, with a
            // 1000 ms timeout.
            if (NETClient.QueryIOControlState(_LoginID, EM_NET_IOTYPE.ALARMINPUT, IntPtr.Zero, 0, ref iportCount, 1000) == true)
            {
                if (iportCount > 0 && iportCount <= 16)
                {
                    returnData.Health.IO.input = new JArray();
                    for (int iport = 0; iport < iportCount; iport++)
                    {
                        dynamic ioEntry = new JObject();
                        ioEntry.name = "Input" + iport.ToString();
                        ioEntry.id = iport;
                        returnData.Health.IO.input.Add(ioEntry);
                    }
                }
            }
            // The same iportCount variable is reused for outputs and is overwritten by this call
            // when it succeeds.
            if (NETClient.QueryIOControlState(_LoginID, EM_NET_IOTYPE.ALARMOUTPUT, IntPtr.Zero, 0, ref iportCount, 1000) == true)
            {
                if (iportCount > 0 && iportCount <= 16)
                {
                    returnData.Health.IO.output = new JArray();
                    for (int oport = 0; oport < iportCount; oport++)
                    {
                        dynamic ioEntry = new JObject();
                        ioEntry.name = "Output" + oport.ToString();
                        ioEntry.id = oport;
                        returnData.Health.IO.output.Add(ioEntry);
                    }
                }
            }

            return returnData.ToString();
        }
    }
}
