/*
 * Searches one device channel's recordings within a time window and returns them as
 * ClipInfoResponse items. SetShowTime fills a native search parameter, starts the search through
 * GarleTia, then blocks on m_searchEnd. Meanwhile the static fnSearchCallBack appends parsed file
 * items to m_searchFileList and finally sets the event. The list, handle and event are static, so
 * every ClipInfo instance shares them, and each search resets them at its start.
 */
using VideoOS.Platform;
using proxyServer.DorderixProConnect;
using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace proxyServer.DorderixProConnect
{
    class ClipInfo
    {
        private static List<ClipInfoResponse> _clipInfoResponse;
        private string _camid, _identifier;

        private int m_channelNo = -1;
        private string m_deviceSerial = "";

        /// <summary>
        /// Held in a static field, so the delegate handed to native code stays reachable for the
        /// life of the process.
        /// </summary>
        private static SearchFileCallBack fnSearch_CB_Func = new SearchFileCallBack(fnSearchCallBack);

        private static List<SearchFileListItem> m_searchFileList = new List<SearchFileListItem>();
        private static int m_searchHandle = -1;
        private static System.Threading.ManualResetEvent m_searchEnd = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// startTime and endTime are Unix epoch milliseconds. Returns null when the search cannot
        /// start or finds no files, otherwise one response per file found.
        /// </summary>
        public List<ClipInfoResponse> SetShowTime(string camid, string identifier, string deviceSerialNo,
                                        Int64 startTime, Int64 endTime)
        {
            // Reset before starting, so items or a signal left from an earlier search do not leak
            // into this one.
            _clipInfoResponse = new List<ClipInfoResponse>();
            m_searchFileList.Clear();
            m_searchEnd.Reset();
            _camid = camid;
            // camid must be a numeric string, or Convert.ToInt32 throws FormatException; for
            // example, "3" gives channel 3.
            m_channelNo = Convert.ToInt32(camid);
            _identifier = identifier;

            // The DateTime taken from DateTimeOffset has Unspecified kind, which ToLocalTime
            // treats as UTC, so the instant becomes this host's local wall-clock time.
            DateTime startDateTime =
                      DateTimeOffset.FromUnixTimeMilliseconds(startTime).DateTime.ToLocalTime();
            DateTime endDateTime =
                      DateTimeOffset.FromUnixTimeMilliseconds(endTime).DateTime.ToLocalTime();
            Console.WriteLine(startDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine(endDateTime.ToString("yyyy-MM-dd HH:mm:ss"));

            //Hikvision related stuff --------------------------------------
            m_deviceSerial = deviceSerialNo;
            ZaldaVo_SEARCH_PARAM stuFindInfo = new ZaldaVo_SEARCH_PARAM();
            stuFindInfo.iChannelNo = m_channelNo;
            // Zero-padded to yyyy-MM-dd HH:mm:ss, so a month of 3 and an hour of 7 become "03" and
            // "07".
            stuFindInfo.szStartTime = string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                                                    startDateTime.Year, startDateTime.Month, startDateTime.Day,
                                                    startDateTime.Hour, startDateTime.Minute, startDateTime.Second);
            stuFindInfo.szStopTime = string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                                                   endDateTime.Year, endDateTime.Month, endDateTime.Day,
                                                   endDateTime.Hour, endDateTime.Minute, endDateTime.Second);
            stuFindInfo.iRecordType = 0;
            stuFindInfo.pCallBack = fnSearch_CB_Func;

            int iSearchHandle = GarleTia.ZaldaVo_StartSearchFile(m_deviceSerial, ref stuFindInfo, new IntPtr(1));
            if (-1 == iSearchHandle)
            {
                Console.WriteLine("ZaldaVo_StartSearchFile failed. error code = " + GarleTia.ZaldaVo_GetLastError().ToString());
                return null;
            }

            m_searchHandle = iSearchHandle;
            Console.WriteLine("ZaldaVo_StartSearchFile start success! Waitting search result...");
            // Waits at most 10 seconds; on timeout it only logs and carries on with whatever items
            // the callback has added so far.
            if (!m_searchEnd.WaitOne(10000))
            {
                Console.WriteLine("Record search timed out!");
            }
            Console.WriteLine("Search success!");

            if (m_searchFileList.Count == 0)
            {
                Console.WriteLine("This channel has no file!");
                return null;
            }
            addFileListlList(ref _clipInfoResponse);
            if (!GarleTia.ZaldaVo_StopSearchFile(m_searchHandle))
            {
                Console.WriteLine("ZaldaVo_StopSearchFile failed. error code = " + GarleTia.ZaldaVo_GetLastError().ToString());
            }
            else
            {
                Console.WriteLine("ZaldaVo_StopSearchFile success!");
            }           

            return _clipInfoResponse;
        }

        public static void fnSearchCallBack(Int32 iSearchHandle, Int32 iType, IntPtr pData, Int32 iLen, IntPtr pUser)
        {
            // iType 20 carries a JSON file list of iLen bytes decoded as ASCII. Items are appended
            // only when FileSize is positive, and repeated calls accumulate into the same list.
            if (20 == iType)
            {
                if (iLen <= 0)
                {
                    return;
                }
                byte[] byData = new byte[iLen];
                Marshal.Copy(pData, byData, 0, iLen);
                SearchFileRoot _searchFileRoot = JsonConvert.DeserializeObject<SearchFileRoot>(Encoding.ASCII.GetString(byData));
                if (_searchFileRoot != null && _searchFileRoot.FileSize > 0)
                {
                    for (int iIndex = 0; iIndex < _searchFileRoot.FileList.Count; iIndex++)
                    {
                        m_searchFileList.Add(_searchFileRoot.FileList[iIndex]);
                    }
                }
            }
            else if (21 == iType || 22 == iType)
            {
                // iType 21 or 22 releases the WaitOne in SetShowTime.
                m_searchEnd.Set();
            }
        }

        private void addFileListlList(ref List<ClipInfoResponse> _clipInfoResponse)
        {
            for (int iIndex = 0; iIndex < m_searchFileList.Count; iIndex++)
            {                
                ClipInfoResponse clipInfoResponse = new ClipInfoResponse();
                clipInfoResponse.starttime = m_searchFileList[iIndex].StartTime;
                clipInfoResponse.endtime = m_searchFileList[iIndex].EndTime;
                // The reported camid is the channel number plus one, so camid "3" is returned as
                // "4". recordtype is always "continuous".
                clipInfoResponse.camid = (int.Parse(_camid) + 1).ToString();
                clipInfoResponse.identifier = _identifier;
                clipInfoResponse.recordtype = "continuous";
                _clipInfoResponse.Add(clipInfoResponse);
            }
        }
    }
}
