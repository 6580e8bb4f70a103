/*
 * Searches a device's recordings over a time range and runs remote playback sessions whose frames
 * are forwarded to TCP clients. SearchRecordByDay sends a search to the native SDK and collects
 * JSON results from SearchRecordDayCallback until an empty call sets the shared wait handle, then
 * turns each time range into Unix-millisecond spans. StartPlayback pins the streaming ID and hands
 * it to the SDK with the playback and frame callbacks, then records the session in several maps.
 * FrameDataCallbackFun uses those maps and the port registered by RegisterPortDetails to forward
 * each video frame and pull the next one. StopPlayback and Dispose undo that bookkeeping and free
 * the pinned IDs.
 */
using Newtonsoft.Json;
using proxyServer.ENEO.Interfaces;
using proxyServer.models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using static proxyServer.ENEO.Implementations.ENEOPlayback;

namespace proxyServer.ENEO.Implementations
{
    public class ENEOPlayback : IENEOPlayback, IDisposable
    {
        /// <summary>
        /// The delegate is held in an instance field so it stays reachable while the native search
        /// may still call it. If the garbage collector reclaimed it, the SDK would be left holding
        /// a dead function pointer.
        /// </summary>
        private readonly ENEOSDKImports.search_record_day_callback _recordDayCallback = SearchRecordDayCallback;
        /// <summary>
        /// This map and _sessionIdToStreamingId are written together by StartPlayback and emptied
        /// together by both StopPlayback overloads and by Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, IntPtr> _sessionMap = new ConcurrentDictionary<string, IntPtr>();   // user-provided ID -> native playback handle
        private readonly ConcurrentDictionary<IntPtr, string> _sessionIdToStreamingId = new ConcurrentDictionary<IntPtr, string>(); // native playback handle -> user-provided ID
        /// <summary>
        /// This map is static so the static FrameDataCallbackFun can read it. A streaming ID with
        /// no entry here gets no frames forwarded and no further frame requests.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap = new ConcurrentDictionary<string, PortDetails>(); // streaming ID -> port details
        private static readonly object _lockObject = new object();
        /// <summary>
        /// The playback delegate is held in a field for the same reason as _recordDayCallback: the
        /// SDK keeps the pointer for the life of the session.
        /// </summary>
        private readonly ENEOSDKImports.playback_callback _playbackCallback = PlaybackCallbackFun;
        /// <summary>
        /// Shared by every search. Searches run one at a time under _searchLock, since they clear
        /// and fill the same list and wait on the same handle.
        /// </summary>
        private static readonly List<string> _searchResults = new List<string>();
        private static readonly object _searchLock = new object();
        /// <summary>
        /// Each entry owns the pinned streaming ID that was passed as playback_user_param. Every
        /// path removes the entry before freeing it, so each handle is freed only once.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, GCHandle> _sessionUserHandles = new ConcurrentDictionary<IntPtr, GCHandle>(); // native playback handle -> pinned user param
        /// <summary>
        /// Reset at the start of each search and set by SearchRecordDayCallback when the SDK
        /// signals completion with an empty param.
        /// </summary>
        private static readonly ManualResetEventSlim _callbackWaitHandle = new ManualResetEventSlim(false);
        /// <summary>
        /// FrameDataCallbackFun reads this static lookup to find the native session it must ask for
        /// the next frame.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IntPtr> _streamingIdToSessionId = new ConcurrentDictionary<string, IntPtr>();
        /// <summary>
        /// FrameDataCallbackFun returns 0 once the flag for a streaming ID is false or missing.
        /// Clearing the flag is how a stop takes effect inside the callback.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _playbackActive = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// The frame delegate is held in a field so it stays alive while the SDK keeps calling it
        /// for every frame.
        /// </summary>
        private readonly ENEOSDKImports.frame_data_callback _frameDataCallback = FrameDataCallbackFun;


