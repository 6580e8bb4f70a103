/*
 * Queries a device for recorded clips within a time window and reports the result as a dynamic
 * JSON object holding errorCode, errorMessage and, on success, a data array. ClipExtraction takes
 * the device handle from the client response and fills an SDK search condition. It then runs a
 * find session in three steps: open it, read records until the SDK stops returning 1, and close
 * it. Each record becomes one clip entry. getLongTime separately turns a date string into a count
 * of seconds measured from 1970-01-01.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NETSDKHelper;
using Torrolor.Utils;

namespace Torrolor.SDK.Features
{
    /// <summary>
    /// QueryVideoFileList
    /// </summary>
    public class GetClipInfoList
    {
        static ClientParameters clientParameters;
        public GetClipInfoList(ClientParameters _clientParameters)
        {
            clientParameters = _clientParameters;
        }
        internal static dynamic ClipExtraction(ClientResponse clientResponse, int channelId, int streamId,
            int type, long beginDateTimeString, long endDateTimeString)
        {
            GeneralDef.DeviceInfo deviceInfo = clientResponse.data;
            NETSDKHelper.NETDEV_FILECOND_S struFindCond = new NETSDKHelper.NETDEV_FILECOND_S();
            GeneralDef.PlayBackInfo returnObj = new GeneralDef.PlayBackInfo();
            struFindCond.tBeginTime = beginDateTimeString;
            struFindCond.tEndTime = endDateTimeString;
           
            dynamic response = new JObject();
            // An empty or reversed window, such as begin 100 and end 100, is rejected with
            // errorCode -1 before any SDK call is made.
            if (struFindCond.tBeginTime >= struFindCond.tEndTime)
            {
                response.errorMessage = "Invalid StartTime!";
                response.errorCode = -1;
                return response;
            }
            // Any type outside 0–3 matches no case, so dwFileType keeps the zero it got from the
            // new struct and the search behaves like type 0.
            switch (type)
            {
                case 0:
                    struFindCond.dwFileType = 0;
                    break;
                case 1:
                    struFindCond.dwFileType = 4;
                    break;
                case 2:
                    struFindCond.dwFileType = 5;
                    break;
                case 3:
                    struFindCond.dwFileType = 7;
                    break;
            }
            struFindCond.dwChannelID = channelId;
            struFindCond.dwStreamType = streamId;
            returnObj.m_devHandle = deviceInfo.m_lpDevHandle;
            
            IntPtr devHandle = NETDEVSDK.NETDEV_FindFile(returnObj.m_devHandle, ref struFindCond);
            // A zero handle means the search could not be opened, so the SDK's last error is
            // returned as errorMessage.
            if (IntPtr.Zero == devHandle)
            {
                response.errorMessage = NETDEVSDK.NETDEV_GetLastError();
                response.errorCode = -1;
                return response;
            }

            returnObj.m_curSelectedChannelID = struFindCond.dwChannelID;
            NETSDKHelper.NETDEV_FINDDATA_S playBackData = new NETSDKHelper.NETDEV_FINDDATA_S();
            // playBackData is a struct, so each Add stores a copy and reusing the same variable on
            // the next call does not overwrite earlier entries.
            while (1 == NETSDKHelper.NETDEVSDK.NETDEV_FindNextFile(devHandle, ref playBackData))
            {
                returnObj.m_findPlayBackDataList.Add(playBackData);
            }
            // The find handle is closed only on this success path, after every record has been
            // read.
            NETSDKHelper.NETDEVSDK.NETDEV_FindClose(devHandle);
            response.errorMessage = "Ok";
            response.errorCode = 0;

            response.data = new JArray();
            for (int j = 0; j < returnObj.m_findPlayBackDataList.Count; j++)
            {
                dynamic clip = new JObject();
                // camid echoes the requested channelId rather than a value read from the record.
                clip.camid = channelId; 
                clip.starttime = returnObj.m_findPlayBackDataList[j].tBeginTime;
                clip.endtime = returnObj.m_findPlayBackDataList[j].tEndTime;
                // A file type of 0 is reported as "continuous" and every other value as "event".
                clip.recordtype = (returnObj.m_findPlayBackDataList[j].byFileType == 0 ? "continuous" : "event");
                response.data.Add(clip);
            }

            return response;
        }

        internal static long getLongTime(string strTime)
        {
            DateTime time = Convert.ToDateTime(strTime);
            // The 1970-01-01 epoch is shifted by the current time zone, and the result is the gap
            // in seconds between it and the parsed time. A string one minute after that shifted
            // epoch gives 60.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (long)(time - startTime).TotalSeconds;
        }
    }
}
