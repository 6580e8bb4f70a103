/*
 * Finds and downloads recorded video for one camera through the native Hikvision SDK, using an
 * HikvisionSDKManager that Initialize must supply before either public method runs. GetRecordings
 * runs an SDK file search over a UTC time window and turns each hit into a Clip with
 * Unix-millisecond times and an RTSP playback URI. DownloadClip runs the same search only to count
 * matches. It then hands the window to TryDownloadWithV40, which starts a time-based download to a
 * file, and MonitorDownloadProgress polls that download until it ends. Download outcomes come back
 * as JSON strings whose errorCode is 0 on success and negative otherwise.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using proxyServer.models;
using System.Linq;
using System.IO;

namespace proxyServer.HikvisionIntegration.Driver
{
    using Clip = proxyServer.models.Clip;
    /// <summary>
    /// Hikvision recording search implementation.
    /// </summary>
    public class RecordingSearch : Common.DriverInterfaces.IRecordingSearch
    {
        private readonly Device _owner;
        /// <summary>
        /// Null until Initialize runs; every SDK call below takes its user id from this manager.
        /// </summary>
        private global::proxyServer.HikvisionIntegration.HikvisionSDKManager _sdkManager;

        public RecordingSearch() { }

        public RecordingSearch(Device owner)
        {
            _owner = owner;
        }

        public void Initialize(global::proxyServer.HikvisionIntegration.HikvisionSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// On a bad id, an unresolved channel or a search that fails to start, the result is an
        /// empty list, so callers can tell no recordings from an error only through the log. An
        /// exception in the middle of the loop returns the clips gathered so far.
        /// </summary>
        public List<Clip> GetRecordings(string cameraId, DateTime startTime, DateTime endTime, string deviceId, string deviceIP, string deviceRtspPort)
        {
            var clips = new List<Clip>();
            try
            {
                int channel = -1;
                // The id is decremented before channel resolution: "3" becomes 2, while the clip
                // fields and the URI keep the original "3". A non-numeric id throws
                // FormatException, which the outer catch logs.
                int storageCamId = int.Parse(cameraId) - 1;
                // Any non-null result from ValidateAndResolveChannel ends the search with the
                // empty list; only a null result lets the search go on with the channel it
                // produced.
                if (_sdkManager?.ValidateAndResolveChannel("RecordingSearch", storageCamId.ToString(), out channel) != null) return clips;

                // Local and Unspecified kinds are both converted as local time, so the SDK always
                // receives UTC wall-clock fields; sub-second parts are dropped when the fields are
                // copied below.
                DateTime utcStart = startTime.Kind == DateTimeKind.Utc ? startTime : startTime.ToUniversalTime();
                DateTime utcEnd = endTime.Kind == DateTimeKind.Utc ? endTime : endTime.ToUniversalTime();

                // 0xFF is used for both the type and lock filters, the same values DownloadClip
                // labels as all types and locked files included.
                var structFindCond = new CHCNetSDK.NET_DVR_FILECOND_V40
                {
                    lChannel = channel,
                    dwFileType = 0xFF,
                    dwIsLocked = 0xFF,
                    struStartTime = new CHCNetSDK.NET_DVR_TIME
                    {
                        dwYear = (uint)utcStart.Year,
                        dwMonth = (uint)utcStart.Month,
                        dwDay = (uint)utcStart.Day,
                        dwHour = (uint)utcStart.Hour,
                        dwMinute = (uint)utcStart.Minute,
                        dwSecond = (uint)utcStart.Second
                    },
                    struStopTime = new CHCNetSDK.NET_DVR_TIME
                    {
                        dwYear = (uint)utcEnd.Year,
                        dwMonth = (uint)utcEnd.Month,
                        dwDay = (uint)utcEnd.Day,
                        dwHour = (uint)utcEnd.Hour,
                        dwMinute = (uint)utcEnd.Minute,
                        dwSecond = (uint)utcEnd.Second
                    }
                };

                // A negative handle means the search could not start; the SDK's last error is
                // logged and the empty list returned.
                int findHandle = CHCNetSDK.NET_DVR_FindFile_V40(_sdkManager.GetUserId(), ref structFindCond);
                if (findHandle < 0)
                {
                    uint err = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"RecordingSearch: FindFile failed. Error code: {err}", LogType.Warning);
                    return clips;
                }

                // This inner try makes the finally below close the find handle even when building
                // a clip throws.
                try
                {
                    var findData = new CHCNetSDK.NET_DVR_FINDDATA_V30();
                    var i = 0;
                    while (true)
                    {
                        // NET_DVR_ISFINDING means results are not ready yet, so the loop polls
                        // again at once with no delay. Any result other than a found file ends the
                        // loop, which covers both the end of the list and errors.
                        var result = CHCNetSDK.NET_DVR_FindNextFile_V30(findHandle, ref findData);
                        if (result == CHCNetSDK.NET_DVR_ISFINDING) continue;
                        if (result != CHCNetSDK.NET_DVR_FILE_SUCCESS) break;

                        // byFileType 0 maps to continuous and every other value to event.
                        var clip = new Clip
                        {
                            camid = cameraId,
                            identifier = deviceId,
                            recordtype = findData.byFileType == 0 ? "continuous" : "event"
                        };
                        
                        // The device's time fields are taken as UTC, and ToUnixTimeMilliseconds
                        // gives whole seconds times 1000: a start 90 seconds after the Unix epoch
                        // yields 90000.
                        var start = new DateTime((int)findData.struStartTime.dwYear, (int)findData.struStartTime.dwMonth,(int)findData.struStartTime.dwDay, (int)findData.struStartTime.dwHour,(int)findData.struStartTime.dwMinute, (int)findData.struStartTime.dwSecond, DateTimeKind.Utc);
                        var startOffset = new DateTimeOffset(start);
                        clip.starttime = startOffset.ToUnixTimeMilliseconds();
                        var stop = new DateTime((int)findData.struStopTime.dwYear, (int)findData.struStopTime.dwMonth,(int)findData.struStopTime.dwDay, (int)findData.struStopTime.dwHour,(int)findData.struStopTime.dwMinute, (int)findData.struStopTime.dwSecond, DateTimeKind.Utc);
                        var endOffset = new DateTimeOffset(stop);
                        clip.endtime = endOffset.ToUnixTimeMilliseconds();

                        // The part after the first underscore becomes the name parameter: a file
                        // name a_b_c gives b, and a name without an underscore is used whole.
                        var fileName = findData.sFileName.Split('_');
                        var id = fileName.Length >= 2 ? fileName[1] : findData.sFileName;

                        // Format times in "yyyyMMdd'T'HHmmss'Z'" format for RTSP URI
                        Func<DateTime, string> format = (date) => date.ToString("yyyyMMdd'T'HHmmss'Z'");
                        _sdkManager.GetDeviceInfo();
                        // A missing IP or port falls back to localhost and the standard RTSP port
                        // 554.
                        string deviceIp = deviceIP ?? "localhost";
                        string devicePort = deviceRtspPort ?? "554";
                        // The URI carries the caller's camera id rather than the decremented one,
                        // the clip start and stop formatted as UTC text, and the file size
                        // reported by the search.
                        clip.playbackuri = $"rtsp://{deviceIp}:{devicePort}/Streaming/tracks/{cameraId}/?starttime={format(start)}&endtime={format(stop)}&name={id}&" + $"size={findData.dwFileSize}";
                        clips.Add(clip);
                        i++;
                    }
                    Logger.Log($"RecordingSearch: Found {i} clips for camera {cameraId}", LogType.Default);
                }
                finally
                {
                    CHCNetSDK.NET_DVR_FindClose_V30(findHandle);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("RecordingSearch error: " + ex.Message, LogType.Error);
            }

            return clips;
        }

        /// <summary>
        /// Always returns a JSON string. The codes are -1 for no connection or a bad camera or
        /// event id, -2 when nothing is found or the download cannot start, -3 for failure or
        /// timeout while downloading, -4 for an exception, and 0 with the file name on success.
        /// Unlike GetRecordings, the parsed camera id goes to ResolveChannel without subtracting
        /// one.
        /// </summary>
        public string DownloadClip(string cameraId, DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId)
        {
            // Stays -1 whenever no search is open, so the finally block closes only a handle that
            // is still live.
            int findHandle = -1;
            try
            {
                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("RecordingSearch: SDK Manager not connected", LogType.Error);
                    return ErrorResponse("SDK not connected", -1, deviceId);
                }

                if (!int.TryParse(cameraId, out int getStorageCamId))
                {
                    Logger.Log("RecordingSearch: Invalid camera ID: " + cameraId, LogType.Error);
                    return ErrorResponse("Invalid camera ID", -1, deviceId);
                }

                // A negative channel means the id does not map to a channel on the connected
                // device.
                int resolvedChannel = _sdkManager.ResolveChannel(getStorageCamId);
                if (resolvedChannel < 0)
                {
                    Logger.Log($"RecordingSearch: Invalid camera index: {getStorageCamId}", LogType.Error);
                    return ErrorResponse("Invalid camera index", -1, deviceId);
                }

                // As in the search, non-UTC input is converted to UTC here, and these
                // values are also the range handed to the download.
                DateTime utcStart = startTime.Kind == DateTimeKind.Utc ? startTime : startTime.ToUniversalTime();
                DateTime utcEnd = endTime.Kind == DateTimeKind.Utc ? endTime : endTime.ToUniversalTime();

                var findFileCond = new CHCNetSDK.NET_DVR_FILECOND_V40
                {
                    lChannel = resolvedChannel,
                    dwFileType = 0xFF,    // All file types
                    dwIsLocked = 0xFF,      // Include locked files
                    struStartTime = new CHCNetSDK.NET_DVR_TIME
                    {
                        dwYear = (uint)utcStart.Year,
                        dwMonth = (uint)utcStart.Month,
                        dwDay = (uint)utcStart.Day,
                        dwHour = (uint)utcStart.Hour,
                        dwMinute = (uint)utcStart.Minute,
                        dwSecond = (uint)utcStart.Second
                    },
                    struStopTime = new CHCNetSDK.NET_DVR_TIME
                    {
                        dwYear = (uint)utcEnd.Year,
                        dwMonth = (uint)utcEnd.Month,
                        dwDay = (uint)utcEnd.Day,
                        dwHour = (uint)utcEnd.Hour,
                        dwMinute = (uint)utcEnd.Minute,
                        dwSecond = (uint)utcEnd.Second,
                    }
                };

                // A failed search start is reported as no data (-2) without reading the SDK error
                // code.
                findHandle = CHCNetSDK.NET_DVR_FindFile_V40(_sdkManager.GetUserId(), ref findFileCond);
                if (findHandle < 0)
                {
                    Logger.Log("RecordingSearch: No data found during file search", LogType.Warning);
                    return ErrorResponse("No data found", -2, deviceId);
                }

                // Check for files
                int fileCount = 0;
                var findData = new CHCNetSDK.NET_DVR_FINDDATA_V30();

                // This loop only counts matches and discards the file data; the count alone
                // decides whether a download is tried.
                while (true)
                {
                    int findStatus = CHCNetSDK.NET_DVR_FindNextFile_V30(findHandle, ref findData);
                    if (findStatus == CHCNetSDK.NET_DVR_ISFINDING) continue;
                    if (findStatus != CHCNetSDK.NET_DVR_FILE_SUCCESS) break; // Error or end
                    fileCount++;
                }

                // The handle is closed before the download starts and reset to -1 so the finally
                // block does not close it a second time.
                CHCNetSDK.NET_DVR_FindClose_V30(findHandle);
                findHandle = -1;

                if (fileCount > 0)
                {
                    Logger.Log($"RecordingSearch: Found {fileCount} file(s), proceeding with download", LogType.Default);

                    // The download asks for the requested UTC window, not for the bounds of the
                    // files that were counted.
                    string downloadResult = TryDownloadWithV40(resolvedChannel, utcStart, utcEnd, eventId, downloadPath, deviceId);
                    // ErrorResponse serializes without spaces, so this match catches every -2 from
                    // TryDownloadWithV40. A null result, which comes from an exception there, is
                    // also mapped to -2, while -1 and -3 results and the success string pass
                    // through unchanged.
                    if (downloadResult != null && !downloadResult.Contains("\"errorCode\":-2"))
                    {
                        return downloadResult;
                    }

                    return ErrorResponse("No data found", -2, deviceId);
                }

                Logger.Log("RecordingSearch: No files found in search results", LogType.Warning);
                return ErrorResponse("No data found", -2, deviceId);
            }
            catch (Exception ex)
            {
                Logger.Log("RecordingSearch download error: " + ex.Message, LogType.Error);
                return ErrorResponse("Exception occurred", -4, deviceId);
            }
            finally
            {
                if (findHandle >= 0)
                {
                    // The close is guarded so that an error here cannot replace the response
                    // already chosen.
                    try { CHCNetSDK.NET_DVR_FindClose_V30(findHandle); } catch (Exception ex) { Logger.Log("Error closing find handle: " + ex.Message, LogType.Warning); }
                }
            }
        }

        /// <summary>
        /// Try downloading using NET_DVR_GetFileByTime_V40.
        /// </summary>
        private string TryDownloadWithV40(int resolvedChannel, DateTime startUtc, DateTime endUtc, string eventId, string downloadPath, string deviceId)
        {
            try
            {
                // Prepare file path
                string fileName = eventId + ".mp4";
                // No separator is inserted, so downloadPath must end with one: /data/clips/ with
                // event e1 gives /data/clips/e1.mp4, whereas /data/clips gives /data/clipse1.mp4
                // in the parent folder.
                string fullFilePath = downloadPath + fileName;
                // Rejects event ids that would place the file outside downloadPath itself, such as
                // ones that climb with .. or name a subfolder.
                if (!IsInDownloadFolder(downloadPath, fullFilePath))
                {
                    Logger.Log("RecordingSearch: Invalid event ID: " + eventId, LogType.Error);
                    return ErrorResponse("Invalid event ID", -1, deviceId);
                }

                // Prepare time structure
                var timeCond = new CHCNetSDK.NET_DVR_PLAYCOND();
                // These are the same UTC fields as the search condition, now used as the window
                // the SDK writes into fullFilePath.
                timeCond.dwChannel = (uint)resolvedChannel;
                timeCond.struStartTime.dwYear = (uint)startUtc.Year;
                timeCond.struStartTime.dwMonth = (uint)startUtc.Month;
                timeCond.struStartTime.dwDay = (uint)startUtc.Day;
                timeCond.struStartTime.dwHour = (uint)startUtc.Hour;
                timeCond.struStartTime.dwMinute = (uint)startUtc.Minute;
                timeCond.struStartTime.dwSecond = (uint)startUtc.Second;
                timeCond.struStopTime.dwYear = (uint)endUtc.Year;
                timeCond.struStopTime.dwMonth = (uint)endUtc.Month;
                timeCond.struStopTime.dwDay = (uint)endUtc.Day;
                timeCond.struStopTime.dwHour = (uint)endUtc.Hour;
                timeCond.struStopTime.dwMinute = (uint)endUtc.Minute;
                timeCond.struStopTime.dwSecond = (uint)endUtc.Second;

                // A negative handle means the download could not start; it is reported as -2,
                // which DownloadClip turns into No data found.
                int downloadHandle = CHCNetSDK.NET_DVR_GetFileByTime_V40(_sdkManager.GetUserId(), fullFilePath, ref timeCond);
                if (downloadHandle < 0)
                {
                    uint err = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"RecordingSearch: V40 Download start failed. Error code: {err}", LogType.Warning);
                    return ErrorResponse("V40 Download start failed", -2, deviceId);
                }

                // Start playback control (1 = start)
                uint outParam = 0;
                // If the start command fails, StopGetFile releases the handle opened above before
                // the method returns.
                if (!CHCNetSDK.NET_DVR_PlayBackControl_V40(downloadHandle, 1, IntPtr.Zero, 0, IntPtr.Zero, ref outParam))
                {
                    uint err = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"RecordingSearch: V40 Download control failed. Error code: {err}", LogType.Warning);
                    CHCNetSDK.NET_DVR_StopGetFile(downloadHandle);
                    return ErrorResponse("V40 Download control failed", -2, deviceId);
                }

                // Monitor download progress
                return MonitorDownloadProgress(downloadHandle, eventId);
            }
            catch (Exception ex)
            {
                // After an exception the method falls through to return null, which DownloadClip
                // reports as -2.
                Logger.Log("V40 Download error: " + ex.Message, LogType.Warning);
            }

            return null;
        }

        /// <summary>
        /// Checks that the file path lands directly in the download folder.
        /// </summary>
        private static bool IsInDownloadFolder(string downloadPath, string fullFilePath)
        {
            // Appending x makes GetDirectoryName return downloadPath itself when it ends with a
            // separator. For /data/clips/ both sides resolve to /data/clips, while an event id of
            // ../e1 resolves the file to /data and fails. The comparison ignores case.
            string expectedDir = Path.GetDirectoryName(Path.GetFullPath(downloadPath + "x"));
            string actualDir = Path.GetDirectoryName(Path.GetFullPath(fullFilePath));
            return string.Equals(expectedDir, actualDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Monitor the download progress and handle completion
        /// </summary>
        private string MonitorDownloadProgress(int downloadHandle, string eventId)
        {
            try
            {
                bool downloadCompleted = false;
                int position = 0;
                // maxWaitTime counts one-second polls, so a download that never reports 100 or 200
                // is abandoned after about 600 seconds, with the calling thread blocked the whole
                // time.
                int maxWaitTime = 600;
                int actualWait = 0;

                while (actualWait < maxWaitTime)
                {
                    System.Threading.Thread.Sleep(1000); // Check every second

                    // Get download progress
                    position = CHCNetSDK.NET_DVR_GetDownloadPos(downloadHandle);
                    // Values 1 to 99 are progress and count toward the timeout like any other
                    // non-terminal value; only 100 and 200 leave the loop early.
                    if ((position > 0) && (position < 100))
                    {
                        actualWait++;
                        continue;
                    }

                    // 100 marks completion and 200 a failure; both release the handle with
                    // StopGetFile before leaving the loop.
                    if (position == 100)
                    {
                        downloadCompleted = true;
                        CHCNetSDK.NET_DVR_StopGetFile(downloadHandle);
                        Logger.Log("Download completed successfully: " + eventId, LogType.Default);
                        break;
                    }
                    else if (position == 200)
                    {
                        uint err = CHCNetSDK.NET_DVR_GetLastError();
                        Logger.Log($"Download failed with position 200. Error code: {err}", LogType.Error);
                        CHCNetSDK.NET_DVR_StopGetFile(downloadHandle);
                        break;
                    }
                    else
                    {
                        // Any other value, such as 0 before data arrives or a negative result, is
                        // treated like progress and keeps the wait going.
                        actualWait++;
                        continue;
                    }
                }

                // Breaking out on 200 leaves actualWait below the limit, so the final else is
                // reached only through that failure path.
                if (downloadCompleted)
                {
                    // path holds only the file name, not downloadPath, and the keys differ from
                    // ErrorResponse's: errorMessage instead of message, and no deviceId.
                    return $"{{\"errorCode\": 0, \"errorMessage\": \"Clip downloaded successfully\", \"path\": \"{eventId}.mp4\"}}";
                }
                else if (actualWait >= maxWaitTime)
                {
                    CHCNetSDK.NET_DVR_StopGetFile(downloadHandle);
                    // Error responses built in this method carry an empty deviceId.
                    return ErrorResponse("Download timeout", -3, "");
                }
                else
                {
                    return ErrorResponse("Download failed due to network abnormal", -3, "");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error monitoring download progress: " + ex.Message, LogType.Error);
                try
                {
                    // StopGetFile is attempted on any exception and its own failure is ignored, so
                    // the -4 response is still returned.
                    CHCNetSDK.NET_DVR_StopGetFile(downloadHandle);
                }
                catch { }
                return ErrorResponse("Download monitoring error", -4, "");
            }
        }

        /// <summary>
        /// Create a JSON error response
        /// </summary>
        private string ErrorResponse(string message, int errorCode, string deviceId)
        {
            // Property names follow the anonymous object: ("No data found", -2, "d1") gives
            // {"errorCode":-2,"message":"No data found","deviceId":"d1"}, the compact form that
            // DownloadClip searches for.
            return JsonConvert.SerializeObject(new { errorCode, message, deviceId });
        }
    }
}
