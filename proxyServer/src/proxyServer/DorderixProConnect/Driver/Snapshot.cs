/*
 * Captures a single still image from a camera, either by briefly opening a live preview and
 * waiting for one decoded frame, or by asking an active playback session for a JPEG. For a live
 * capture, InitLive starts a real-play stream and adds an entry to portList. The native stream
 * callback binds that entry to a decoder port, and the decode callback turns a frame into a
 * JSON-wrapped base64 JPEG and marks the entry done. InitLive polls that flag, stops the stream
 * and unwraps the base64 text, which GetLive turns into bytes. portList and m_handleMap are
 * static, shared by every instance, and read or changed only under mapLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using proxyServer.Common.DriverInterfaces;
using proxyServer.DorderixProConnect;
using proxyServer.DorderixProConnect.Models;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// Handles snapshot capture functionality for DorderixProConnect devices
    /// </summary>
    public class Snapshot : ISnapshot, IDisposable
    {
        /// <summary>
        /// Supplies the SDK manager, device ID, serial, encryption key and active playback sessions
        /// used by both capture paths.
        /// </summary>
        private readonly DorderixProConnectReceiver _owner;
        /// <summary>
        /// Set by Dispose; once true, GetLive and GetAtTime throw ObjectDisposedException before
        /// doing any work.
        /// </summary>
        private bool _disposed = false;
        private DorderixProConnectSDKManager _sdkManager;

        public Snapshot(DorderixProConnectReceiver owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Initializes the snapshot handler with SDK manager
        /// </summary>
        /// <param name="sdkManager">SDK manager instance</param>
        public void Initialize(DorderixProConnectSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Captures a live snapshot from the device
        /// </summary>
        /// <param name="cameraId">Camera identifier</param>
        /// <returns>JPEG image bytes or null if failed</returns>
        public byte[] GetLive(string cameraId)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Snapshot));

            try
            {
                var sdkManager = _owner.GetSDKManager();
                // A missing or disconnected SDK manager fails fast with null, before any stream is
                // opened.
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return null;
                }

                // Resolve channel index from camera ID
                int cameraIndex = int.Parse(cameraId);
                int channelIndex = sdkManager.ResolveChannel(cameraIndex);
                // ResolveChannel signals a camera index with no channel by returning a negative
                // value.
                if (channelIndex < 0)
                {
                    Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Error);
                    return null;
                }

                // The portList key joins device ID, camera ID and the current millisecond (0–999),
                // e.g. "dev1_3_457". InitLive returns base64 JPEG text on success, a short string
                // when no usable frame arrived, or null when no stream could be started.
                string snapShot = InitLive(_owner.DeviceId + "_" + cameraId + "_" + DateTime.Now.Millisecond.ToString(), _owner.DeviceSerial, channelIndex, _owner.EncryptionKey);
                // Real base64 JPEG text is far longer than 100 characters, so this check separates
                // it from the "No Image Available" placeholder and other short failure strings.
                if (!string.IsNullOrEmpty(snapShot) && snapShot.Length > 100)
                {
                    try
                    {
                        // Convert.FromBase64String throws FormatException on malformed text, which
                        // is caught just below so that a decode-specific message is logged.
                        byte[] imageData = Convert.FromBase64String(snapShot);
                        Logger.Log($"Snapshot captured successfully for camera {cameraId}, size: {imageData.Length}", LogType.Default);
                        return imageData;
                    }
                    catch (FormatException ex)
                    {
                        Logger.Log($"Failed to decode base64 snapshot data for camera {cameraId}: {ex.Message}", LogType.Error);
                        return null;
                    }
                }
                else
                {
                    Logger.Log($"Failed to capture snapshot for camera {cameraId}", LogType.Error);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, such as a FormatException or
                // OverflowException from int.Parse on a cameraId like "A1", and reports the
                // failure as null instead of throwing.
                Logger.Log($"Error capturing snapshot: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Takes a still from the camera's active playback session, and falls back to a live
        /// capture when no matching active session exists or the SDK returns an empty buffer.
        /// </summary>
        public byte[] GetAtTime(string cameraId, DateTime timestamp)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Snapshot));

            try
            {
                // Generate snapshot from active playback session
                var session = _owner?.GetActiveSessions(cameraId);
                // The session must belong to the same camera and still be active; otherwise the
                // method skips straight to the live fallback.
                if (session != null && session.CameraId == cameraId && session.IsActive)
                {
                    IntPtr buffer;
                    int size = 0;

                    // On success the SDK fills buffer with a native JPEG and sets size to its byte
                    // count. A failed call returns null directly, without trying the live
                    // fallback.
                    if (!GarleTia.ZaldaVo_PlayBackManualSnap(session.PlaybackHandle, PICTURE_TYPE.ZaldaVo_JPEG, out buffer, ref size))
                    {
                        Logger.Log($"Failed to capture snapshot from playback for camera {cameraId}, Error: {GarleTia.ZaldaVo_GetLastError()}", LogType.Error);
                        GarleTia.ZaldaVo_FreeBuf(buffer);
                        return null;
                    }

                    if (size > 0)
                    {
                        byte[] buff = new byte[size];
                        // The JPEG is copied into managed memory before the native buffer is
                        // released, because the pointer is invalid after ZaldaVo_FreeBuf.
                        Marshal.Copy(buffer, buff, 0, size);
                        GarleTia.ZaldaVo_FreeBuf(buffer);
                        Logger.Log($"Snapshot captured from playback successfully for camera {cameraId}, size: {size}", LogType.Default);
                        return buff;
                    }
                    else
                    {
                        // An empty result is released and then handled like a missing session, by
                        // capturing live.
                        GarleTia.ZaldaVo_FreeBuf(buffer);
                    }
                }

                Logger.Log($"No active playback session found for camera {cameraId}, using live snapshot", LogType.Default);
                return GetLive(cameraId); // Fallback to live snapshot
            }
            catch (Exception ex)
            {
                // Exceptions from the playback path are logged and turned into null; exceptions
                // raised inside the GetLive fallback are already handled there.
                Logger.Log($"Error capturing timestamped snapshot: {ex.Message}", LogType.Error);
                return null;
            }
        }


        /// <summary>
        /// Opens a temporary live preview on the given channel, waits for the decode callback to
        /// store a frame, then stops the preview. It returns the base64 JPEG taken from the frame's
        /// JSON wrapper, "No Image Available" when no frame arrived, or null when neither stream
        /// type could be started.
        /// </summary>
        private string InitLive(string camIdentifier, string szDevSerial, int iChannelNo, string strVoideKey)
        {
            ZaldaVo_PREVIEW_PARAM struPreview = new ZaldaVo_PREVIEW_PARAM();
            struPreview.hPlayWnd = IntPtr.Zero;  // 播放窗口，空则解码不显示
            struPreview.iStreamType = 1;         // 码流类型： 0-主码流，1-子码流，2-码流3，3-码流4，以此类推        
            // The static delegate is passed so that the native callback target stays reachable
            // while the preview runs.
            struPreview.pDataCallBack = fnPREVIEW_CB_Func; // 码流数据回调函数             
            struPreview.szSafeKey = strVoideKey; // 开启 RTSP 加密预览的视频校验码
            //GarleTia发起实时预览
            int previewHandle = GarleTia.ZaldaVo_StartRealPlay(szDevSerial, iChannelNo, ref struPreview, IntPtr.Zero);

            // Until a header arrives, the entry's hikproValue holds this real-play handle; the
            // stream callback later replaces it with a decoder port.
            if (previewHandle != -1)
            {
                lock (mapLock)
                {
                    // Dictionary.Add throws ArgumentException for a key that is already present,
                    // and GetLive's outer catch then turns that into null.
                    portList.Add(camIdentifier, new PortListDetails(previewHandle, null, false));
                }
            }
            else
            {
                // Falls back from the sub-stream (type 1) to the main stream (type 0) when the
                // first start fails.
                struPreview.iStreamType = 0;                  
                previewHandle = GarleTia.ZaldaVo_StartRealPlay(szDevSerial, iChannelNo, ref struPreview, IntPtr.Zero);
                if (previewHandle != -1)
                {
                    lock (mapLock)
                    {
                        portList.Add(camIdentifier, new PortListDetails(previewHandle, null, false));
                    }
                }
                else return null;
                
            }

            // retry counts down from 20 to 0 inclusive, so there are at most 21 checks with a 500
            // ms sleep after each, about 10.5 seconds in total. The loop exits early once
            // DecCallbackFUN sets IsResult.
            int retry = 20;
            while (retry >= 0)
            {
                lock (mapLock)
                {
                    if (portList[camIdentifier].IsResult)
                    {
                        break;
                    }
                }
                Thread.Sleep(500);
                retry--;
            }
            string snapShot;
            lock (mapLock)
            {
                // Image stays null if no frame was decoded. The 18-character placeholder is under
                // the 100-character threshold, so it is never parsed as JSON below.
                snapShot = portList[camIdentifier].Image != null ? portList[camIdentifier].Image : "No Image Available";
            }
            // 停止预览
            StopStreaming(camIdentifier);
            if (snapShot.Length > 100)
            {
                // Longer text is the JSON built by GetBase64FromDorderixRawBuffer, shaped like
                // {"buffer":"<base64>","timestamp":0}; only the buffer field is kept.
                snapShot = Newtonsoft.Json.Linq.JObject.Parse(snapShot)["buffer"].ToString();
            }
            return snapShot;
        }

        /// <summary>
        /// Native stream callback shared by all live captures. A header (type 0, subtype 1) takes a
        /// free decoder port, binds it to the real-play handle in m_handleMap and in the matching
        /// portList entry, then opens the port, hooks the decode callback and starts playing.
        /// Stream data (type 0, subtype 2) is fed into the port bound to its handle. Other message
        /// types are ignored, and exceptions are caught and written to the console so that none
        /// leave the callback.
        /// </summary>
        private static void fnPreviewCallBackToCallBack(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            try
            {
                IntPtr ptr = pUser;
                if (iType == 0 && 1 == iSubType) // 音视频流头数据
                {
                    // 解容器打开码流； 通知回调函数
                    // 等待几百毫秒让容器真正初始化完
                    Thread.Sleep(1000);
                    int nPort = -1;
                    // 获取播放库未使用的通道号
                    if (false == PlayCtrl.PlayM4_GetPort(ref nPort))
                    {
                        return;
                    }

                    else
                    {
                        lock (mapLock)
                        {
                            // A handle that is seen again replaces its old port mapping instead of
                            // making Add throw.
                            if (m_handleMap.Keys.Contains(iRealPlayHandle))
                            {
                                m_handleMap.Remove(iRealPlayHandle);
                            }
                            m_handleMap.Add(iRealPlayHandle, nPort);
                            // Finds the portList entry that still holds this real-play handle as
                            // hikproValue. After this step the entry holds the decoder port, and
                            // HasPort tells StopStreaming which meaning applies.
                            var key = portList.Where(x => x.Value.hikproValue == iRealPlayHandle).Select(x => x.Key).FirstOrDefault();
                            if (key != null)
                            {
                                portList[key].hikproValue = nPort;
                                portList[key].HasPort = true;
                            }
                        }
                    }

                    // Opening the stream needs header bytes; an empty header leaves the port
                    // mapped but never opened.
                    if (iLen > 0)
                    {
                        // 设置播放库显示模式
                        if (false == PlayCtrl.PlayM4_SetStreamOpenMode(nPort, 0))
                        {
                            return;
                        }

                        // 输入头部数据到播放库
                        if (false == PlayCtrl.PlayM4_OpenStream(nPort, pData, (uint)iLen, 1024 * 1024))
                        {
                            return;
                        }

                        // 设置显示模式
                        if (m_fDisplayFun == null)
                        {
                            // The decode delegate is kept in a static field so it stays reachable
                            // while the native library holds it. It is created once and reused for
                            // every port.
                            m_fDisplayFun = new PlayCtrl.DECCBFUN(DecCallbackFUN);
                        }

                        // DecCallbackFUN receives each decoded frame for this port, and that is
                        // where the snapshot image is produced.
                        PlayCtrl.PlayM4_SetDecCallBackEx(nPort, m_fDisplayFun, IntPtr.Zero, 0);

                        // 开始播放
                        if (false == PlayCtrl.PlayM4_Play(nPort, ptr))
                        {
                            return;
                        }
                    }
                }
                else if (iType == 0 && 2 == iSubType) // 流数据
                {
                    int dataPort = -1;
                    lock (mapLock)
                    {
                        if (m_handleMap.ContainsKey(iRealPlayHandle))
                        {
                            // Data that arrives before a header for this handle finds no port and
                            // is dropped.
                            dataPort = m_handleMap[iRealPlayHandle];
                        }
                    }
                    if (iLen > 0 && dataPort != -1)
                    {
                        // When a writer is registered for this handle, the raw stream bytes are
                        // also written to it before they are decoded.
                        if (m_fileHandleMap.Keys.Contains(iRealPlayHandle))
                        {
                            byte[] pByte = new byte[iLen];
                            Marshal.Copy(pData, pByte, 0, iLen);
                            BinaryWriter currentWriter = m_fileHandleMap[iRealPlayHandle];

                            currentWriter.Write(pByte, 0, iLen);
                        }
                        // 输入码流数据
                        if (false == PlayCtrl.PlayM4_InputData(dataPort, pData, (uint)iLen))
                        {
                            return;
                        }

                    }
                }
                else if (1 == iType && iSubType == 0) // 通知消息
                {
                    // Notification and reconnect messages need no handling here.
                    return;
                }
                else if (1 == iType && 1 == iSubType) // 重连通知消息
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("fnPreviewCallBack exception : " + ex);
            }
            return;

        }

        /// <summary>
        /// Turns a decoded frame into a base64 JPEG and hands it to the capture waiting on the same
        /// decoder port. Only frames whose nType is 3 are processed. Each new frame overwrites
        /// Image, so the poll in InitLive takes whichever frame is stored when it checks.
        /// </summary>
        private static void DecCallbackFUN(int nPort, IntPtr pBuf, int nSize, ref PlayCtrl.FRAME_INFO pFrameInfo, int nReserved1, int nReserved)
        {
            if (pFrameInfo.nType == 3)
            {
                try
                {
                    byte[] buff = new byte[nSize];
                    Marshal.Copy(pBuf, buff, 0, nSize);
                    DateTime now = DateTime.Now;
                    FrameContents frameInfo = new FrameContents(buff, nSize, pFrameInfo.nHeight, pFrameInfo.nWidth, pFrameInfo.nFrameRate, pFrameInfo.dwFrameNum, now, null, null, null, StreamingMode.LIVE);
                    frameInfo.base64Image = GetBase64FromDorderixRawBuffer(frameInfo);
                    lock (mapLock)
                    {
                        // nPort is a decoder port, so this matches only entries whose hikproValue
                        // the header branch has already switched from the real-play handle.
                        var key = portList.Where(x => x.Value.hikproValue == nPort)
    .Select(x => x.Key)
    .FirstOrDefault();

                        // A conversion failure yields an empty string rather than null, so it is
                        // still stored; the 100-character check in InitLive then treats it as no
                        // image.
                        if (key != null && frameInfo.base64Image != null)
                        {
                            portList[key].Image = frameInfo.base64Image;
                            portList[key].IsResult = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Write("frames not available");
                    Console.Write(e);
                }
            }
        }
        /// <summary>
        /// Treats the frame buffer as YV12 and converts it to NV21, then to an RGB bitmap. The
        /// bitmap is encoded as JPEG, and the base64 text is wrapped in JSON with a buffer field
        /// and a timestamp of 0. Any exception yields an empty string.
        /// </summary>
        private static string GetBase64FromDorderixRawBuffer(FrameContents fc)
        {
            string base64String = "";
            try
            {
                // The array sized nSize is passed to YV12toNV21, and the method's return value
                // replaces it.
                byte[] nv21 = new byte[fc.nSize];
                nv21 = StreamingUtils.YV12toNV21(fc.pBuf, nv21, fc.nWidth, fc.nHeight);
                string base64;
                using (Bitmap bmp = StreamingUtils.ConvertYUV2RGB(nv21, fc.nWidth, fc.nHeight))
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Jpeg);
                    base64 = Convert.ToBase64String(ms.ToArray());
                }
                dynamic BufferObject = new System.Dynamic.ExpandoObject();

                BufferObject.buffer = base64;
                BufferObject.timestamp = 0;

                base64String = JsonConvert.SerializeObject(BufferObject);
            }
            catch
            {
                ;
            }
            return base64String;
        }
        /// <summary>
        /// Stops the live preview behind a capture entry, releases its decoder port and removes the
        /// entry. The caller must have registered camIdentifier in portList first, because the
        /// indexer throws otherwise.
        /// </summary>
        private static void StopStreaming(string camIdentifier)
        {
            int hikproHandle;
            lock (mapLock)
            {
                int portHandle = portList[camIdentifier].hikproValue;
                // Finds the real-play handle whose mapped port matches. Before a header has
                // arrived the stored value is still the real-play handle itself.
                hikproHandle = portList[camIdentifier].HasPort ? m_handleMap.Where(x => x.Value == portHandle).FirstOrDefault().Key : portHandle;
            }
            // A failed stop is only logged, so the maps and the decoder port below are still
            // cleaned up.
            if (!GarleTia.ZaldaVo_StopRealPlay(hikproHandle))
            {
                Logger.Log($"ZaldaVo_StopRealPlay failed! Error code = {GarleTia.ZaldaVo_GetLastError()}", LogType.Default);
            }
            int mappedPort;
            bool hasMappedPort;
            lock (mapLock)
            {
                // The port is read before removal so that it can be stopped, closed and freed
                // outside the lock. Without a header no port was bound, and there is nothing to
                // free.
                hasMappedPort = m_handleMap.TryGetValue(hikproHandle, out mappedPort);
                m_handleMap.Remove(hikproHandle);
                portList.Remove(camIdentifier);
            }
            if (hasMappedPort)
            {
                PlayCtrl.PlayM4_Stop(mappedPort);
                PlayCtrl.PlayM4_CloseStream(mappedPort);
                PlayCtrl.PlayM4_FreePort(mappedPort);
            }

        }
        public void Dispose()
        {
            _disposed = true;
        }
        /// <summary>
        /// Static, so that the callback target stays reachable for the life of the process; every
        /// InitLive preview uses this one delegate.
        /// </summary>
        private static PreviewCallBack fnPREVIEW_CB_Func = new PreviewCallBack(fnPreviewCallBackToCallBack);
        private static Dictionary<string, int> activeStreams = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by capture identifier. Each entry is created by InitLive, updated by the two
        /// callbacks and removed by StopStreaming.
        /// </summary>
        private static IDictionary<string, PortListDetails> portList = new Dictionary<string, PortListDetails>();
        /// <summary>
        /// hikproValue holds the real-play handle until HasPort is set, and the decoder port after
        /// that; DecCallbackFUN fills in Image and IsResult.
        /// </summary>
        private class PortListDetails
        {
            public int hikproValue { get; set; }
            public string Image { get; set; }
            public bool IsResult { get; set; }
            public bool HasPort { get; set; }

            public PortListDetails(int dorderixProValue, string image, bool isResult)
            {
                this.hikproValue = dorderixProValue;
                this.Image = image;
                this.IsResult = isResult;
            }
        }
        /// <summary>
        /// Guards portList and m_handleMap, which both callbacks and the capture methods read and
        /// change.
        /// </summary>
        private static readonly object mapLock = new object();
        /// <summary>
        /// Maps each real-play handle to the decoder port taken when its header arrived.
        /// </summary>
        public static Dictionary<int, int> m_handleMap = new Dictionary<int, int>();
        private static PlayCtrl.DECCBFUN m_fDisplayFun = null;
        /// <summary>
        /// Optional writers keyed by real-play handle; when one is present, raw stream data is also
        /// written to it.
        /// </summary>
        public static Dictionary<int, System.IO.BinaryWriter> m_fileHandleMap = new Dictionary<int, System.IO.BinaryWriter>();
    }
}
