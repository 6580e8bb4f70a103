/*
 * Connects Dahua SDK live-view and time-range playback sessions to local TCP servers and answers
 * playback requests with JSON. Each session's SDK handle is stored under a string key in
 * playIdsMap, and its forwarding details are stored under the same key in portDetailsMap. Both
 * maps are static, so every Dahua instance shares them. The SDK data callbacks look up the key by
 * scanning for the handle value, copy the native buffer, and pass it to that key's TCPHelper.
 * Handles are registered through UpdatePlayIdWithUniqueValue right after the SDK call succeeds,
 * and the stop methods remove a key only when the SDK reports that the stop succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using proxyServer.models;
using Newtonsoft.Json;
using VideoOS.Platform.Live;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Sockets;

namespace proxyServer
{
    public partial class Dahua : Device
    {
        /// <summary>
        /// Read once when the type initializes, from the version of the assembly that contains this
        /// code.
        /// </summary>
        public static string assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static string buf = "";

        /// <summary>
        /// Maps a session key to its TCP forwarding details. The callbacks drop data for any key
        /// that has no entry here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortDetails> portDetailsMap = new ConcurrentDictionary<string, PortDetails>();

        /// <summary>
        /// Maps a session key to its SDK handle (nint is IntPtr). Live keys are the camera
        /// identifier as passed in, and playback keys carry the PlyBck_ prefix. Handle values are
        /// kept unique across keys so that the reverse lookup finds one owner.
        /// </summary>
        private static readonly ConcurrentDictionary<string, nint> playIdsMap = new ConcurrentDictionary<string, nint>();




        /// <summary>
        /// Opens a live stream on the logged-in device and returns false if both stream types fail
        /// or an exception is thrown. Any earlier session under the same key is stopped first, so
        /// one camera identifier holds at most one live handle.
        /// </summary>
        public bool StartPreview(string camIdentifier, string szDevSerial, int iChannelNo, string strVoideKey, bool bSaveFile, bool livePlay)
        {
            try
            {                
                if (playIdsMap.ContainsKey(camIdentifier))
                {
                    StopRealPlay(camIdentifier);
                    Logger.Log($"Stopped existing RealPlay session for {camIdentifier} before starting a new one.");
                }

                // Attempt RealPlay with fallback logic
                IntPtr realHandle = NetSDKCS.NETClient.RealPlay(_LoginID, iChannelNo, IntPtr.Zero, NetSDKCS.EM_RealPlayType.Realplay_1);

                // A zero handle means the first stream type was refused, so a second type is tried
                // before giving up.
                if (realHandle == IntPtr.Zero)
                {
                    Logger.Log($"Dahua RealPlay failed with type 'Realplay'. Error code: {NetSDKCS.NETClient.GetLastError()}");

                    // Fallback to Realplay
                    realHandle = NetSDKCS.NETClient.RealPlay(_LoginID, iChannelNo, IntPtr.Zero, NetSDKCS.EM_RealPlayType.Realplay);
                    if (realHandle == IntPtr.Zero)
                    {
                        Logger.Log($"Dahua RealPlay failed with fallback type 'Realplay_1'. Error code: {NetSDKCS.NETClient.GetLastError()}");
                        return false;
                    }
                }
                // Registered before the callback is set, so the first frames can already be traced
                // back to this key.
                UpdatePlayIdWithUniqueValue(camIdentifier, realHandle);


                int response = (int)realHandle.ToInt64();
                Logger.Log($"Dahua RealPlay ResponseCode: {response} with type '{(realHandle == IntPtr.Zero ? "Realplay_1" : "Realplay")}'");


                // Without livePlay the handle is opened and registered, but no data callback is
                // attached here.
                if (livePlay)
                {

                    // Set realplay callback
                    NetSDKCS.NETClient.SetRealDataCallBack(realHandle, m_RealDataCallBackEx2, IntPtr.Zero, NetSDKCS.EM_REALDATA_FLAG.RAW_DATA | NetSDKCS.EM_REALDATA_FLAG.DATA_WITH_FRAME_INFO);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in StartPreview for {camIdentifier}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Ends a live session. The key stays in the map if the SDK stop call fails, so callbacks
        /// for that handle can still resolve it.
        /// </summary>
        public void StopRealPlay(string camIdentifier)
        {
            try
            {
                // The lock makes the lookup, stop and remove a single step relative to
                // UpdatePlayIdWithUniqueValue, which takes the same lock; the concurrent
                // dictionary alone does not cover that sequence.
                lock(playIdsMap)
                {
                    if (playIdsMap.TryGetValue(camIdentifier, out IntPtr realHandle))
                    {
                        if (NetSDKCS.NETClient.StopRealPlay(realHandle))
                        {
                            Logger.Log($"Stopped RealPlay for device {camIdentifier}");

                            playIdsMap.TryRemove(camIdentifier, out _); // Remove after stopping
                        }
                        else
                        {
                            Logger.Log($"Failed to stop RealPlay for device {camIdentifier}. Error code: {NetSDKCS.NETClient.GetLastError()}");
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in StopRealPlay for {camIdentifier}: {ex}");
            }
        }

        // Callback function for RealPlay data
        private void RealDataCallBackEx(IntPtr lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr param, IntPtr dwUser)
        {
            try
            {
                // dwBufSize is unsigned, so this check only catches zero.
                if (dwBufSize <= 0 || pBuffer == IntPtr.Zero)
                {
                    return;
                }
                
                // A reverse scan by value. When nothing matches, the default pair has a null Key,
                // which the next check rejects.
                string camIdentifier = playIdsMap.FirstOrDefault(x => x.Value == lRealHandle).Key;

                if (string.IsNullOrEmpty(camIdentifier))
                {
                    return;
                }

                // Copy the data to a managed byte array else the packet will be curropted
                byte[] managedBuffer = new byte[dwBufSize];
                Marshal.Copy(pBuffer, managedBuffer, 0, (int)dwBufSize);



                // The same key that owns the handle selects the TCP server. Live keys that have no
                // port entry are silently skipped.
                if (portDetailsMap.TryGetValue(camIdentifier, out PortDetails portDetials))
                {
                    portDetials.TCPHelper.SendFrameToClients(managedBuffer, 0, managedBuffer.Length, false, camIdentifier);
                }
            }
            catch (Exception e)
            {
                Logger.Log($"Error in RealDataCallBack: {e}");
            }
        }
        #region Playback CallBack


        /// <summary>
        /// Accepts camid or cameraid for the camera. Both a camera and a start time are required,
        /// and otherwise an error JSON is returned without touching the SDK.
        /// </summary>
        public override string Playback(System.Collections.Specialized.NameValueCollection queryString)
        {
            string cameraid      = queryString["camid"] ?? queryString["cameraid"];
            string startTime     = queryString["starttime"];
            string endTime       = queryString["endtime"];
            string recordType    = queryString["recordType"];

            // endTime and recordType may be absent; without endTime five minutes are played.
            if(cameraid != null && startTime != null)
                return Playback(cameraid, startTime, endTime, recordType, StreamingMediaType.RAW);

            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);


        }

        
        /// <summary>
        /// Starts a time-range playback, starts a TCP server on a free port to carry its data, and
        /// returns JSON that points at that port. The streaming id adds the current Unix
        /// milliseconds, so each request gets a new key.
        /// </summary>
        public string Playback(string cameraIdentifier, string startTime, string endTime, string recordType, StreamingMediaType streamingMediaType)
        {
            string streamingId = $"PlyBck_{deviceId}_{cameraIdentifier}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            // Stop any existing playback session for the camera
            var existingPlaybackKeys = playIdsMap.Keys
                .Where(key => key.StartsWith($"PlyBck_{deviceId}_{cameraIdentifier}_"))
                .ToList();

            if (existingPlaybackKeys.Any())
            {
                foreach(string keys in existingPlaybackKeys)
                {
                    StopRealPlayBck(keys);
                }
            }
            else
            {
                Console.WriteLine("No plybck for camera to stop...");
            }


            // Timestamps are Unix milliseconds, so the start is pulled back by 13 seconds. For
            // example, 1700000000000 becomes 1699999987000. A start that fails to parse becomes
            // 0, which gives 1970-01-01, or 1969 after the offset; a missing or unparsable end
            // time plays five minutes from the requested start.
            double epoch_StartTime = AdjustTimestamp(startTime, -13000);
            double epoch_EndTime = double.TryParse(endTime, out _) ? AdjustTimestamp(endTime) : AdjustTimestamp(startTime, 5 * 60 * 1000);

            // Convert Unix timestamps to DateTime and adjust time zones.
            DateTime st = TimestampToDateTime(epoch_StartTime);
            // Both times are converted to local wall-clock time before they are packed into the
            // SDK time structures.
            DateTime et = TimestampToDateTime(epoch_EndTime);

            NetSDKCS.NET_IN_PLAY_BACK_BY_TIME_INFO m_stPlayBackInfo = new NetSDKCS.NET_IN_PLAY_BACK_BY_TIME_INFO();
            NetSDKCS.NET_OUT_PLAY_BACK_BY_TIME_INFO m_stPlayBackInfo_out = new NetSDKCS.NET_OUT_PLAY_BACK_BY_TIME_INFO();


            m_stPlayBackInfo.stStartTime = NetSDKCS.NET_TIME.FromDateTime(st);
            m_stPlayBackInfo.stStopTime = NetSDKCS.NET_TIME.FromDateTime(et);
            m_stPlayBackInfo.hWnd = IntPtr.Zero;
            m_stPlayBackInfo.fDownLoadDataCallBack = m_fDataCallBack;
            Console.WriteLine($"_LoginID :: {_LoginID.ToString()}");

            // Start playback by time
            IntPtr realHandle = NetSDKCS.NETClient.PlayBackByTime(_LoginID, Convert.ToInt32(cameraIdentifier) - 1, m_stPlayBackInfo, ref m_stPlayBackInfo_out);

            if (IntPtr.Zero == realHandle)
            {
                iLastErr = NetSDKCS.DHNetSDK.CLIENT_GetLastError();
                return ConstructErrorResponse(-1, "Playback Streaming request failed", iLastErr);
            }
            // The handle is registered before the port entry exists. Data that arrives in between
            // finds no port details and is dropped by the callback.
            UpdatePlayIdWithUniqueValue(streamingId, realHandle);

            int port = PortHelper.GetAvailablePort();


            TCPHelper tcpHelper = new TCPHelper(false, true, 60000);
            // The handler captures this request's streamingId, so it only reacts to the disconnect
            // of its own session. It then stops the SDK playback and removes the port entry.
            tcpHelper.OnClientDisconnected += (disconnectedCamId) =>
            {
                
                if (disconnectedCamId == streamingId)
                {
                    StopRealPlayBck(streamingId);
                    
                    portDetailsMap.TryRemove(streamingId, out PortDetails portInfo);

                    

                    Logger.Log("Stopped Playback for " + streamingId + " due to client disconnect.");
                }
            };
            tcpHelper.StartTcpServer(port);


            // Create port details
            var portDetails = new PortDetails(
                true,
                null,
                cameraIdentifier,
                streamingMediaType,
                false,
                tcpHelper,
                new IPEndPoint(IPAddress.Parse("192.168.1.100"), 5000),
                null,
                port
            );

            // Written after the server has started. From here on, the callback can forward this
            // session's data.
            portDetailsMap[streamingId] = portDetails;

            return CreateSuccessResponse(port, cameraIdentifier, streamingId, streamingMediaType);
        }

        /// <summary>
        /// Does the same work as the live callback for playback handles. It returns 0 on every
        /// path, including after an exception, which is logged.
        /// </summary>
        private int PlaybackDataCallBack(IntPtr lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr dwUser)
        {
            try
            {
                if (dwBufSize <= 0 || pBuffer == IntPtr.Zero)
                {
                    return 0;
                }

                // Resolve streamingId
                string camIdentifier = playIdsMap.FirstOrDefault(x => x.Value == lRealHandle).Key;

                if (string.IsNullOrEmpty(camIdentifier))
                    return 0;

                byte[] managedBuffer = new byte[dwBufSize];
                Marshal.Copy(pBuffer, managedBuffer, 0, (int)dwBufSize);

                Console.WriteLine($"Playback Data Received: Type={dwDataType}, Size={dwBufSize}");

                if (portDetailsMap.TryGetValue(camIdentifier, out PortDetails portDetails))
                {
                    portDetails.TCPHelper.SendFrameToClients(managedBuffer, 0, managedBuffer.Length, false, camIdentifier);
                }

                
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in PlaybackDataCallBack: {ex}");
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Stops a playback session through PlayBackControl rather than StopRealPlay. Like the live
        /// stop, it removes the key only when the SDK reports success.
        /// </summary>
        public void StopRealPlayBck(string camIdentifier)
        {
            try
            {
                lock (playIdsMap)
                {
                    if (playIdsMap.TryGetValue(camIdentifier, out IntPtr realHandle))
                    {
                        if (NetSDKCS.NETClient.PlayBackControl(realHandle, NetSDKCS.PlayBackType.Stop))
                        {
                            Logger.Log($"Stopped StopRealPlayBck for device {camIdentifier}");

                            playIdsMap.TryRemove(camIdentifier, out _); // Remove after stopping
                        }
                        else
                        {
                            Logger.Log($"Failed to stop StopRealPlayBck for device {camIdentifier}. Error code: {NetSDKCS.NETClient.GetLastError()}");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in StopRealPlay for {camIdentifier}: {ex}");
            }
        }


        /// <summary>
        /// A string that fails to parse leaves the value at 0, so "abc" with an offset of -13000
        /// yields -13000.
        /// </summary>
        private static double AdjustTimestamp(string timestamp, double offset = 0)
        {
            double.TryParse(timestamp, out double unixTimestamp);
            return unixTimestamp + offset;
        }

        /// <summary>
        /// Treats the value as milliseconds since the Unix epoch in UTC. For example, 86400000
        /// gives 1970-01-02 00:00 UTC, which is then shifted to the machine's local zone.
        /// </summary>
        private static DateTime TimestampToDateTime(double timestamp)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddMilliseconds(timestamp);

            return dateTime.ToLocalTime(); // Adjusting for the local time zone.
        }



        /// <summary>
        /// Keeps each handle under exactly one key, because the callbacks find the key by scanning
        /// for the handle value. If the SDK hands back a handle value still held by an older key,
        /// that key is dropped without a stop call, since the value now belongs to the new session,
        /// and its TCP clients are closed before the new key takes the handle.
        /// </summary>
        public void UpdatePlayIdWithUniqueValue(string streamingId, IntPtr newRealHandle)
        {
            // Taken so that the scan, the removal of the old key and the write of the new key
            // cannot interleave with the stop methods.
            lock (playIdsMap)
            {
                var existingKey = playIdsMap.FirstOrDefault(kv => kv.Value == newRealHandle).Key;
                if (existingKey != null)
                {
                    // The handle value now belongs to the new session, so the old key is only
                    // removed; a stop call here would end the session just opened.
                    playIdsMap.TryRemove(existingKey, out _);

                    // Closing and disposing each client, then clearing the list, leaves the old
                    // session's TCP server with no connected clients.
                    portDetailsMap[existingKey].TCPHelper._clients.ForEach(client =>
                    {
                        client.Close();
                        client.Dispose();
                    });
                    portDetailsMap[existingKey].TCPHelper._clients.Clear();
                }
                playIdsMap[streamingId] = newRealHandle;
            }
        }


        #region Utility

        /// <summary>
        /// pid and uid both carry the streaming id. url points at the control WebSocket on the base
        /// server's port, url_media gives the raw TCP port for this session, and url_announce
        /// carries the device, camera and streaming ids as query parameters.
        /// </summary>
        private string CreateSuccessResponse(int port, string cameraIdentifier, string streamingid, StreamingMediaType streamingMediaType)
        {
            var jsonElem = new
            {
                error = 0,
                pid = streamingid,
                processid = currentProcess.Id,
                uid = streamingid,
                url = $"ws://localhost:{BaseServer.port}/controls",
                expireMs = port,
                url_media = $"tcp://127.0.0.1:{port}",
                type = streamingMediaType.ToString(),
                url_announce = $"ws://localhost:{BaseServer.port}/streaming?id={deviceId}&camera={cameraIdentifier}&streamingid={streamingid}"
            };

            return JsonConvert.SerializeObject(jsonElem);
        }

        /// <summary>
        /// errorCodeDetail defaults to 0 when the caller has no SDK error code.
        /// </summary>
        private string ConstructErrorResponse(int errorCode, string errorMessage, uint errorCodeDetail = 0)
        {
            var jsonElem = new
            {
                error = errorCode,
                message = errorMessage,
                error_code = errorCodeDetail
            };
            return JsonConvert.SerializeObject(jsonElem);
        }
        #endregion
        /// <summary>
        /// Returns the text between the first and second underscores, so "a_b_c" yields "b". An id
        /// without any underscore is returned unchanged. The method reports true on every path that
        /// returns.
        /// </summary>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {

            if (streamingID.Contains("_"))
            {
                int firstUnderscore = streamingID.IndexOf('_');
                int secondUnderscore = streamingID.IndexOf('_', firstUnderscore + 1);

                // Extract the substring between the first and the second underscore
                string camIdSubstring = streamingID.Substring(firstUnderscore + 1, secondUnderscore - firstUnderscore - 1);

                camid = camIdSubstring;
            }
            else
            {
                camid = streamingID;
            }


            return true;
        }
    }
}
