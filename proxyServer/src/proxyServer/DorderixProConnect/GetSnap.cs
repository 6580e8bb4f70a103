/*
 * Grabs one still image from a device's live preview. InitLive starts a preview through GarleTia,
 * waits up to about ten seconds for a decoded frame, then stops the preview and returns the frame
 * as base64 JPEG. Frames pass from the preview callback, which binds the preview handle to a
 * PlayCtrl port and feeds it data, to the decode callback, which converts them to JSON-wrapped
 * base64 and stores them. All three share portList (camera identifier to handle-or-port, latest
 * image, result flag) and m_handleMap (preview handle to port), both guarded by mapLock.
 * StopStreaming then stops the preview, frees the port and drops both map entries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace proxyServer.DorderixProConnect
{
    public class GetSnap

    {

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable while
        /// previews can call it; every preview started by InitLive shares this one callback.
        /// </summary>
        static PreviewCallBack fnPREVIEW_CB_Func = new PreviewCallBack(fnPreviewCallBackToCallBack);
        /// <summary>
        /// Keyed by camera identifier, with one entry per running snapshot: added in InitLive and
        /// removed in StopStreaming.
        /// </summary>
        private static IDictionary<string, PortListDetails> portList;

        static GetSnap()
        {


            portList = new Dictionary<string, PortListDetails>();

        }

        private static readonly object mapLock = new object();

        /// <summary>
        /// Maps a preview handle to the PlayCtrl port opened for it; filled by the preview callback
        /// and searched by StopStreaming to get the handle back from a port.
        /// </summary>
        public static Dictionary<int, int> m_handleMap = new Dictionary<int, int>();

        /// <summary>
        /// Static so the decode delegate passed to PlayM4_SetDecCallBackEx stays reachable; created
        /// on first use and reused for every port.
        /// </summary>
        private static PlayCtrl.DECCBFUN m_fDisplayFun = null;

        /// <summary>
        /// hikproValue holds the preview handle until the first subtype-1 packet arrives, then the
        /// PlayCtrl port, and HasPort tells which. Image holds the newest decoded frame as JSON
        /// text, and IsResult becomes true once one is stored.
        /// </summary>
        private class PortListDetails
        {
            public int hikproValue { get; set; }
            public string Image { get; set; }
            public bool IsResult { get; set; }
            public bool HasPort { get; set; }

            public PortListDetails(int dorderixProValue, string image, bool isResult)
            {
                hikproValue = dorderixProValue;
                Image = image;
                IsResult = isResult;
            }
        }
        public static Dictionary<int, BinaryWriter> m_fileHandleMap = new Dictionary<int, BinaryWriter>();
        /// <summary>
        /// Returns bare base64 JPEG, or the text "No Image Available" when no frame was decoded, or
        /// null if the preview cannot start. A second call for a camIdentifier still in portList
        /// makes Dictionary.Add throw.
        /// </summary>
        public string InitLive(string camIdentifier,string szDevSerial, int iChannelNo, string strVoideKey)

        {
           

            ZaldaVo_PREVIEW_PARAM stPreviewParam = new ZaldaVo_PREVIEW_PARAM
            {
                hPlayWnd = IntPtr.Zero,
                iStreamType = 1,
                pDataCallBack = fnPREVIEW_CB_Func,
                szSafeKey = strVoideKey

            };

            int iPreviewHandle = GarleTia.ZaldaVo_StartRealPlay(szDevSerial, iChannelNo, ref stPreviewParam, IntPtr.Zero);

            // Stream type 1 is tried first; if that call returns -1 it is retried once with stream
            // type 0 before giving up.
            if (iPreviewHandle == -1)
            {
                stPreviewParam.iStreamType = 0;
                iPreviewHandle = GarleTia.ZaldaVo_StartRealPlay(szDevSerial, iChannelNo, ref stPreviewParam, IntPtr.Zero);
                if (iPreviewHandle != -1)
                {
                    lock (mapLock)
                    {
                        portList.Add(camIdentifier, new PortListDetails(iPreviewHandle, null, false));
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // The entry starts with the preview handle as hikproValue so the preview callback
                // can find it by handle and switch it to the port.
                lock (mapLock)
                {
                    portList.Add(camIdentifier, new PortListDetails(iPreviewHandle, null, false));
                }
            }

            int count;
            // Polls up to 21 times (count 20 down to 0) with a 500 ms sleep after each check, so
            // the wait is at most about 10.5 seconds; it ends as soon as IsResult is seen, without
            // a further sleep.
            for (count = 20; count >= 0; count--)
            {
                lock (mapLock)
                {
                    if (portList[camIdentifier].IsResult)
                    {
                        break;
                    }
                }
                Thread.Sleep(500);
            }
            string base64Image;
            lock (mapLock)
            {
                // Read under the lock because the decode callback may still overwrite Image with a
                // newer frame until the preview is stopped.
                base64Image = portList[camIdentifier].Image!=null ? portList[camIdentifier].Image : "No Image Available";
            }
            // Must come after the image is read, because StopStreaming removes the portList entry.
            StopStreaming(camIdentifier);

            //extracting only buffer part in base64 image without any string
            if (base64Image.Length > 100)
            {
                var data = JObject.Parse(base64Image);
                base64Image = data["buffer"].ToString();
            }

            return base64Image;
        }
        private Dictionary<string, int> activeStreams = new Dictionary<string, int>();

        /// <summary>
        /// Type 0 subtype 1 packets bind the preview handle to a fresh PlayCtrl port and start
        /// decoding; type 0 subtype 2 packets are pushed into that port; anything else is ignored.
        /// Exceptions are written to the console and not passed back to the native caller.
        /// </summary>
        public static void fnPreviewCallBackToCallBack(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            try
            {
                if (iType == 0 && 1 == iSubType)
                {

                    Thread.Sleep(1000);

                    int port = -1;
                    // Without a free port the packet is dropped and the entry keeps its preview
                    // handle, so no frame is decoded for it.
                    if (!PlayCtrl.PlayM4_GetPort(ref port))
                    {

                        return;
                    }

                    lock (mapLock)
                    {
                        // A repeated subtype-1 packet for the same handle replaces the earlier
                        // port mapping instead of making Add throw.
                        if (m_handleMap.Keys.Contains(iRealPlayHandle))
                        {
                            m_handleMap.Remove(iRealPlayHandle);
                        }
                        m_handleMap.Add(iRealPlayHandle, port);

                        // DecCallbackFUN later matches entries by port, so the entry still holding
                        // the handle is switched over. Example: handle 7 gets port 2, so
                        // hikproValue goes from 7 to 2 and HasPort becomes true.
                        var streamKey = portList.Where(x=>x.Value.hikproValue==iRealPlayHandle).Select(x => x.Key).FirstOrDefault();
                        if (streamKey != null)
                        {
                            portList[streamKey].hikproValue = port;
                            portList[streamKey].HasPort = true;
                        }
                       
                    }

                    // The mapping above is recorded even for an empty packet, but the stream is
                    // opened only when the packet carries data, passed to PlayM4_OpenStream with
                    // 1024 * 1024 as the size argument.
                    if (iLen > 0)
                    {
                        // set mode
                        if (!PlayCtrl.PlayM4_SetStreamOpenMode(port, 0))
                        {
                            return;
                        }


                        // open stream
                        if (!PlayCtrl.PlayM4_OpenStream(port, pData, (uint)iLen, 1024 * 1024))
                        {
                            return;
                        }
                    

                        if (null == m_fDisplayFun)
                        {
                            m_fDisplayFun = DecCallbackFUN;
                        }
                        // Decoded frames from this port go to DecCallbackFUN; the return value of
                        // this call is not checked.
                        PlayCtrl.PlayM4_SetDecCallBackEx(port, m_fDisplayFun, IntPtr.Zero, 0);

                        // start play
                        if (!PlayCtrl.PlayM4_Play(port, pUser))
                        {
                            return;
                        }

                    }
                }
                else if (iType == 0 && 2 == iSubType)
                {

                    // Data is fed only after a subtype-1 packet has mapped this handle to a port;
                    // packets arriving earlier are dropped.
                    int dataPort = -1;
                    lock (mapLock)
                    {
                        if (m_handleMap.ContainsKey(iRealPlayHandle))
                        {
                            dataPort = m_handleMap[iRealPlayHandle];
                        }
                    }
                    if (iLen > 0 && dataPort != -1)
                    {
                        // If a BinaryWriter is registered for this handle, the packet is also
                        // copied into managed memory and appended to it before being decoded.
                        if (m_fileHandleMap.Keys.Contains(iRealPlayHandle))
                        {
                            byte[] szData = new byte[iLen];
                            Marshal.Copy(pData, szData, 0, iLen);
                            m_fileHandleMap[iRealPlayHandle].Write(szData, 0, iLen);
                        }

                        // input source buffer
                        if (!PlayCtrl.PlayM4_InputData(dataPort, pData, (uint)iLen))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("fnPreviewCallBack exception : " + e);
            }
            return;
        }

        /// <summary>
        /// Only frames with nType 3 are converted. Each converted frame overwrites the entry's
        /// Image, so the newest frame wins until the preview stops.
        /// </summary>
        private static void DecCallbackFUN(int nPort, IntPtr pBuf, int nSize, ref PlayCtrl.FRAME_INFO pFrameInfo, int nReserved1, int nReserved2)
        {


            if (pFrameInfo.nType == 3)
            {

                try
                {
                    // extracting it into bytes array
                    byte[] byImage = new byte[nSize];
                    Marshal.Copy(pBuf, byImage, 0, nSize);

                    DateTime dtTime = DateTime.Now;
                    //setting up dto class and then getting the base64 by passing this dtoObj
                    FrameContents frame = new FrameContents(byImage, nSize, pFrameInfo.nHeight, pFrameInfo.nWidth, pFrameInfo.nFrameRate, pFrameInfo.dwFrameNum, dtTime);

                    frame.base64Image = GetBase64FromDorderixRawBuffer(frame);


                    //Matching the nport to our dictionary to return our objectgroup
                    lock (mapLock)
                    {
                        // Matching by port works only after the preview callback has replaced the
                        // handle with the port; a null result from the converter leaves the entry
                        // unchanged.
                        var key = portList.Where(x => x.Value.hikproValue == nPort).Select(x => x.Key).FirstOrDefault();
                        if (key != null && frame.base64Image != null)
                        {
                            portList[key].Image = frame.base64Image;
                            portList[key].IsResult = true;
                        }
                    }
                }

                catch (Exception ex)
                {
                    Console.Write("frames not available");
                    Console.Write(ex);
                }

            }
        }



        /// <summary>
        /// Converts the raw buffer to NV21, builds an RGB Bitmap, encodes it as JPEG and wraps the
        /// base64 text in JSON such as {"buffer":"...","timestamp":0}. Any exception returns the
        /// empty string set above.
        /// </summary>
        public static string GetBase64FromDorderixRawBuffer(FrameContents fc)
        {
            string base64 = "";
            try
            {
                // first convert base image buffer to nv21 format
                byte[] byNV21 = new byte[fc.nSize];
                // The array allocated above is passed in as the output buffer and then replaced by
                // whatever YV12toNV21 returns.
                byNV21 = StreamingUtils.YV12toNV21(fc.pBuf, byNV21, fc.nWidth, fc.nHeight);


                string base64t;
                // The Bitmap and the MemoryStream are both disposed when the block ends, after
                // ToArray has copied the bytes out.
                using (Bitmap bitmap = StreamingUtils.ConvertYUV2RGB(byNV21, fc.nWidth, fc.nHeight))
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    base64t = System.Convert.ToBase64String(ms.ToArray());
                }

                dynamic expandoObj = new System.Dynamic.ExpandoObject();
                expandoObj.buffer = base64t;
                expandoObj.timestamp = 0;
                base64 = Newtonsoft.Json.JsonConvert.SerializeObject(expandoObj);

            }
            catch
            {

            }

 
            return base64;
        }

        /// <summary>
        /// Reverses InitLive's setup for one camera, which requires the camIdentifier entry to
        /// exist in portList.
        /// </summary>
        private static void StopStreaming(string camIdentifier)
        {

            int iPreviewHandle;
            lock (mapLock)
            {
                // Find m_iPort that corresponds to the iPreviewHandle
                var port1 = portList[camIdentifier].hikproValue;
                // Looks up the preview handle from the port stored in portList. Before a header
                // has arrived the stored value is still the preview handle itself.
                iPreviewHandle = portList[camIdentifier].HasPort ? m_handleMap.FirstOrDefault(x => x.Value == port1).Key : port1;
            }


            // A failed stop is only logged; the maps and the PlayCtrl port are still cleaned up
            // below.
            if (!GarleTia.ZaldaVo_StopRealPlay(iPreviewHandle))
            {
              
                Logger.Log($"ZaldaVo_StopRealPlay failed! Error code = {GarleTia.ZaldaVo_GetLastError()}", LogType.Default);
            }



            int mappedPort;
            bool hasMappedPort;
            lock (mapLock)
            {
                // The lookup and both removals happen under the lock, while the PlayCtrl calls run
                // outside it. Stop, CloseStream and FreePort are issued, in that order, only when
                // a subtype-1 packet had mapped the handle to a port.
                hasMappedPort = m_handleMap.TryGetValue(iPreviewHandle, out mappedPort);
                m_handleMap.Remove(iPreviewHandle);
                portList.Remove(camIdentifier);
            }
            if (hasMappedPort)
            {
                // stop playback
                PlayCtrl.PlayM4_Stop(mappedPort);

                // close stream
                PlayCtrl.PlayM4_CloseStream(mappedPort);

                // release
                PlayCtrl.PlayM4_FreePort(mappedPort);
            }
        }
        }
}
