/*
 * Bridges a networked video device's native SDK to the proxy's streaming queues. Connect logs in
 * and Disconnect logs out; LiveStream and Playback open a stream whose raw packets arrive in
 * RealDataCallBack or PlayDataCallBack. On the first system-header packet, those callbacks
 * allocate a PlayCtrl decoding port and then feed each later packet into it. Decoded YV12 frames
 * come back through DecCallbackFUN, which turns them into base64 JPEG JSON and enqueues them on
 * the camera's queue in streamingQueues. Two 32-entry tables link the steps: handleList maps a
 * camera channel to its stream handle, and portList maps that handle to its decoding port. Connect
 * must run first, because the calls that open streams or talk use the login id it stores.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WebSocketSharp;

namespace proxyServer {
    /// <summary>
    /// Device implementation built on the CHCNetSDK and PlayCtrl wrappers. Session state is kept in
    /// single instance fields, so one instance serves one device login.
    /// </summary>
    public class hikvision : Device {
        // global variables
        private int m_lUserID = -1;
        /// <summary>
        /// Handle of the most recently opened live or playback stream; the handle for each camera
        /// is kept in handleList.
        /// </summary>
        private int m_lRealHandle = -1;
        /// <summary>
        /// Last SDK or PlayCtrl error code, overwritten by each failing call; only the stream-open
        /// failure paths return it to the caller.
        /// </summary>
        private uint iLastErr = 0;
        /// <summary>
        /// Set from NET_DVR_Init in Connect so that Disconnect knows whether NET_DVR_Cleanup is
        /// needed.
        /// </summary>
        private bool m_bInitSDK = false;
        private IntPtr m_LoginID = IntPtr.Zero;
        private IntPtr m_TalkID = IntPtr.Zero;
        private IntPtr realLoadPicturHandle = IntPtr.Zero;
        /// <summary>
        /// Port that LiveControl stops and frees; the ports opened by the data callbacks are
        /// recorded in portList instead.
        /// </summary>
        private int m_lPort = -1;
        /// <summary>
        /// True while a voice talk session is open; AudioAnnoucementControl accepts only a start
        /// while this is false and a stop while it is true.
        /// </summary>
        private bool m_bTalk = false;
        /// <summary>
        /// Handle from NET_DVR_StartVoiceCom_V30, passed to NET_DVR_StopVoiceCom when talk ends.
        /// </summary>
        private int lVoiceComHandle = -1;
        private IntPtr m_ptrPlaybackHandle;

        private const int ALARM_START = 1;
        private const int ALARM_STOP = 0;
        private const int ListViewCount = 100;
        /// <summary>
        /// Text of the last PlayCtrl failure, replaced on every error.
        /// </summary>
        private string str;
        private const int SendAudio = 0;
        private const int ReviceAudio = 1;
        /// <summary>
        /// Delegates handed to native code are stored in fields so they stay reachable by the
        /// garbage collector for as long as the SDK may call them.
        /// </summary>
        private CHCNetSDK.REALDATACALLBACK RealData = null;
        private CHCNetSDK.PLAYDATACALLBACK playbackData = null;
        /// <summary>
        /// One decode delegate, created on first use and registered on every port.
        /// </summary>
        private PlayCtrl.DECCBFUN m_fDisplayFun = null;
        /// <summary>
        /// Indexed by camera channel number, so channels must be 0 to 31; each slot holds that
        /// camera's stream handle, or -1 when none is open.
        /// </summary>
        private int[] handleList = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// Indexed by stream handle, not by camera; each slot holds the PlayCtrl port decoding that
        /// stream, or -1 until its system header has been processed.
        /// </summary>
        private int[] portList = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        public hikvision(NameValueCollection collection) : base(collection) { }

        /// <summary>
        /// Converts one queued YV12 frame into JSON of the form {buffer, timestamp}, where buffer
        /// is the frame re-encoded as a base64 JPEG. The pixels are first reordered to NV21, then
        /// converted to an RGB bitmap and saved as JPEG in memory. Any exception yields an empty
        /// string, so callers get "" instead of an error.
        /// </summary>
        public static string GetBase64FromDorderixRawBuffer(FrameContents fc) {
            string sB64 = "";
            try {
                byte[] newBuff = new byte[fc.nSize];
                // The result of YV12toNV21 replaces the freshly sized array; the frame's width and
                // height drive both conversions.
                newBuff = StreamingUtils.YV12toNV21(fc.pBuf, newBuff, fc.nWidth, fc.nHeight);
                string bufferString;
                using (Bitmap bmp = StreamingUtils.ConvertYUV2RGB(newBuff, fc.nWidth, fc.nHeight))
                using (MemoryStream ms = new MemoryStream()) {
                    bmp.Save(ms, ImageFormat.Jpeg);
                    bufferString = Convert.ToBase64String(ms.ToArray());
                }
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.buffer = bufferString;
                // The timestamp is always sent as 0; the frame's capture time is not copied here.
                retObj.timestamp = 0;
                sB64 = JsonConvert.SerializeObject(retObj);
            } catch (Exception) { }
            return sB64;
        }

        /// <summary>
        /// Initialises the SDK and logs in with the configured address, SDK port and credentials.
        /// The same JSON result is both returned and posted to callbackUrl. On success, accountId
        /// carries the login id.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "") {
            // init SDK
            m_bInitSDK = CHCNetSDK.NET_DVR_Init();

            // login to device
            CHCNetSDK.NET_DVR_DEVICEINFO_V30 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V30();
            // int.Parse throws if deviceSDKPort is not numeric, and in that case no callback is
            // posted. The address and credentials are trimmed of surrounding whitespace.
            m_lUserID = CHCNetSDK.NET_DVR_Login_V30(deviceIP.Trim(), int.Parse(deviceSDKPort), deviceUser.Trim(), devicePassword.Trim(), ref DeviceInfo);

            if (m_lUserID < 0) {
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.error = "true";
                retObj.message = "Connection failed:" + CHCNetSDK.NET_DVR_GetLastError();
                retObj.DeviceID = deviceId;
                status = false;
                string serializedReturn = JsonConvert.SerializeObject(retObj);
                // The post is started and not awaited, so the method returns without waiting for
                // the callback request to complete.
                _ = PostMessage.SendPost(callbackUrl, serializedReturn);
                deviceConnectionState = false;
                return serializedReturn;
            } else {
                status = true;
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.error = "false";
                retObj.message = "Device connected";
                retObj.DeviceID = deviceId;
                retObj.accountId = m_lUserID;
                string serializedReturn = JsonConvert.SerializeObject(retObj);
                _ = PostMessage.SendPost(callbackUrl, serializedReturn);
                Console.WriteLine("Connected");
                deviceConnectionState = true;
                return serializedReturn;
            }
        }

        /// <summary>
        /// Logs out only if a login is held, and status reports whether that happened. The SDK is
        /// then cleaned up if Connect initialised it, and an empty string is returned either way.
        /// </summary>
        public override string Disconnect(ref bool status) {
            status = false;
            if (m_lUserID >= 0) {
                _ = CHCNetSDK.NET_DVR_Logout(m_lUserID);
                m_lUserID = -1;
                status = true;
            }

            if (m_bInitSDK == true) {
                _ = CHCNetSDK.NET_DVR_Cleanup();
                m_bInitSDK = false;
            }
            deviceConnectionState = false;
            return "";
        }

        /// <summary>
        /// Starts or stops a live preview for one camera channel, keyed by the numeric
        /// cameraIdentifier. With play false, the stream handle and decoding port are released and
        /// the camera's queue is dropped; the call always answers errorCode 0, even when individual
        /// stop calls fail.
        /// </summary>
        public override string LiveStream(string cameraIdentifier, bool play, ref bool status) {
            int c = int.Parse(cameraIdentifier);
            // h is -1 when the camera has no stream, in which case p also stays -1.
            int h = handleList[c];
            int p = -1;
            if (h >= 0) {
                p = portList[h];
            }

            // Stop path: each release call's failure only records an error code, so a camera with
            // no stream still reaches the table reset and the "ok" reply.
            if (play == false) {
                if (!CHCNetSDK.NET_DVR_StopRealPlay(h)) {
                    iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                }
                if (!PlayCtrl.PlayM4_Stop(p)) {
                    iLastErr = PlayCtrl.PlayM4_GetLastError(p);
                    str = "PlayM4_Stop failed, error code= " + iLastErr;
                }

                if (!PlayCtrl.PlayM4_CloseStream(p)) {
                    iLastErr = PlayCtrl.PlayM4_GetLastError(p);
                    str = "PlayM4_CloseStream failed, error code= " + iLastErr;
                }

                if (!PlayCtrl.PlayM4_FreePort(p)) {
                    iLastErr = PlayCtrl.PlayM4_GetLastError(p);
                    str = "PlayM4_FreePort failed, error code= " + iLastErr;
                }
                // Resetting both tables lets a later decode callback for this port find no camera,
                // so its frames are no longer queued.
                if (h >= 0) {
                    portList[h] = -1;
                }
                handleList[c] = -1;
                ((Queue)streamingQueues[cameraIdentifier])?.Clear();
                streamingQueues.Remove(cameraIdentifier);
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.errorCode = 0;
                retObj.message = "ok";
                return JsonConvert.SerializeObject(retObj);
            }

            if (c > -1) {
                // If the camera already has a stream handle, the existing connection details are
                // returned and no new stream is opened.
                if (h != -1) {
                    dynamic retObj = new System.Dynamic.ExpandoObject();
                    retObj.port = cameraIdentifier;
                    retObj.pid = currentProcess.Id;
                    return JsonConvert.SerializeObject(retObj);
                }

                // The preview is requested without a window (decoding happens in PlayCtrl
                // instead), on the substream over TCP, with 15 display buffers.
                CHCNetSDK.NET_DVR_PREVIEWINFO lpPreviewInfo = new CHCNetSDK.NET_DVR_PREVIEWINFO();
                lpPreviewInfo.hPlayWnd = IntPtr.Zero;
                lpPreviewInfo.lChannel = c;
                lpPreviewInfo.dwStreamType = 1;  // substream
                lpPreviewInfo.dwLinkMode = 0;  // TCP
                lpPreviewInfo.bBlocked = true;
                lpPreviewInfo.dwDisplayBufNum = 15;
                // Clears the shared queue field that GetByteFrame reads, not the per-camera queue.
                queue.Clear();
                if (RealData == null) {
                    RealData = new CHCNetSDK.REALDATACALLBACK(RealDataCallBack);
                }

                // Packets for this stream arrive in RealDataCallBack, whose lRealHandle argument
                // is this handle and indexes portList.
                m_lRealHandle = CHCNetSDK.NET_DVR_RealPlay_V40(m_lUserID, ref lpPreviewInfo, RealData, IntPtr.Zero);
                if (m_lRealHandle < 0) {
                    iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                    dynamic retError = new System.Dynamic.ExpandoObject();
                    retError.errorCode = -1;
                    retError.errorMessage = "Streaming request failed";
                    retError.ErrorCode = iLastErr;
                    return JsonConvert.SerializeObject(retError);
                }
                // The camera's queue is created only after the SDK accepts the stream, so a failed
                // request leaves no queue behind.
                streamingQueues.Add(cameraIdentifier, Queue.Synchronized(new Queue()));
                handleList[c] = m_lRealHandle;
                dynamic retObj1 = new System.Dynamic.ExpandoObject();
                retObj1.port = cameraIdentifier;
                retObj1.pid = currentProcess.Id;
                // For camera "3", the URL ends in camera=3&streamingid=3, and port in the reply is
                // also "3", not a network port.
                retObj1.socketUrl = "ws://localhost:" + BaseServer.port + "/" + "streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + cameraIdentifier;
                return JsonConvert.SerializeObject(retObj1);
            } else {
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.errorCode = -1;
                retObj.errorMessage = "Invalid command";
                retObj.DeviceID = deviceId;
                string serializedReturn = JsonConvert.SerializeObject(retObj);
                return serializedReturn;
            }
        }

        /// <summary>
        /// Stops the stream held in m_lRealHandle and the port in m_lPort, then resets both to -1
        /// and returns an empty string. The camera number is parsed, so a non-numeric identifier
        /// throws before anything stops.
        /// </summary>
        public override string LiveControl(string liveId, string cameraIdentifier, int flag, string options, ref bool status) {
            int c = int.Parse(cameraIdentifier);

            // first clear queues
            queue.Clear();
            if (!CHCNetSDK.NET_DVR_StopRealPlay(m_lRealHandle)) {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
            }

            if (!PlayCtrl.PlayM4_Stop(m_lPort)) {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_Stop failed, error code= " + iLastErr;
            }

            if (!PlayCtrl.PlayM4_CloseStream(m_lPort)) {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_CloseStream failed, error code= " + iLastErr;
            }

            if (!PlayCtrl.PlayM4_FreePort(m_lPort)) {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_FreePort failed, error code= " + iLastErr;
            }
            m_lPort = -1;
            m_lRealHandle = -1;
            return "";
        }

        /// <summary>
        /// Copies the calendar fields of t into the SDK time struct with no time-zone change, so
        /// callers must pass the local time they want the device to use.
        /// </summary>
        private static CHCNetSDK.NET_DVR_TIME ToSdkTime(DateTime t) {
            CHCNetSDK.NET_DVR_TIME sdkTime = new CHCNetSDK.NET_DVR_TIME();
            sdkTime.dwYear = (uint)t.Year;
            sdkTime.dwMonth = (uint)t.Month;
            sdkTime.dwDay = (uint)t.Day;
            sdkTime.dwHour = (uint)t.Hour;
            sdkTime.dwMinute = (uint)t.Minute;
            sdkTime.dwSecond = (uint)t.Second;
            return sdkTime;
        }

        /// <summary>
        /// Starts time-based playback for one camera channel and returns the same reply shape as
        /// LiveStream. Any earlier stream on that camera is stopped first. The three SDK steps —
        /// open by time, send PLAYSTART, register the data callback — run in order, and the first
        /// failure returns an error JSON.
        /// </summary>
        public override string Playback(string cameraIdentifier, string startTime, string endTime, ref bool status) {
            int c = int.Parse(cameraIdentifier);
            int h = handleList[c];
            int p = -1;
            if (h >= 0) {
                p = portList[h];
            }

            // Runs even when h is -1; the failure is only recorded in iLastErr.
            if (!CHCNetSDK.NET_DVR_StopPlayBack(h)) {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
            }

            CHCNetSDK.NET_DVR_VOD_PARA struVodPara = new CHCNetSDK.NET_DVR_VOD_PARA();
            struVodPara.dwSize = (uint)Marshal.SizeOf(struVodPara);
            struVodPara.struIDInfo.dwChannel = (uint)c;
            struVodPara.hWnd = IntPtr.Zero;
            // starttime and endtime are Unix milliseconds; without an endtime five minutes are played.
            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(startTime)).LocalDateTime;
            // For example, a start that converts to 10:00:00 local time with no endTime gives an
            // end of 10:05:00.
            DateTime end = string.IsNullOrEmpty(endTime) ? start.AddMinutes(5) : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(endTime)).LocalDateTime;
            struVodPara.struBeginTime = ToSdkTime(start);
            struVodPara.struEndTime = ToSdkTime(end);
            // The returned handle is the one passed to PlayDataCallBack as lPlayHandle, so it also
            // indexes portList.
            m_lRealHandle = CHCNetSDK.NET_DVR_PlayBackByTime_V40(m_lUserID, ref struVodPara);
            if (m_lRealHandle < 0) {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();

                dynamic retError = new System.Dynamic.ExpandoObject();
                retError.errorCode = -1;
                retError.errorMessage = "Streaming request failed";
                retError.ErrorCode = iLastErr;
                return JsonConvert.SerializeObject(retError);
            } else {
                uint iOutValue = 0;
                // NET_DVR_PLAYSTART begins the transfer; until then no playback data flows.
                if (!CHCNetSDK.NET_DVR_PlayBackControl_V40(m_lRealHandle, CHCNetSDK.NET_DVR_PLAYSTART, IntPtr.Zero, 0, IntPtr.Zero, ref iOutValue)) {
                    iLastErr = CHCNetSDK.NET_DVR_GetLastError();

                    dynamic retError = new System.Dynamic.ExpandoObject();
                    retError.errorCode = -1;
                    retError.errorMessage = "Streaming request failed";
                    retError.ErrorCode = iLastErr;
                    return JsonConvert.SerializeObject(retError);
                }

                // A new delegate replaces the previous one on each call and is kept in a field
                // while the SDK uses it.
                playbackData = new CHCNetSDK.PLAYDATACALLBACK(PlayDataCallBack);
                if (!CHCNetSDK.NET_DVR_SetPlayDataCallBack(m_lRealHandle, playbackData, 0)) {
                    iLastErr = CHCNetSDK.NET_DVR_GetLastError();

                    dynamic retError = new System.Dynamic.ExpandoObject();
                    retError.errorCode = -1;
                    retError.errorMessage = "Streaming request failed";
                    retError.ErrorCode = iLastErr;
                    return JsonConvert.SerializeObject(retError);
                }

                // Assigning through the indexer replaces any queue already held for this camera.
                streamingQueues[cameraIdentifier] = Queue.Synchronized(new Queue());

                handleList[c] = m_lRealHandle;
                dynamic retObj1 = new System.Dynamic.ExpandoObject();
                retObj1.port = cameraIdentifier;
                retObj1.pid = currentProcess.Id;
                retObj1.socketUrl = "ws://localhost:" + BaseServer.port + "/" + "streaming?id=" + deviceId + "&camera=" + cameraIdentifier + "&streamingid=" + cameraIdentifier;

                return JsonConvert.SerializeObject(retObj1);
            }
        }

        /// <summary>
        /// Opens or closes a voice talk session on the given channel. Only two transitions are
        /// valid: start while idle, or stop while talking. Any other combination, such as a second
        /// start, returns "Invalid command" and leaves the session unchanged.
        /// </summary>
        public override string AudioAnnoucementControl(string cameraIdentifier, bool state, ref bool status) {
            int devInd = int.Parse(cameraIdentifier);

            // If the start fails, m_bTalk stays false, so the caller can retry.
            if (m_bTalk == false && state != false) {
                // start voice talk
                lVoiceComHandle = CHCNetSDK.NET_DVR_StartVoiceCom_V30(m_lUserID, (uint)devInd, true, null, IntPtr.Zero);
                if (lVoiceComHandle < 0) {
                    dynamic retError = new System.Dynamic.ExpandoObject();
                    retError.errorCode = -1;
                    retError.errorMessage = "Audio Init failed. error code: " + CHCNetSDK.NET_DVR_GetLastError();
                    retError.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(retError);
                }
                m_bTalk = true;
            } else if (m_bTalk == true && state == false) {
                if (!CHCNetSDK.NET_DVR_StopVoiceCom(lVoiceComHandle)) {
                    dynamic retError = new System.Dynamic.ExpandoObject();
                    retError.errorCode = -1;
                    retError.errorMessage = "Audio Stop failed. error code: " + CHCNetSDK.NET_DVR_GetLastError();
                    retError.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(retError);
                }
                m_bTalk = false;
            } else {
                dynamic retObj = new System.Dynamic.ExpandoObject();
                retObj.errorCode = -1;
                retObj.errorMessage = "Invalid command";
                retObj.DeviceID = deviceId;
                return JsonConvert.SerializeObject(retObj);
            }
            dynamic ret = new System.Dynamic.ExpandoObject();
            ret.errorCode = 0;
            ret.message = "ok";
            return JsonConvert.SerializeObject(ret);
        }

        /// <summary>
        /// Dequeues one frame from the shared queue field and returns null when that queue is
        /// missing or empty.
        /// </summary>
        public override FrameContents GetByteFrame() {
            if (queue != null) {
                int queueCount = queue.Count;
                if (queueCount > 0) {
                    FrameContents item = (FrameContents)queue.Dequeue();
                    // queueSize is the count before this dequeue; with 3 frames waiting, the
                    // returned frame carries 3 and 2 remain.
                    item.queueSize = queueCount;
                    return item;
                } else {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Decode callback for every port. The PlayCtrl port is mapped back to a camera by two
        /// reverse lookups: first port to stream handle in portList, then handle to camera in
        /// handleList. Matching YV12 frames are converted and enqueued on that camera's queue. If
        /// either lookup fails, the frame is dropped; if several slots match, the last one wins.
        /// </summary>
        private void DecCallbackFUN(int nPort, IntPtr pBuf, int nSize, ref PlayCtrl.FRAME_INFO pFrameInfo, int nReserved1, int nReserved2) {
            int realIdx = -1;
            int key = -1;
            for (int i = 0; i < portList.Length; ++i) {
                if (portList[i] == nPort) {
                    realIdx = i;
                }
            }

            // For example, if camera 2 holds handle 0 and portList[0] is 5, a frame from port 5
            // gives realIdx 0, key 2, and queue "2".
            if (realIdx != -1) {
                for (int i = 0; i < handleList.Length; i++) {
                    if (handleList[i] == realIdx) {
                        key = i;
                    }
                }
            }


            if (key != -1) {
                Queue cameraQueue = (Queue)streamingQueues[key.ToString()];

                // A missing queue is recreated, so frames decoded for a still-mapped camera are
                // not lost.
                if (cameraQueue == null) {
                    cameraQueue = Queue.Synchronized(new Queue());
                    streamingQueues[key.ToString()] = cameraQueue;
                }

                // Only YV12 frames are queued, because GetBase64FromDorderixRawBuffer expects that
                // layout. The native buffer is copied because pBuf is only valid during this
                // callback.
                if (pFrameInfo.nType == PlayCtrl.T_YV12) {
                    try {
                        byte[] byteBuff = new byte[nSize];
                        Marshal.Copy(pBuf, byteBuff, 0, nSize);

                        // Frames are queued only while the shared queue field exists, even though
                        // they go into the camera's own queue.
                        if (queue != null) {
                            DateTime currentTimestamp = DateTime.Now;

                            FrameContents fc = new FrameContents(byteBuff, nSize, pFrameInfo.nHeight, pFrameInfo.nWidth, pFrameInfo.nFrameRate, pFrameInfo.dwFrameNum, currentTimestamp);
                            // The JPEG conversion runs on the decoder's callback thread, so its
                            // cost delays the next decoded frame.
                            fc.base64Image = GetBase64FromDorderixRawBuffer(fc);

                            if (cameraQueue != null) {
                                cameraQueue.Enqueue(fc);
                            }
                        }
                    } catch (Exception) {
                    }
                }
            }
        }


        /// <summary>
        /// Receives raw live-stream packets for a handle from NET_DVR_RealPlay_V40. The first
        /// system header sets up a decoding port, and every later packet with data is pushed into
        /// that port for decoding.
        /// </summary>
        public void RealDataCallBack(Int32 lRealHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, IntPtr pUser) {
            int realPort = portList[lRealHandle];
            switch (dwDataType) {
                case CHCNetSDK.NET_DVR_SYSHEAD:    //system header
                    // Only a header that arrives before a port exists opens one, so repeated
                    // headers do not allocate a second port.
                    if (dwBufSize > 0 && realPort < 0) {
                        if (!PlayCtrl.PlayM4_GetPort(ref realPort)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_GetPort failed, error code= " + iLastErr;
                            return;
                        }
                        // The port is recorded before the stream is opened so that stream-data
                        // packets for this handle can find it.
                        portList[lRealHandle] = realPort;
                        if (!PlayCtrl.PlayM4_SetStreamOpenMode(realPort, PlayCtrl.STREAME_REALTIME)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "Set STREAME_REALTIME mode failed, error code= " + iLastErr;
                        }

                        // The last argument is the decoder's source buffer size, 2 * 1024 * 1024 =
                        // 2,097,152 bytes.
                        if (!PlayCtrl.PlayM4_OpenStream(realPort, pBuffer, dwBufSize, 2 * 1024 * 1024)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_OpenStream failed, error code= " + iLastErr;
                            return;
                        }

                        // 15 display buffers, the same count requested in the preview settings.
                        if (!PlayCtrl.PlayM4_SetDisplayBuf(realPort, 15)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_SetDisplayBuf failed, error code= " + iLastErr;
                        }

                        if (!PlayCtrl.PlayM4_SetOverlayMode(realPort, 0, 0)) {  //play off screen //0Surface off screen mode, 1GDI off screen mode
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_SetOverlayMode failed, error code= " + iLastErr;
                        }

                        if (m_fDisplayFun == null) {
                            m_fDisplayFun = new PlayCtrl.DECCBFUN(DecCallbackFUN);
                        }
                        // Decoded frames for this port are delivered to DecCallbackFUN.
                        PlayCtrl.PlayM4_SetDecCallBackEx(realPort, m_fDisplayFun, IntPtr.Zero, 0);


                        // Playback starts without a window, so output is available only through
                        // the decode callback.
                        if (!PlayCtrl.PlayM4_Play(realPort, IntPtr.Zero)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_Play failed, error code= " + iLastErr;
                            return;
                        }
                    }
                    break;
                case CHCNetSDK.NET_DVR_STREAMDATA:   //码流数据
                    // Packets that arrive before a port exists are discarded.
                    if ((dwBufSize > 0) && (realPort != -1)) {
                        int i;
                        // InputData is retried while the decoder's buffer is full, with a 2 ms
                        // pause between attempts. After 999 failures (about 2 seconds of
                        // sleeping), the packet is dropped.
                        for (i = 0; i < 999; i++) {
                            if (PlayCtrl.PlayM4_InputData(realPort, pBuffer, (uint)dwBufSize)) {
                                break;
                            } else {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                        if (i >= 999) {
                            return;
                        }
                    }
                    break;
                default:   //其他数据
                    // Other data types are fed into the decoder the same way as stream data, with
                    // the same retry and drop.
                    if ((dwBufSize > 0) && (realPort != -1)) {
                        for (int i = 0; i < 999; i++) {
                            if (PlayCtrl.PlayM4_InputData(realPort, pBuffer, (uint)dwBufSize)) {
                                break;
                            } else {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Playback counterpart of RealDataCallBack. It handles headers and stream data the same
        /// way, but uses the handle from NET_DVR_PlayBackByTime_V40 as its index into portList.
        /// </summary>
        public void PlayDataCallBack(Int32 lPlayHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, UInt32 dwUser) {
            int realPort = portList[lPlayHandle];
            switch (dwDataType) {
                case CHCNetSDK.NET_DVR_SYSHEAD:    //system header
                    // As with live streams, only the first header seen while no port is recorded
                    // opens a decoding port.
                    if (dwBufSize > 0 && realPort < 0) {
                        if (!PlayCtrl.PlayM4_GetPort(ref realPort)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_GetPort failed, error code= " + iLastErr;
                            return;
                        }
                        portList[lPlayHandle] = realPort;
                        if (!PlayCtrl.PlayM4_SetStreamOpenMode(realPort, PlayCtrl.STREAME_REALTIME)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "Set STREAME_REALTIME mode failed, error code= " + iLastErr;
                        }

                        if (!PlayCtrl.PlayM4_OpenStream(realPort, pBuffer, dwBufSize, 2 * 1024 * 1024)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_OpenStream failed, error code= " + iLastErr;
                            return;
                        }

                        if (!PlayCtrl.PlayM4_SetDisplayBuf(realPort, 15)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_SetDisplayBuf failed, error code= " + iLastErr;
                        }

                        if (!PlayCtrl.PlayM4_SetOverlayMode(realPort, 0, 0)) {  //play off screen //0Surface off screen mode, 1GDI off screen mode
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_SetOverlayMode failed, error code= " + iLastErr;
                        }

                        // A single decode delegate is shared by every port and created only once.
                        if (m_fDisplayFun == null) {
                            m_fDisplayFun = new PlayCtrl.DECCBFUN(DecCallbackFUN);
                        }
                        PlayCtrl.PlayM4_SetDecCallBackEx(realPort, m_fDisplayFun, IntPtr.Zero, 0);


                        // m_ptrPlaybackHandle is passed as the play window; when it is
                        // IntPtr.Zero, output goes only to the decode callback.
                        if (!PlayCtrl.PlayM4_Play(realPort, m_ptrPlaybackHandle)) {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                            str = "PlayM4_Play failed, error code= " + iLastErr;
                            return;
                        }
                    }
                    break;
                case CHCNetSDK.NET_DVR_STREAMDATA:   //码流数据
                    // Each packet is retried up to 999 times, 2 ms apart, before it is dropped.
                    if ((dwBufSize > 0) && (realPort != -1)) {
                        int i;
                        for (i = 0; i < 999; i++) {
                            if (PlayCtrl.PlayM4_InputData(realPort, pBuffer, (uint)dwBufSize)) {
                                break;
                            } else {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                        if (i >= 999) {
                            return;
                        }
                    }
                    break;
                default:   //其他数据
                    // Other data types get the same retrying input without the dropped-packet
                    // early return.
                    if ((dwBufSize > 0) && (realPort != -1)) {
                        for (int i = 0; i < 999; i++) {
                            if (PlayCtrl.PlayM4_InputData(realPort, pBuffer, (uint)dwBufSize)) {
                                break;
                            } else {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(realPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }
                    break;
            }
        }
    }
}
