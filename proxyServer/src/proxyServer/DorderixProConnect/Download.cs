/*
 * Downloads one recorded time range from a device channel into a local file, then posts a JSON
 * notice to a callback URL. downloadStartAsync starts the native download through GarleTia and
 * registers the instance in the static dictDownloadHandle under the returned handle. The static
 * downloadDataCB is then invoked with that handle: it finds the instance, creates the file on the
 * first data chunk and appends incoming bytes. On the stop status it closes the file, unregisters
 * the handle and calls NotifyApiAsync.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using VideoOS.Platform;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;
using System.Dynamic;
using System.Threading.Tasks;

namespace proxyServer.DorderixProConnect
{
    public class Download: IDisposable
    {
        private Stream m_file;
        private BinaryWriter m_bw;  //负责把流进去的byte[]数据流保存到文件里的
        /// <summary>
        /// An instance field pointing at the static callback; the instance stays reachable through
        /// dictDownloadHandle until the stop status removes it.
        /// </summary>
        public DownloadCallBack fnDOWNLOAD_CB_Func = new DownloadCallBack(downloadDataCB);

        /// <summary>
        /// Maps native download handles to their Download objects. The code here locks the
        /// dictionary itself on each access, so starts and callbacks do not touch it at the same
        /// time.
        /// </summary>
        public static Dictionary<int, Download> dictDownloadHandle = new Dictionary<int, Download>();

        private string m_SavePath = "";
        private string m_callBackURL = "";
        private string m_eventId = "";

        /// <summary>
        /// Contains no await, so it runs synchronously and returns true as soon as the download has
        /// started, not when it finishes. Returns false for an empty serial, a start failure or any
        /// exception.
        /// </summary>
        public async Task<bool> downloadStartAsync(string deviceSerial, Int32 iChannelNo, string startTime, string endTime, string eventId, string downLoadFilePath, string callBackURL, string encryptionKey)
        {
            Int32 iDownloadHandle = -1;
            try
            {
                ZaldaVo_DOWNLOAD_PARAM Info = new ZaldaVo_DOWNLOAD_PARAM();
                Info.iChannelNo = iChannelNo;
                Info.pDataCallBack = this.fnDOWNLOAD_CB_Func;
                Info.szStartTime = startTime;
                Info.szStopTime = endTime;
                Info.szSafeKey = encryptionKey;
                m_SavePath = downLoadFilePath; ;
                m_callBackURL = callBackURL;
                m_eventId = eventId;

                // Device serial shouldn't be empty.
                if (string.IsNullOrEmpty(deviceSerial))
                {
                    Console.WriteLine("The device serial is empty! Please select a device.");
                    return false;
                }

                // Starting and registering under one lock means a callback on another thread that
                // looks up the new handle waits until the entry exists.
                lock (dictDownloadHandle)
                {
                    iDownloadHandle = GarleTia.ZaldaVo_StartDownloadFile(deviceSerial, ref Info, IntPtr.Zero);
                    if (iDownloadHandle == -1)
                    {
                        Console.WriteLine(string.Format("ZaldaVo_StartDownloadFile failed! Error code = {0}", GarleTia.ZaldaVo_GetLastError()));
                        return false;
                    }

                    // Dictionary.Add throws if the handle is already present, and the catch below
                    // then returns false.
                    dictDownloadHandle.Add(iDownloadHandle, this);
                }
                // Start download successfully, wait for DOWNLOAD_STOP in download data callback function.

                Console.WriteLine(DateTime.Now.ToString() + " Download started successfully.");
                return true;                
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }
        /******************************************
         fnDOWNLOAD_CB_Func 回调函数示例：
         主要是一边接收媒体头，一边接收流数据，并保存到文件中
 *******************************************/
        private static void  downloadDataCB(Int32 iDownloadHandle, Int32 iType, Int32 iSubType, 
                                    IntPtr pData, Int32 iLen, IntPtr pUser)
        {
            try
            {
                Download m_download;

                // Empty data chunks are dropped before any lookup.
                if ((iType == 0) && iLen <= 0)
                {
                    return;
                }

                bool found;
                lock (dictDownloadHandle)
                {
                    found = dictDownloadHandle.TryGetValue(iDownloadHandle, out m_download);
                }
                if (found)
                {
                    // The file is created lazily on the first data chunk, after any missing
                    // directories. FileMode.Create overwrites an existing file at m_SavePath.
                    if ((iType == 0) && (m_download.m_file == null) && (m_download.m_bw == null))
                    {
                        // Open file
                        string sDir = Path.GetDirectoryName(m_download.m_SavePath);
                        if (!Directory.Exists(sDir))
                        {
                            Directory.CreateDirectory(sDir);
                        }
                        m_download.m_file = new FileStream(m_download.m_SavePath, FileMode.Create);
                        m_download.m_bw = new BinaryWriter(m_download.m_file);
                    }

                    // Subtype 1 and 2 chunks are appended in arrival order. Data chunks with other
                    // subtypes open the file but write nothing.
                    if ((iType == 0) && (1 == iSubType))
                    {
                        // Save file header data
                        byte[] fileHeaderDataInfo = new byte[iLen];
                        Marshal.Copy(pData, fileHeaderDataInfo, 0, iLen);
                        //File Header Data here
                        m_download.m_bw.Write(fileHeaderDataInfo, 0, iLen);
                    }
                    else if ((iType == 0) && (2 == iSubType))
                    {
                        // Save file data
                        byte[] fileNalulInfo = new byte[iLen];
                        Marshal.Copy(pData, fileNalulInfo, 0, iLen);
                        //Save File Data Here
                        m_download.m_bw.Write(fileNalulInfo, 0, iLen);
                    }
                    else if ((iType == 1) && (EM_DOWNLOAD_STATUS.DOWNLOAD_SUPERSEDED == (EM_DOWNLOAD_STATUS)iSubType))
                    {
                        // A superseded status leaves the file open and the handle registered.
                        return;
                    }
                    else if ((iType == 1) && (EM_DOWNLOAD_STATUS.DOWNLOAD_STOP == (EM_DOWNLOAD_STATUS)iSubType))
                    {
                        Console.WriteLine(string.Format("{0} DOWNLOAD_STOP", DateTime.Now));
                        Console.WriteLine(string.Format("dictDownloadHandle.Remove ==> {0}", iDownloadHandle));
                        // Closing the file before notifying means the clip on disk is complete
                        // when the callback URL hears of it. The URL, event id and path fields
                        // survive Dispose.
                        m_download.Dispose();
                        lock (dictDownloadHandle)
                        {
                            dictDownloadHandle.Remove(iDownloadHandle);
                        }
                        // Wait blocks this callback until the POST completes. A failure surfaces
                        // as an AggregateException, which the catch below logs.
                        Task.Run(() => NotifyApiAsync(m_download.m_callBackURL, m_download.m_eventId, m_download.m_SavePath)).Wait();
                        
                    }
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err);
            }
        }

        /// <summary>
        /// Posts {errorFlag: false, errorCode: 0, clipURL, _eventId}, where clipURL is the local
        /// save path. A non-success status is only logged.
        /// </summary>
        private static async Task NotifyApiAsync(string callBackURL, string eventId, string clipURL)
        {
            // Create an instance of HttpClient
            using (var client = new HttpClient())
            {
                // Create an object with the data you want to send in the request body
                dynamic requestData = new ExpandoObject();
                requestData.errorFlag = false;
                requestData.errorCode = 0;
                requestData.clipURL = clipURL;
                requestData._eventId = eventId;

                // Serialize the object to JSON
                string json = JsonConvert.SerializeObject(requestData);

                // Create the content of the request (data to be sent in the body), specifying utf-8 encoding and content type
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Send the POST request to the callback API endpoint
                HttpResponseMessage response = await client.PostAsync(callBackURL, content);

                // Check if the request was successful
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Callback API called successfully.");
                }
                else
                {
                    Console.WriteLine("Failed to call the callback API.");
                }
            }
        }

        /// <summary>
        /// Closing the BinaryWriter flushes it and also closes the underlying stream, so the later
        /// m_file.Close has nothing left to do. Nulling both lets a repeat call pass through.
        /// </summary>
        public void Dispose()
        {
            if (m_bw != null)
            {
                m_bw.Close();
                m_bw = null;
            }
            if (m_file != null)
            {
                m_file.Close();
                m_file = null;
            }
        }
    }
}