        /// <summary>
        /// startTime and endTime are Unix milliseconds given as text. The result is a JSON array of
        /// spans with cameraId, channel, spanType "continuous", timeBegin and timeEnd, or "[]" when
        /// no result parses. Unlike StartPlayback, the channel is passed to the SDK unchanged. It
        /// throws FormatException for bad times and TimeoutException after 10 seconds without
        /// completion.
        /// </summary>
        public string SearchRecordByDay(IntPtr deviceHandle, string identifier, int channel, int mode, string startTime, string endTime)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new InvalidOperationException("Invalid device handle");

            // The whole search is serialized because the result list and the wait handle are
            // static and shared by every instance.
            lock (_searchLock)
            {
            // Resetting before the request is sent stops a completion left over from an earlier
            // search from ending this wait at once.
            _callbackWaitHandle.Reset();
            lock (_searchResults)
            {
                _searchResults.Clear();
            }

            uint type = (uint)(ENEOSDKImports.NativeMethods.se_get_device_type(deviceHandle) == 4 ? 1 : 1);


            Logger.Log("Raw StartTime: " + startTime + ", Raw EndTime: " + endTime, LogType.Default);
            long startTimestampMs, endTimestampMs;
            if (!long.TryParse(startTime, out startTimestampMs))
                throw new FormatException("startTime must be a valid Unix timestamp in milliseconds");
            if (!long.TryParse(endTime, out endTimestampMs))
                throw new FormatException("endTime must be a valid Unix timestamp in milliseconds");

            // The SDK takes local wall-clock text, so each timestamp is shifted by the host's UTC
            // offset. Two timestamps 3,600,000 ms apart become strings one hour apart.
            var localStartTime = DateTimeOffset.FromUnixTimeMilliseconds(startTimestampMs).ToLocalTime();
            var localEndTime = DateTimeOffset.FromUnixTimeMilliseconds(endTimestampMs).ToLocalTime();

            string startFormatted = localStartTime.ToString("yyyy-MM-dd HH:mm:ss");
            string endFormatted = localEndTime.ToString("yyyy-MM-dd HH:mm:ss");
            Logger.Log("Parsed StartTime: " + startFormatted + ", EndTime: " + endFormatted, LogType.Default);

            var searchParam = new Dictionary<string, object>
            {
                ["channel"] = channel,
                ["stream type"] = "main stream",
                ["record type"] = type,          //<integer> Record Type 0x00000001 found a complete recording file 0x00000002 found a recording file with missing data
                ["begin time"] = startFormatted,
                ["end time"] = endFormatted,
                ["detail info"] = false, //<boolean> Whether to obtain detailed information
                ["count"] = 0
            };

            string jsonParam = JsonConvert.SerializeObject(searchParam);
            Logger.Log("Sending search: " + jsonParam, LogType.Default);

            // This call does not wait for the results. They arrive through _recordDayCallback,
            // possibly on another thread, which is why the list is only touched under a lock.
            ENEOSDKImports.NativeMethods.se_search_record_by_day(deviceHandle, jsonParam, _recordDayCallback, IntPtr.Zero);

            // On timeout, any partial results stay in the list until the next search clears them.
            if (!_callbackWaitHandle.Wait(TimeSpan.FromSeconds(10)))
            {
                Logger.Log("Timeout waiting for search callback", LogType.Error);
                throw new TimeoutException("Timed out Failed to get Timeline");
            }

            List<string> searchResults;
            lock (_searchResults)
            {
                // A copy is taken so parsing runs without holding the lock while a late callback
                // may still be appending.
                searchResults = _searchResults.ToList();
            }

            Logger.Log("_searchResults Contents:", LogType.Default);
            foreach (var item in searchResults)
            {
                Logger.Log("Item: " + item, LogType.Default);
            }

            var finalList = new List<object>();
            Logger.Log($"Processing {searchResults.Count} search results", LogType.Default);

            foreach (var item in searchResults)
            {
                // Each callback string is read as one JSON object, and only its "time" value is
                // used, in the form "start - end". Entries with no such string, another separator
                // or unparsable times are skipped, so finalList can be shorter than searchResults.
                // A string that is not a JSON object makes the deserializer throw out of this
                // method.
                var resultDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(item);
                if (resultDict.TryGetValue("time", out var timeRangeObj) && timeRangeObj is string timeRange)
                {
                    Logger.Log($"timeRange: '{timeRange}'", LogType.Default);
                    var times = timeRange.Split(new[] { " - " }, StringSplitOptions.None);
                    Logger.Log($"Split result: {times.Length} parts", LogType.Default);
                    if (times.Length == 2)
                    {
                        var startStr = times[0].Trim();
                        var endStr = times[1].Trim();
                        Logger.Log($"startStr: '{startStr}', endStr: '{endStr}'", LogType.Default);

                        if (DateTime.TryParse(startStr, out var startDateTime) && DateTime.TryParse(endStr, out var endDateTime))
                        {
                            // The parsed times carry no zone, so they are read as host local time,
                            // the same way the request was formatted. The offset is looked up for
                            // each value, so a daylight-saving change between start and end is
                            // honoured.
                            var startOffset = new DateTimeOffset(startDateTime, TimeZoneInfo.Local.GetUtcOffset(startDateTime));
                            var endOffset = new DateTimeOffset(endDateTime, TimeZoneInfo.Local.GetUtcOffset(endDateTime));

                            var startTimestamp = startOffset.ToUnixTimeMilliseconds();
                            var endTimestamp = endOffset.ToUnixTimeMilliseconds();

                            Logger.Log($"Unix timestamps - start: {startTimestamp}, end: {endTimestamp}", LogType.Default);

                            finalList.Add(new
                            {
                                cameraId = identifier,
                                channel = channel,
                                spanType = "continuous",
                                timeBegin = startTimestamp,
                                timeEnd = endTimestamp
                            });

                            Logger.Log($"Added item to finalList. Count now: {finalList.Count}", LogType.Default);
                        }
                    }
                }
            }

            Logger.Log($"Final list count: {finalList.Count}", LogType.Default);
            return JsonConvert.SerializeObject(finalList);
            }
        }

