/*
 * Queries a device through the NETDEV native SDK for its video channel list and its alarm input
 * and output configuration, and returns them as a dynamic JSON object. GetChannels takes the
 * device from the client response and reads the channel detail structs from an unmanaged buffer.
 * It records each channel on the device and counts the active ones. It then fetches the alarm
 * input and output lists and stores them on the channel entry at channelId. The result always
 * carries errorCode 0, and each section is filled only when its SDK call returns TRUE.
 */
using Newtonsoft.Json.Linq;
using NETSDKHelper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torrolor.Utils;
using GeneralDef;
using static NETSDKHelper.NETDEVSDK;

namespace Torrolor.SDK.Features
{
    public class GetChannelInfo
    {
        private static List<ChannelList> channelList;

        /// <summary>
        /// 获取通道信息，IO状态信息
        /// </summary>
        /// <param name="channelId">通道ID</param>
        /// <returns></returns>
        internal static dynamic GetChannels(ClientResponse clientResponse, Int32 channelId = 0)
        {
            DeviceInfo deviceInfo = clientResponse.data;

            dynamic devData = new JObject();
            // code
            devData.errorCode = 0;

            devData.Health = new JObject();
            dynamic hubData = devData.Health;

            // 设备详细信息
            Int32 chl_list_num = 256;
            channelList = new List<ChannelList>();
            // 分配空间
            IntPtr p_detail_list = new IntPtr();
            // The buffer holds 256 structs, matching the capacity of 256 passed by ref in
            // chl_list_num; after the call, chl_list_num is read back as the number of entries.
            p_detail_list = Marshal.AllocHGlobal(256 * Marshal.SizeOf(typeof(NETDEV_VIDEO_CHL_DETAIL_INFO_S)));
            Int32 iRet = NETDEV_QueryVideoChlDetailList(deviceInfo.m_lpDevHandle, ref chl_list_num, p_detail_list);
            if (BaseDef.TRUE == iRet)
            {
                deviceInfo.m_channelNumber = chl_list_num;
                
                hubData.cameraCount = chl_list_num;
                hubData.totalCount = chl_list_num;
          
                NETDEV_VIDEO_CHL_DETAIL_INFO_S chlDetailInfo = new NETDEV_VIDEO_CHL_DETAIL_INFO_S();

                // camera detail info
                hubData.cameraList = new JArray();
                int ActiveCount = 0;
                for (Int32 loop = 0; loop < chl_list_num; loop++)
                {
                    // Each entry sits at base address plus loop times the struct size, so entry 2
                    // starts two struct sizes past p_detail_list.
                    chlDetailInfo = (NETDEV_VIDEO_CHL_DETAIL_INFO_S)Marshal.PtrToStructure(new IntPtr(p_detail_list.ToInt64() + Marshal.SizeOf(typeof(NETDEV_VIDEO_CHL_DETAIL_INFO_S)) * loop), typeof(NETDEV_VIDEO_CHL_DETAIL_INFO_S));
                    ChannelInfo st_channel_info = new ChannelInfo();
                    st_channel_info.m_devVideoChlInfo = chlDetailInfo;
                    // name

                    dynamic cameraData = new JObject();
                    cameraData.name = chlDetailInfo.szChnName;
                    cameraData.enabled = chlDetailInfo.enStatus;
                    cameraData.ptzSupported = chlDetailInfo.bPtzSupported;
                    cameraData.numberOfStreams = chlDetailInfo.dwStreamNum;
                    cameraData.channelId = chlDetailInfo.dwChannelID;
                    hubData.cameraList.Add(cameraData);
                    
                    // Only a status of 1 counts toward activeCameraCount.
                    if(chlDetailInfo.enStatus == 1)
                    {
                        ActiveCount++;
                    }
                    // Entries are appended in SDK order, and the IO steps below look up an entry
                    // in this list by channelId.
                    deviceInfo.m_channelInfoList.Add(st_channel_info);
                }
                hubData.activeCameraCount = ActiveCount;
            }

            // The buffer is freed whether or not the query succeeded, once the structs have been
            // copied out.
            Marshal.FreeHGlobal(p_detail_list);

            // IO
            // 获取设备配置:报警输入配置
            devData.IO = new JObject();
            NETDEV_ALARM_INPUT_LIST_S stInPutInfo = new NETDEV_ALARM_INPUT_LIST_S();
            // The 64-entry array gives the struct a fixed size for Marshal.SizeOf; the SDK's
            // dwSize bounds the loop below.
            stInPutInfo.astAlarmInputInfo = new NETDEV_ALARM_INPUT_INFO_S[64];
            Int32 per_size = 0;
            iRet = NETDEV_GetDevConfig(deviceInfo.m_lpDevHandle, channelId, (Int32)NETDEV_CONFIG_EMUN.NETDEV_GET_ALARMIN_CFG,
                   ref stInPutInfo, Marshal.SizeOf(stInPutInfo), ref per_size);
            if (BaseDef.TRUE == iRet)
            {
                devData.IO.input = new JArray();
                // channelId must be a valid index into m_channelInfoList, which requires the
                // channel query above to have added at least channelId + 1 entries.
                deviceInfo.m_channelInfoList[channelId].m_IOInfo.stInPutInfo = stInPutInfo;
                for (Int32 loop = 0; loop < stInPutInfo.dwSize; loop++)
                {
                    // 进行输出
                    dynamic ioData = new JObject();
                    ioData.name = stInPutInfo.astAlarmInputInfo[loop].szName;
                    // The id is the position in the returned list, not a value read from the SDK.
                    ioData.id = loop;
                    devData.IO.input.Add(ioData);
                }
            }

            // 获取设备配置:报警输出配置
            NETDEV_ALARM_OUTPUT_LIST_S stOutPutInfo = new NETDEV_ALARM_OUTPUT_LIST_S();
            stOutPutInfo.astAlarmOutputInfo = new NETDEV_ALARM_OUTPUT_INFO_S[64];
            per_size = 0;
            iRet = NETDEV_GetDevConfig(deviceInfo.m_lpDevHandle, channelId, (Int32)NETDEV_CONFIG_EMUN.NETDEV_GET_ALARMOUT_CFG,
                   ref stOutPutInfo, Marshal.SizeOf(stOutPutInfo), ref per_size);

            // A failed output query leaves IO without an output array, just as a failed input
            // query leaves it without input.
            if (BaseDef.TRUE == iRet)
            {
                devData.IO.output = new JArray();
                deviceInfo.m_channelInfoList[channelId].m_IOInfo.stOutPutInfo = stOutPutInfo;
                for (Int32 loop = 0; loop < stOutPutInfo.dwSize; loop++)
                {
                    // 进行输出
                    dynamic ioData = new JObject();
                    ioData.name = stOutPutInfo.astAlarmOutputInfo[loop].szName;
                    ioData.id = loop;
                    devData.IO.output.Add(ioData);
                }
            }
            // Callers get the Health section only if the channel query succeeded.
            return devData;
        }
    }
}
