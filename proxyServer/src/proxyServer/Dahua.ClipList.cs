/*
 * Serves clip requests for a Dahua device from query-string parameters. ClipList checks for camid,
 * startTime and endTime, then asks the NetSDK for recorded files between two Unix-millisecond
 * times and returns them as JSON. ClipDownload fills in a default folder when none is given and
 * passes the values on to the five-argument ClipDownload. A missing required parameter makes
 * either method return the "Invalid arguments" JSON from SessionManager.
 */
using Serilog;
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Timers;
using System.Xml.Serialization;

namespace proxyServer
{
    public partial class Dahua:Device
    {
        public override string ClipList(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string cameraIndex  = queryString["camid"];
            string startTime = queryString["startTime"];
            string endTime = queryString["endTime"];
            // The identifier is not required; a null one is copied as it is into each returned
            // clip.
            if (cameraIndex != null && startTime != null && endTime != null)
            {
                return ClipList(identifier, cameraIndex, startTime, endTime);
            }
            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }

        public string ClipList(string identifier, string cameraIndex, string startTime, string endTime)
        {
            // Camera ids arrive 1-based while SDK channels are 0-based, so camid "1" queries
            // channel 0; a non-numeric value makes int.Parse throw here.
            int inChannelId = int.Parse(cameraIndex) - 1;



            long starttime = long.Parse(startTime);
            long endtime = long.Parse(endTime);

            int nFindCount = 0;
            NetSDKCS.NET_RECORDFILE_INFO[] stuFileInfos = new NetSDKCS.NET_RECORDFILE_INFO[m_WaitTime];
            dynamic response = new Newtonsoft.Json.Linq.JObject();
            // Both bounds are Unix milliseconds, turned into UTC clock values by
            // DateTimeOffset.DateTime before the query over all record types.
            if (!NetSDKCS.NETClient.QueryRecordFile(_LoginID, inChannelId, NetSDKCS.EM_QUERY_RECORD_TYPE.ALL, DateTimeOffset.FromUnixTimeMilliseconds(starttime).DateTime, DateTimeOffset.FromUnixTimeMilliseconds(endtime).DateTime, null, ref stuFileInfos, ref nFindCount, m_WaitTime, false))
            {
                // The SDK's last error is sent as a hexadecimal string.
                response.errorMessage = NetSDKCS.DHNetSDK.CLIENT_GetLastError().ToString("X");
                response.errorCode = -1;
            }
            else if (nFindCount == 0)
            {
                response.errorMessage = "No Record file!";
                response.errorCode = -1;
            }
            else
            {
                response.errorMessage = "Ok";
                response.errorCode = 0;
                response.data = new Newtonsoft.Json.Linq.JArray();
                for (int i = 0; i < nFindCount; ++i)
                {
                    dynamic value = new Newtonsoft.Json.Linq.JObject();
                    value.identifier = identifier;
                    // The channel goes back to the 1-based camid numbering used in the request.
                    value.camid = stuFileInfos[i].ch + 1;
                    value.starttime = new DateTimeOffset(stuFileInfos[i].starttime.ToDateTime()).ToUnixTimeMilliseconds();
                    value.endtime = new DateTimeOffset(stuFileInfos[i].endtime.ToDateTime()).ToUnixTimeMilliseconds();
                    // A file type of 0 is reported as continuous; any other value is reported as
                    // event.
                    value.recordtype = stuFileInfos[i].nRecordFileType == 0 ? "continuous" : "event";
                    response.data.Add(value);
                }
            }
            // The clip array on success; the error message and code when the query fails or finds
            // no file.
            return Newtonsoft.Json.JsonConvert.SerializeObject(response.data ?? response);
        }

        public override string ClipDownload(NameValueCollection queryString)
        {
            string cameraid = queryString["cameraid"];
            string starttime = queryString["starttime"];
            string endtime = queryString["endtime"];
            string eventid = queryString["eventid"];
            string path = queryString["path"];
            if(path == null)
            {
                path = "C:\\melraro\\clips\\";
            }
            // eventid and path are optional; path has already been given its default above.
            if (cameraid != null && starttime != null && endtime != null)
            {
                return ClipDownload(cameraid, starttime, endtime, eventid, path);
            }
            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }
    }
}
