using Newtonsoft.Json;
using proxyServer.DorderixProConnect.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// Driver implementation for searching and downloading video recordings from DorderixProConnect devices.
    /// 
    /// This driver provides:
    /// - Recording search with time range filtering
    /// - Actual clip downloads using GarleTia.ZaldaVo_StartDownloadFile
    /// - Download completion notification with local file path
    /// - Error handling and logging
    /// - Async support for long-running operations
    /// - SDK manager integration for connection management
    /// 
    /// Features:
    /// - Searches recordings within specified time range
    /// - Downloads specific recording clips to local files
    /// - Handles SDK errors and connection issues gracefully
    /// - Provides logging for debugging and monitoring
    /// </summary>
    public class RecordingSearch : proxyServer.Common.DriverInterfaces.IRecordingSearch
    {
        private readonly DorderixProConnectReceiver _owner;

        private int m_channelNo = -1;

        private static SearchFileCallBack fnSearch_CB_Func = new SearchFileCallBack(fnSearchCallBack);

        private static List<SearchFileListItem> m_searchFileList = new List<SearchFileListItem>();

        private string m_deviceSerial = "";

        private static int m_searchHandle = -1;

        private static System.Threading.ManualResetEvent m_searchEnd = new System.Threading.ManualResetEvent(false);

        private DownloadCallBack fnDOWNLOAD_CB_Func = new DownloadCallBack(downloadDataCB);

        public static Dictionary<int, DownloadInstance> dictDownloadHandle = new Dictionary<int, DownloadInstance>();
        private DorderixProConnectSDKManager _sdkManager;
        private TokenDetails _token;

        private static List<ClipInfoResponse> _clipInfoResponse;

        private string _camid;
        private string _identifier;

        public class DownloadInstance : IDisposable
        {
            public Stream m_file;

            public BinaryWriter m_bw;

            public string m_SavePath = "";
            public string m_callBackURL = "";
            public string m_eventId = "";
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

        public RecordingSearch() { }
        public RecordingSearch(DorderixProConnectReceiver owner)
        {
            _owner = owner;
        }

        /// <param name="sdkManager">The DorderixProConnect SDK manager instance</param>
        public void Initialize(DorderixProConnectSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Searches for recordings on the specified camera within the given time range.
        /// 
        /// This method:
        /// 1. Validates and resolves the camera channel
        /// 2. Ensures an authentication token is available
        /// 3. Calls GarleTia.ZaldaVo_StartSearchFile to search for recordings
        /// 4. Returns list of Clip objects with start and end times
        /// </summary>
        /// <param name="cameraId">One-based camera identifier</param>
        /// <param name="startTime">Start time for recording search</param>
        /// <param name="endTime">End time for recording search</param>
        /// <param name="deviceId">Device identifier for API tracking</param>
        /// <param name="deviceIP">Target device IP address</param>
        /// <param name="deviceSrNo">Device serial number for identification</param>
        /// <returns>List of recording clips matching the search criteria</returns>
        public List<proxyServer.models.Clip> GetRecordings(string cameraId, DateTime startTime, DateTime endTime, string deviceId, string deviceIP, string deviceSrNo)
        {
            var recordings = new List<proxyServer.models.Clip>();

            try
            {
                // Resolve the one-based camera id to an SDK channel
                int sdkChannel = -1;
                string virtualIndexStr = int.Parse(cameraId).ToString();
                
                var error = _sdkManager?.ValidateAndResolveChannel("RecordingSearch", virtualIndexStr, out sdkChannel);
                if (error != null)
                {
                    // Return empty list (consumer expects data, not error strings from SearchRecordings)
                    return recordings;
                }

                // Get token
                if (!GetTokenIfNeeded())
                {
                    Logger.Log("Failed to get authentication token", LogType.Error);
                    return recordings;
                }
                else
                {
                    foreach (var item in SetShowTime(virtualIndexStr, deviceId, deviceSrNo, startTime, endTime) ?? new List<ClipInfoResponse>())
                    {
                        var clip = new proxyServer.models.Clip();
                        clip.camid = cameraId;
                        clip.identifier = deviceId;
                        clip.recordtype = "continuous";
                        clip.startTime = item.starttime;
                        clip.endTime = item.endtime;
                        recordings.Add(clip);
                    }
                }

                Logger.Log($"RecordingSearch: Found {recordings.Count} clips for camera {virtualIndexStr}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"RecordingSearch error: {ex.Message}", LogType.Error);
            }

            return recordings;
        }

        /// <summary>
        /// Downloads a video clip from DorderixProConnect SDK in MP4 format.
        /// 
        /// This method:
        /// 1. Validates SDK connection and parameters
        /// 2. Calls GarleTia.ZaldaVo_StartDownloadFile to download the clip
        /// 3. Stores the MP4 file at the specified download path location
        /// 4. Sends callback notification to REST API when download completes
        /// </summary>
        /// <param name="cameraId">Camera identifier for download</param>
        /// <param name="startTime">Start time for clip download</param>
        /// <param name="endTime">End time for clip download</param>
        /// <param name="eventId">Event ID for the clip (used as filename)</param>
        /// <param name="downloadPath">File system path where the MP4 clip should be stored</param>
        /// <param name="deviceId">Device identifier for API tracking</param>
        /// <returns>JSON response with download status and file path</returns>
        public string DownloadClip(string cameraId,DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId)
        {
            return DownloadClipAsync(cameraId, startTime, endTime, eventId, downloadPath, deviceId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Downloads a video clip from DorderixProConnect SDK in MP4 format using async/await pattern.
        /// 
        /// This method:
        /// 1. Validates SDK connection and parameters
        /// 2. Calls GarleTia.ZaldaVo_StartDownloadFile to start the download
        /// 3. Stores the MP4 file at the specified download path location
        /// 4. Returns immediate success response with eventId
        /// 
        /// The callback POST to the REST API is sent when the download completes.
        /// </summary>
        /// <param name="cameraId">Camera identifier for download</param>
        /// <param name="startTime">Start time for clip download</param>
        /// <param name="endTime">End time for clip download</param>
        /// <param name="eventId">Event ID for the clip (used as filename)</param>
        /// <param name="downloadPath">File system path where the MP4 clip should be stored</param>
        /// <param name="deviceId">Device identifier for API tracking</param>
        /// <returns>JSON response with download status and file path</returns>
        public async Task<string> DownloadClipAsync(string cameraId, DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId)
        {
            try
            {
                // Step 1: Validate SDK connection
                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("RecordingSearch: SDK Manager not connected", LogType.Error);
                    return ErrorResponse("SDK not connected", -1, deviceId);
                }

                // Step 2: Validate camera ID and resolve channel
                if (!int.TryParse(cameraId, out int virtualIndex))
                {
                    Logger.Log($"RecordingSearch: Invalid camera ID: {cameraId}", LogType.Error);
                    return ErrorResponse("Invalid camera ID", -1, deviceId);
                }

                int iChannelNo = _sdkManager.ResolveChannel(virtualIndex);
                if (iChannelNo < 0)
                {
                    Logger.Log($"RecordingSearch: Invalid camera index: {virtualIndex}", LogType.Error);
                    return ErrorResponse("Invalid camera index", -1, deviceId);
                }

                // Step 4: Prepare download parameters
                string sStartTime = $"{startTime.Year:D4}-{startTime.Month:D2}-{startTime.Day:D2} {startTime.Hour:D2}:{startTime.Minute:D2}:{startTime.Second:D2}";
                string sEndtime = $"{endTime.Year:D4}-{endTime.Month:D2}-{endTime.Day:D2} {endTime.Hour:D2}:{endTime.Minute:D2}:{endTime.Second:D2}";
                string callBackURL = string.IsNullOrEmpty(_owner.callBackURL) ? "" : _owner.callBackURL;

                // Step 5: Start download with the device encryption key
                if (await DownloadStartAsync(_owner.DeviceSerial, iChannelNo, sStartTime, sEndtime, eventId, downloadPath, callBackURL, _owner.EncryptionKey))
                {
                    return $"{{\"errorCode\": 0, \"errorMessage\": \"Clip download started successfully\", \"path\": \"{eventId}.mp4\"}}";
                }
                else
                {
                    return ErrorResponse("Download failed", -2, deviceId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"RecordingSearch download error: {ex.Message}", LogType.Error);
                return ErrorResponse("Exception occurred", -4, deviceId);
            }
        }

        /// <summary>
        /// Ensures a valid authentication token is available.
        /// 
        /// This method:
        /// 1. Checks if existing token is still valid
        /// 2. Requests a new token from the web API if needed
        /// 3. Validates token before returning success
        /// 
        /// </summary>
        /// <returns>True if valid token is available, false otherwise</returns>
        private bool GetTokenIfNeeded()
        {
            if (_token == null || !_token.IsTokenValid())
            {
                Task<TokenDetails> tokenDetails = GetTokenAndAreaDomain();
                if (tokenDetails.Result != null && !string.IsNullOrEmpty(tokenDetails.Result.AccessToken))
                {
                    _token = tokenDetails.Result;
                }
            }
            return _token != null && !string.IsNullOrEmpty(_token.AccessToken);
        }

        private async Task< TokenDetails> GetTokenAndAreaDomain()
        {
            var _tokenDetails = new TokenDetails();
            var data = new
            {
                appKey = _owner.ApiKey,
                secretKey = _owner.SecretToken
            };
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var client = new HttpClient();

            var response = client.PostAsync(DorderixProConnectSDKConstants.TokenUrl, content).Result;
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(responseString))
                {
                    JsonDocument jd = System.Text.Json.JsonDocument.Parse(responseString);
                    _tokenDetails.AccessToken = jd.RootElement.GetProperty("data").GetProperty("accessToken").GetString();
                    _tokenDetails.AreaDomain = jd.RootElement.GetProperty("data").GetProperty("areaDomain").GetString();
                    _tokenDetails.ErrorCode = jd.RootElement.GetProperty("errorCode").GetString();
                }
            }
            else
            {
                Logger.Log($"Failed to get token with status code {response.StatusCode}", LogType.Error);
            }
            return _tokenDetails;
        }

        /// <summary>
        /// Creates a standardized JSON error response.
        /// </summary>
        /// <param name="message">Error message to include in response</param>
        /// <param name="errorCode">Numeric error code</param>
        /// <param name="deviceId">Device identifier</param>
        /// <returns>JSON error response string</returns>
        private string ErrorResponse(string message, int errorCode, string deviceId)
        {
            var errorResponse = new
            {
                errorCode,
                errorMessage = message,
                additionalInfo = deviceId
            };

            return JsonConvert.SerializeObject(errorResponse);
        }

        /// <summary>
        /// Executes the actual recording search using GarleTia.ZaldaVo_StartSearchFile.
        /// 
        /// This method:
        /// 1. Configures search parameters with channel and time range
        /// 2. Calls GarleTia.ZaldaVo_StartSearchFile with the configured parameters
        /// 3. Waits for the search callback to gather the files and end the search
        /// 4. Stops the search
        /// </summary>
        /// <param name="camid">One-based camera id</param>
        /// <param name="identifier">Device identifier</param>
        /// <param name="deviceSerialNo">Device serial number</param>
        /// <param name="_startTime">Start time for the search</param>
        /// <param name="_endTime">End time for the search</param>
        /// <returns>List of found clips, or null if the search failed or found no file</returns>
        private List<ClipInfoResponse> SetShowTime(string camid, string identifier, string deviceSerialNo, DateTime _startTime, DateTime _endTime)
        {
            _clipInfoResponse = new List<ClipInfoResponse>();
            m_searchFileList.Clear();
            m_searchEnd.Reset();

            // save camid
            _camid = camid;
            m_channelNo = Convert.ToInt32(camid);

            _identifier = identifier;
            Console.WriteLine(_startTime.ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine(_endTime.ToString("yyyy-MM-dd HH:mm:ss"));

            m_deviceSerial = deviceSerialNo;

            ZaldaVo_SEARCH_PARAM search = default(ZaldaVo_SEARCH_PARAM);

            search.iChannelNo = m_channelNo;
            search.szStartTime = $"{_startTime.Year:D4}-{_startTime.Month:D2}-{_startTime.Day:D2} {_startTime.Hour:D2}:{_startTime.Minute:D2}:{_startTime.Second:D2}";
            search.szStopTime = $"{_endTime.Year:D4}-{_endTime.Month:D2}-{_endTime.Day:D2} {_endTime.Hour:D2}:{_endTime.Minute:D2}:{_endTime.Second:D2}";
            search.iRecordType = 0;
            search.pCallBack = fnSearch_CB_Func;

            int searchHandle = GarleTia.ZaldaVo_StartSearchFile(m_deviceSerial, ref search, new IntPtr(1));
            if (-1 == searchHandle)
            {
                Console.WriteLine("ZaldaVo_StartSearchFile failed. error code = " + GarleTia.ZaldaVo_GetLastError().ToString());
                return null;
            }

            m_searchHandle = searchHandle;
            Console.WriteLine("ZaldaVo_StartSearchFile start success! Waitting search result...");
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

            AddFileListList(ref _clipInfoResponse);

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

        /// <summary>
        /// Callback function for processing SDK search file results from GarleTia.ZaldaVo_StartSearchFile.
        /// 
        /// This method:
        /// 1. Handles the search result message (type 20)
        /// 2. Parses the JSON file list delivered by the SDK
        /// 3. Adds each found file to the search file list
        /// 4. Signals the end of the search (type 21) or its failure (type 22)
        /// </summary>
        /// <param name="iSearchHandle">Search handle identifier</param>
        /// <param name="iType">Type of search notification</param>
        /// <param name="pData">Pointer to search data</param>
        /// <param name="iLen">Length of search data</param>
        /// <param name="pUser">User-defined data pointer</param>
        private static void fnSearchCallBack(int iSearchHandle, int iType, IntPtr pData, int iLen, IntPtr pUser)
        {
            if (20 == iType)
            {
                if (iLen <= 0)
                {
                    return;
                }

                byte[] bytes = new byte[iLen];
                Marshal.Copy(pData, bytes, 0, iLen);
                string jsonData = Encoding.ASCII.GetString(bytes);

                SearchFileRoot root = JsonConvert.DeserializeObject<SearchFileRoot>(jsonData);
                if (root != null && root.FileSize > 0)
                {
                    for (int i = 0; i < root.FileList.Count; i++)
                    {
                        m_searchFileList.Add(root.FileList[i]);
                    }
                }
            }
            else if (21 == iType || 22 == iType)
            {
                m_searchEnd.Set();
            }
        }

        /// <summary>
        /// Processes search results and creates ClipInfoResponse objects.
        /// 
        /// This method:
        /// 1. Iterates through all found recording files
        /// 2. Extracts start and end times of each file
        /// 3. Creates ClipInfoResponse objects for each recording
        /// 4. Adds them to the collection
        /// </summary>
        /// <param name="_clipInfoResponse">List to add ClipInfoResponse objects to</param>
        private void AddFileListList(ref List<ClipInfoResponse> _clipInfoResponse)
        {
            for (int i = 0; i < m_searchFileList.Count; i++)
            {
                var clip = new ClipInfoResponse();
                clip.starttime = m_searchFileList[i].StartTime;
                clip.endtime = m_searchFileList[i].EndTime;
                clip.camid = _camid;
                clip.identifier = _identifier;
                clip.recordtype = "continuous";
                _clipInfoResponse.Add(clip);
            }
        }

        /// <summary>
        /// Starts downloading a video clip from DorderixProConnect SDK.
        /// 
        /// This method:
        /// 1. Validates the device serial
        /// 2. Calls GarleTia.ZaldaVo_StartDownloadFile with the download parameters
        /// 3. Registers the download so the data callback can store the file
        /// </summary>
        private async Task<bool> DownloadStartAsync(string deviceSerial, int iChannelNo, string startTime, string endTime, string eventId, string downLoadFilePath, string callBackURL, string encryptionKey)
        {
            try
            {
                ZaldaVo_DOWNLOAD_PARAM downloadparam = new ZaldaVo_DOWNLOAD_PARAM
                {
                    iChannelNo = iChannelNo,
                    pDataCallBack = fnDOWNLOAD_CB_Func,
                    szStartTime = startTime,
                    szStopTime = endTime,
                    szSafeKey = encryptionKey
                };

                if (string.IsNullOrEmpty(deviceSerial))
                {
                    Console.WriteLine("The device serial is empty! Please select a device.");
                    return false;
                }

                lock (dictDownloadHandle)
                {
                    int downLoadHandle = GarleTia.ZaldaVo_StartDownloadFile(deviceSerial, ref downloadparam, IntPtr.Zero);

                    if (downLoadHandle == -1)
                    {
                        Console.WriteLine($"ZaldaVo_StartDownloadFile failed! Error code = {GarleTia.ZaldaVo_GetLastError()}");
                        return false;
                    }

                    DownloadInstance newDownloadInstance = new DownloadInstance
                    {
                        m_SavePath = downLoadFilePath,
                        m_callBackURL = callBackURL,
                        m_eventId = eventId
                    };
                    dictDownloadHandle.Add(downLoadHandle, newDownloadInstance);
                }

                Console.WriteLine($"{DateTime.Now} Download started successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Receives download data from the SDK.
        /// 
        /// This method:
        /// 1. Creates the target file on the first data block
        /// 2. Writes stream and protocol data to the file
        /// 3. On download completion closes the file and notifies the callback URL
        /// </summary>
        private static void downloadDataCB(int iDownloadHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            try
            {
                DownloadInstance download;
                if ((iType == 0) && (iLen <= 0))
                {
                    return;
                }

                bool found;
                lock (dictDownloadHandle)
                {
                    found = dictDownloadHandle.TryGetValue(iDownloadHandle, out download);
                }
                if (found)
                {
                    if ((iType == 0) && (download.m_file == null) && (download.m_bw == null))
                    {
                        string directory = Path.GetDirectoryName(download.m_SavePath);
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        download.m_file = new FileStream(download.m_SavePath, FileMode.Create);
                        download.m_bw = new BinaryWriter(download.m_file);
                    }

                    if ((iType == 0) && (1 == iSubType))
                    {
                        byte[] net_data = new byte[iLen];
                        Marshal.Copy(pData, net_data, 0, iLen);
                        download.m_bw.Write(net_data, 0, iLen);
                    }
                    else if ((iType == 0) && (2 == iSubType))
                    {
                        byte[] protocol_data = new byte[iLen];
                        Marshal.Copy(pData, protocol_data, 0, iLen);
                        download.m_bw.Write(protocol_data, 0, iLen);
                    }
                    else if ((iType == 1) && (15 == iSubType))
                    {
                        return;
                    }
                    else if ((iType == 1) && (14 == iSubType)) // Download completion - call HTTP API
                    {
                        Console.WriteLine($"{DateTime.Now} DOWNLOAD_STOP");
                        Console.WriteLine($"dictDownloadHandle.Remove ==> {iDownloadHandle}");

                        download.Dispose();
                        lock (dictDownloadHandle)
                        {
                            dictDownloadHandle.Remove(iDownloadHandle);
                        }

                        // Call HTTP API asynchronously and wait for completion
                        Task.Run(async () =>
                        {
                            await NotifyApiAsync(download.m_callBackURL, download.m_eventId, download.m_SavePath);
                        }).Wait(); // Wait for the HTTP call to complete
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Sends HTTP POST callback to REST API with clip completion information using async/await pattern.
        /// 
        /// This method:
        /// 1. Constructs JSON payload with clip URL, event ID, and status
        /// 2. Sends HTTP POST request to the callback URL
        /// 3. Logs success or failure of the call
        /// </summary>
        /// <param name="callBackURL">The callback URL</param>
        /// <param name="eventId">Unique identifier for the clip operation</param>
        /// <param name="clipURL">The local file path storing the video clip</param>
        private static async Task NotifyApiAsync(string callBackURL, string eventId, string clipURL)
        {
            using (HttpClient client = new HttpClient())
            {
                dynamic request = new
                {
                    errorFlag = false,
                    errorCode = 0,
                    clipURL = clipURL,
                    _eventId = eventId
                };

                string jsonRequest = JsonConvert.SerializeObject(request);
                StringContent content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await client.PostAsync(callBackURL, content);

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
    }
}