        /// <summary>
        /// A null or empty param marks the end of the search and releases the waiting
        /// SearchRecordByDay; any other param is one result to append. Exceptions are logged here
        /// so none escapes back into the native caller.
        /// </summary>
        private static void SearchRecordDayCallback([MarshalAs(UnmanagedType.LPStr)] string param, IntPtr userParam)
        {
            try
            {
                if (string.IsNullOrEmpty(param))
                {
                    Logger.Log("[Callback] Search completed (param is null)", LogType.Default);
                    _callbackWaitHandle.Set();
                    return;
                }

                Logger.Log($"[Callback] Received param: {param}, userParam: {userParam}", LogType.Default);
                lock (_searchResults)
                {
                    _searchResults.Add(param);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Callback Error] " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// Returns the native session handle on success and throws on any failure. The streamingId must be unique among the
        /// live sessions of this instance.
        /// </summary>
        public int StartPlayback(IntPtr deviceHandle, int channel, int streamType, string startTime, string endTime, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new InvalidOperationException("Invalid device handle");
            if (string.IsNullOrWhiteSpace(streamingId))
                throw new ArgumentException("streamingId must be non-empty");

            // Detailed start log for diagnostics
            Logger.Log($"[PLAYBACK][START] streamingId:{streamingId} deviceHandle:{deviceHandle} channel(raw):{channel} streamType:{streamType} start(ms):{startTime} end(ms):{endTime}", LogType.Default);

            // This duplicate check runs before the lock. The map writes further down happen only
            // after the native start succeeds.
            if (_sessionMap.ContainsKey(streamingId))
            {
                Logger.Log($"[PLAYBACK][WARN] Session already exists for streamingId '{streamingId}'. Reusing IDs without stopping may show the same playback.", LogType.Error);
                if(_sessionMap.TryGetValue(streamingId, out IntPtr existingSession))
                {
                    Logger.Log($"[PLAYBACK][WARN] Existing sessionId: {existingSession}", LogType.Default);
                }
                throw new InvalidOperationException($"Playback with ID '{streamingId}' already exists.");
            }

            // _lockObject is static, so playback starts are serialized across every instance, not
            // just this one.
            lock (_lockObject)
            {
                try
                {
                    uint type = (uint)(ENEOSDKImports.NativeMethods.se_get_device_type(deviceHandle) == 4 ? 1 : 1);
                    long startTimestampMs, endTimestampMs;
                    if (!long.TryParse(startTime, out startTimestampMs))
                        throw new FormatException("startTime must be a valid Unix timestamp in milliseconds");
                    if (!long.TryParse(endTime, out endTimestampMs))
                        throw new FormatException("endTime must be a valid Unix timestamp in milliseconds");
                    

                    var localStartTime = DateTimeOffset.FromUnixTimeMilliseconds(startTimestampMs).ToLocalTime();
                    var localEndTime = DateTimeOffset.FromUnixTimeMilliseconds(endTimestampMs).ToLocalTime();

                    string startFormatted = localStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    string endFormatted = localEndTime.ToString("yyyy-MM-dd HH:mm:ss");
                    Logger.Log($"[PLAYBACK][TIME] start(local):{startFormatted} end(local):{endFormatted}", LogType.Default);

                    // The caller's channel is lowered by one before it is sent, so channel 1
                    // reaches the SDK as 0. A streamType of 0 selects the main stream, and any
                    // other value selects the sub stream.
                    var json = JsonConvert.SerializeObject(new SDKWrapperJsonValue.remote_playback_json
                    {
                        channel = channel-1,
                        stream_type = streamType == 0 ? "main stream" : "sub stream",
                        record_type = type,
                        begin_time = startFormatted,
                        end_time = endFormatted,
                        sync_play = false,
                        auto_connect = true
                    });
                    Logger.Log("[PLAYBACK][PARAM] " + json, LogType.Default);

                    // Pin streamingId for callback identification
                    var gchandle = GCHandle.Alloc(streamingId, GCHandleType.Pinned);
                    // The pinned handle's IntPtr becomes the user param that FrameDataCallbackFun
                    // later turns back into the streaming ID.
                    var param = new ENEOSDKImports.remote_playback_param
                    {
                        dev = deviceHandle,
                        param = json,
                        window = IntPtr.Zero,
                        playback_cb = _playbackCallback,
                        playback_user_param = (IntPtr)gchandle,
                        frame_data_cb = _frameDataCallback
                    };

                    Logger.Log($"[PLAYBACK][SDK] Registering playback_param dev:{deviceHandle} channel:{(channel-1)}", LogType.Default);
                    var sessionHandle = ENEOSDKImports.NativeMethods.se_start_remote_playback(ref param);

                    // Nothing else has recorded the handle at this point, so it has to be freed
                    // here or it would stay pinned.
                    if (sessionHandle == IntPtr.Zero)
                    {
                        gchandle.Free();
                        Logger.Log($"Failed to start playback for device {deviceHandle}, channel {channel}", LogType.Error);
                        throw new Exception("Failed to start playback.");
                    }

                    // All five entries are written only after success. The stop paths and the
                    // frame callback rely on finding them.
                    _sessionMap[streamingId] = sessionHandle;
                    _sessionIdToStreamingId[sessionHandle] = streamingId;
                    _streamingIdToSessionId[streamingId] = sessionHandle;
                    _sessionUserHandles[sessionHandle] = gchandle;
                    _playbackActive[streamingId] = true;
                    Logger.Log($"[PLAYBACK][OK] Started playback streamingId:{streamingId} sessionId:{sessionHandle}", LogType.Default);
                    return (int)sessionHandle;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error starting playback: " + ex.Message, LogType.Error);
                    // Parse errors and native failures are logged and rethrown. Because nothing
                    // was stored in the maps, the same streamingId can be tried again.
                    throw;
                }
            }
        }

        /// <summary>
        /// Removing the entry from _sessionMap first makes this a no-op for an unknown ID or a
        /// second call. The active flag is cleared before the native stop, so a frame callback
        /// running at the same time returns 0. Errors are logged, not thrown.
        /// </summary>
        public void StopPlayback(string streamingId)
        {
            if (_sessionMap.TryRemove(streamingId, out IntPtr sessionHandle))
            {
                try
                {
                    _playbackActive[streamingId] = false;
                    ENEOSDKImports.NativeMethods.se_stop_playback(sessionHandle);
                    if (_sessionUserHandles.TryRemove(sessionHandle, out var userHandle))
                        userHandle.Free();
                    _sessionIdToStreamingId.TryRemove(sessionHandle, out _);
                    _streamingIdToSessionId.TryRemove(streamingId, out _);
                    _playbackActive.TryRemove(streamingId, out _);
                    Logger.Log($"Stopped playback - Streaming ID: {streamingId}, Session ID: {sessionHandle}", LogType.Default);
                }
                catch (Exception ex)
                {
                    Logger.Log("Error stopping playback: " + ex.Message, LogType.Error);
                }
            }
        }

        /// <summary>
        /// streamId is the value StartPlayback returned, cast back to a handle, and zero is
        /// ignored. The streaming ID is found through the reverse map so its other entries can be
        /// removed too.
        /// </summary>
        public void StopPlayback(IntPtr deviceHandle, int streamId)
        {
            IntPtr sessId = (IntPtr)streamId;
            if (sessId == IntPtr.Zero) return;
            try
            {
                ENEOSDKImports.NativeMethods.se_stop_playback(sessId);
                if (_sessionUserHandles.TryRemove(sessId, out var userHandle))
                    userHandle.Free();
                if (_sessionIdToStreamingId.TryRemove(sessId, out var streamingId))
                {
                    _sessionMap.TryRemove(streamingId, out _);
                    _playbackActive.TryRemove(streamingId, out _);
                }
                Logger.Log($"Stopped playback - Session ID: {sessId}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log("Error stopping playback: " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// This callback only logs the SDK's "status" value. Parse errors are swallowed so that
        /// nothing escapes into the native caller.
        /// </summary>
        private static void PlaybackCallbackFun(string param, IntPtr user_param)
        {
            // Concise SDK playback status diagnostics
            Logger.Log($"======<playback_callback_fun> - param: {param} , user_param:{user_param}", LogType.Default);
            try
            {
                if (!string.IsNullOrEmpty(param))
                {
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
                    if (dict.ContainsKey("status"))
                    {
                        var status = dict["status"].ToString();
                        Logger.Log($"[PLAYBACK][STATUS] {status}", LogType.Default);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning 2 keeps the session running and returning 0 stops the SDK's requests. In
        /// order, the callback checks the frame, the streaming ID, the active flag and the
        /// registered port, then forwards the payload and asks for the next frame.
        /// </summary>
        private static int FrameDataCallbackFun(IntPtr frame, uint size, IntPtr user_param)
        {
            try
            {
                if (frame == IntPtr.Zero || size == 0)
                {
                    Logger.Log("[PLAYBACK][NULL-FRAME] Received null/empty frame", LogType.Default);
                    return 2; // Keep running
                }

                // user_param is expected to be the GCHandle pinned in StartPlayback. Its Target is
                // the streaming ID.
                var handle = GCHandle.FromIntPtr(user_param);
                var streamingId = handle.Target as string;

                if (string.IsNullOrEmpty(streamingId))
                {
                    Logger.Log($"[PLAYBACK][WARN] Missing streamingId", LogType.Default);
                    return 2;
                }

                // Check if playback should continue
                if (!_playbackActive.TryGetValue(streamingId, out bool isActive) || !isActive)
                {
                    Logger.Log($"[PLAYBACK][RET0] Playback inactive for '{streamingId}' - stopping requests", LogType.Default);
                    return 0; // Return 0 to stop ENEO SDK requests
                }

                if (_portDetailsMap.TryGetValue(streamingId, out var portDetails))
                {
                    // The frame begins with an SEFrameHead, and the payload starts right after
                    // Marshal.SizeOf of that struct.
                    ENEOSDKImports.SEFrameHead head = Marshal.PtrToStructure<ENEOSDKImports.SEFrameHead>(frame);
                    char frameType = (char)head.FrameType;
                    uint frameSize = head.FrameSize;
                    // Frames of type 'A' are not forwarded, but they still reach the pause and the
                    // next-frame request below.
                    if (frameType != 'A')
                    {
                        // frameSize is a uint, so the first test only catches 0. Payloads from 1
                        // to 1,000,000 bytes are accepted.
                        if (frameSize <= 0 || frameSize > 1000000)  // Also adding a sanity check for max size
                        {
                            Logger.Log($"[PLAYBACK][WARN] Invalid frame size: {frameSize}", LogType.Default);
                            return 2; // Keep running
                        }
                        unsafe
                        {
                            // Skip the frame header struct
                            var headerSize = Marshal.SizeOf(typeof(ENEOSDKImports.SEFrameHead));
                            var nalPtr = (byte*)frame.ToPointer() + headerSize;

                            // Copy the NAL data
                            byte[] subNal = new byte[frameSize];
                            Marshal.Copy((IntPtr)nalPtr, subNal, 0, (int)frameSize);

                            // Verify NAL start code
                            if (subNal[0] != 0x00 || subNal[1] != 0x00 || subNal[2] != 0x00 || subNal[3] != 0x01)
                            {
                                Logger.Log($"[PLAYBACK][WARN] Invalid NAL start code", LogType.Default);
                                return 2; // Keep running
                            }

                            // The whole payload, start code included, goes to the clients of the
                            // TCP helper registered for this streaming ID.
                            portDetails.TCPHelper.SendFrameToClients(subNal, 0, subNal.Length, false, streamingId);
                        }
                    }

                    

                    // The 40 ms pause before asking for the next frame limits this loop to at most
                    // about 25 frames per second.
                    Thread.Sleep(40);

                    // Once a stop removes the streaming ID from this map, no further frames are
                    // requested.
                    if (_streamingIdToSessionId.TryGetValue(streamingId, out IntPtr sessionHandle))
                    {
                        try
                        {
                            ENEOSDKImports.NativeMethods.se_request_more_frame(sessionHandle);

                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[PLAYBACK][ERROR] Failed to request next frame: {ex.Message}", LogType.Error);
                        }
                    }
                    return 2; // Continue playback
                }

                // Without registered port details the callback returns 2 but never calls
                // se_request_more_frame.
                return 2; // Continue playback
            }
            catch (Exception ex)
            {
                Logger.Log($"[PLAYBACK][ERROR] Exception in frame callback: {ex.Message}", LogType.Error);
                return 2; // Continue even if there's an error
            }
        }

        /// <summary>
        /// Registering an ID that already has an entry replaces the old details without stopping
        /// their TCP server.
        /// </summary>
        public void RegisterPortDetails(string streamingId, PortDetails portDetails)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");
            if (portDetails == null)
                throw new ArgumentNullException(nameof(portDetails));

            _portDetailsMap[streamingId] = portDetails;
        }

        /// <summary>
        /// An ID with no entry is ignored. Otherwise the entry is removed and its TCP server, if
        /// there is one, is stopped.
        /// </summary>
        public void UnregisterPortDetails(string streamingId)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");

            if (_portDetailsMap.TryRemove(streamingId, out var portDetails))
            {
                portDetails.TCPHelper?.StopTcpServer();
            }
        }

        /// <summary>
        /// All flags are cleared first so that frame callbacks start returning 0. After that each
        /// native session is stopped and its pinned ID freed, the maps are emptied and the ports
        /// are unregistered.
        /// </summary>
        public void Dispose()
        {
            // Stop all playback sessions
            foreach (var playbackId in _playbackActive.Keys.ToList())
            {
                _playbackActive[playbackId] = false;
            }

            // Stop all native playbacks
            foreach (var sessionHandle in _sessionMap.Values)
            {
                try
                {
                    ENEOSDKImports.NativeMethods.se_stop_playback(sessionHandle);
                    if (_sessionUserHandles.TryRemove(sessionHandle, out var userHandle))
                        userHandle.Free();
                }
                catch { }
            }

            // The maps are emptied after the loop, so sessions whose stop threw are still dropped
            // from bookkeeping.
            _sessionMap.Clear();
            _sessionIdToStreamingId.Clear();
            _streamingIdToSessionId.Clear();
            _playbackActive.Clear();

            // Clean up port details
            foreach (var id in _portDetailsMap.Keys.ToList())
            {
                UnregisterPortDetails(id);
            }
            _callbackWaitHandle?.Dispose();
        }
    }
}
