/*
 * Connects to one networked video recorder or camera through the device SDK and serves that
 * device's features. It handles live preview, recorded playback, snapshots, recording search and
 * clip download, one-way voice and raw XML configuration requests, and answers each with a
 * hand-built JSON string. ConnectDevice has to run first: every later SDK call passes the user ID
 * it stores, and ResolveChannel reads the channel table it fills, which maps zero-based camera
 * indexes to device channel numbers. Live and playback streams both go into a PlayCtrl decoding
 * port. That port's decode callback copies each YV12 frame into a queue guarded by queueLock, and
 * callers drain the queue with getByteFrame. Both stream kinds share the single m_lPort field, so
 * only one decoding port is open at a time.
 */
namespace proxyServer
{
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Dynamic;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// One instance stands for one device. Integer handle fields use -1 to mean "nothing open", and
    /// the stop and disconnect methods reset them to that value.
    /// </summary>
    public class HikvisionReceiver
    {
        /// <summary>
        /// Login handle set by ConnectDevice. It stays -1 until login succeeds and returns to -1
        /// after Disconnect. Every device request in this class passes it.
        /// </summary>
        private int m_lUserID = -1;
        /// <summary>
        /// Handle for the live preview opened by liveStream. liveStop resets it to -1.
        /// </summary>
        private int m_lRealHandle = -1;
        /// <summary>
        /// Last error code read from the SDK or the play library. Each failing call overwrites it.
        /// </summary>
        private uint iLastErr;
        private bool m_bInitSDK;
        private bool m_bRecord;
        /// <summary>
        /// True while a voice session opened by AudioControl is active. It decides whether
        /// AudioControl may start or stop a session.
        /// </summary>
        private bool m_bTalk;
        private int m_GroupID;
        /// <summary>
        /// Handle for recorded playback. Playback stops any existing handle before opening a new
        /// one, and playbackStop returns it to -1.
        /// </summary>
        private int m_lPlayHandle = -1;
        /// <summary>
        /// Voice session handle. It is meaningful only while m_bTalk is true.
        /// </summary>
        private int lVoiceComHandle = -1;
        private IntPtr m_LoginID = IntPtr.Zero;
        private IntPtr m_TalkID = IntPtr.Zero;
        private IntPtr m_ptrPlaybackHandle;
        /// <summary>
        /// Text describing the most recent SDK or play-library failure, written next to iLastErr.
        /// </summary>
        private string str;
        private IntPtr realLoadPicturHandle = IntPtr.Zero;
        /// <summary>
        /// FIFO of decoded frames, filled by DecCallbackFUN and drained by getByteFrame. liveStop
        /// sets it to null and liveStream recreates it. Every access takes queueLock, because
        /// decoding adds frames while callers remove them.
        /// </summary>
        private Queue queue;
        /// <summary>
        /// Lock shared by every queue reader, the writer, liveStop and liveStream.
        /// </summary>
        private readonly object queueLock = new object();
        /// <summary>
        /// Keeps the live-data delegate referenced from a field, so the garbage collector cannot
        /// reclaim it while native code still holds the callback pointer.
        /// </summary>
        private CHCNetSDK.REALDATACALLBACK RealData;
        /// <summary>
        /// Holds the decode-callback delegate for the same reason: native code keeps calling it
        /// after it is registered.
        /// </summary>
        private PlayCtrl.DECCBFUN m_fDisplayFun;
        private long m_ID = (long)1;
        private const int ALARM_START = 1;
        private const int ALARM_STOP = 0;
        private const int ListViewCount = 0x64;
        private const int SendAudio = 0;
        private const int ReviceAudio = 1;
        private string deviceId = "";
        private string deviceIP = "";
        private string deviceUser = "";
        private string devicePassword = "";
        private string callbackUrl = "";


        /// <summary>
        /// IP-channel configuration read from the device by InfoIPChannel. Its start channel and
        /// stream-mode array fill the digital part of iChannelNum.
        /// </summary>
        public CHCNetSDK.NET_DVR_IPPARACFG_V40 m_struIpParaCfgV40;
        /// <summary>
        /// Filled by the login call. Its analog count, start channel and digital channel bytes size
        /// the channel table.
        /// </summary>
        public CHCNetSDK.NET_DVR_DEVICEINFO_V30 DeviceInfo;
        public CHCNetSDK.NET_DVR_IPCHANINFO m_struChanInfo;
        public CHCNetSDK.NET_DVR_IPCHANINFO_V40 m_struChanInfoV40;
        /// <summary>
        /// Playback data delegate, held in a field so it stays reachable while registered.
        /// playbackStop clears it.
        /// </summary>
        private CHCNetSDK.PLAYDATACALLBACK playbackData;


        /// <summary>
        /// PlayCtrl decoding port, -1 when none is open. The system-header branch of either stream
        /// callback opens it, and liveStop or playbackStop frees it. Because live and playback
        /// share it, a second stream header is ignored while a port is open.
        /// </summary>
        private int m_lPort = -1;
        private bool m_IsListen;
        private ushort devicePort;
        private int snapRequest;

        /// <summary>
        /// Maps a zero-based camera index to the SDK channel number. Analog channels fill the first
        /// slots, followed by at most 64 digital channels. Slots that were never filled hold 0.
        /// </summary>
        private int[] iChannelNum = new int[96];
        /// <summary>
        /// Per-digital-channel device index, indexed by the channel's position among digital
        /// channels rather than by its slot in iChannelNum.
        /// </summary>
        private int[] iIPDevID = new int[96];
        private int outputCount;
        private bool snapInit;
        private bool snapAccept;
        private bool snapComplete;
        private bool snapError;
        private bool deviceConnectionState;
        private string buf;
        /// <summary>
        /// One slot per camera index, sized like iChannelNum. A non-null entry marks that index as
        /// streaming, and its value is the index as text, which appears in the returned "port"
        /// value.
        /// </summary>
        private string[] streamingList;
        /// <summary>
        /// Analog channel count taken from the login result.
        /// </summary>
        private uint dwAChanTotalNum;
        /// <summary>
        /// Digital channel count, combined from two bytes of the login result in ConnectDevice.
        /// </summary>
        private uint dwDChanTotalNum;
        /// <summary>
        /// Current process, whose Id is returned with every successful stream response.
        /// </summary>
        public System.Diagnostics.Process currentProcess;

        /// <summary>
        /// Stores the connection settings only. Nothing is contacted until ConnectDevice.
        /// Convert.ToUInt16 throws here if the port text is not a whole number from 0 to 65535.
        /// </summary>
        public HikvisionReceiver(string deviceid, string ip, string port, string user, string password, string callback)
        {
            callbackUrl = callback;
            deviceId = deviceid;
            deviceIP = ip;
            devicePort = Convert.ToUInt16(port);
            deviceUser = user;
            devicePassword = password;
            streamingList = new string[96];
            queue = new Queue();
            currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        }

        /// <summary>
        /// Copies a native image buffer and decodes it. The image is scaled to fit inside 640×360
        /// with its aspect ratio kept, then returned as base64 JPEG text. A null pointer or a zero
        /// size gives an empty string. A decode failure does not throw; it returns "Exception: "
        /// followed by the message.
        /// </summary>
        private String getBase64(IntPtr buf, uint bufSize)
        {
            if (IntPtr.Zero != buf && bufSize > 0)
            {
                byte[] picByte = new byte[bufSize];
                // Copies the native bytes into managed memory first, so decoding does not depend
                // on the native buffer staying valid.
                Marshal.Copy(buf, picByte, 0, (int)bufSize);
                using (var ms = new MemoryStream(picByte))
                {
                    try
                    {
                        Image images;
                        // The source image is disposed as soon as ResizeImage has drawn it into a
                        // new bitmap, which remains the only image still in use.
                        using (Image source = Image.FromStream(ms))
                        {
                            // For a 1920×1080 frame both scale factors are 0.333, so the result is
                            // 640×360. A 4:3 frame of 800×600 gives factors 0.8 and 0.6, and the
                            // smaller one yields 480×360.
                            images = ResizeImage(source, new Size(640, 360), true);
                        }
                        images.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);

                        var b = ms.ToArray();
                        images.Dispose();
                        return Convert.ToBase64String(b); ;
                    }
                    catch(Exception e)
                    {
                        return "Exception: " + e.Message;
                    }
                    
                }

            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Ends live viewing. The queue is cleared and set to null first, under the lock, so a
        /// decode callback that is still running drops its frame instead of queuing it after the
        /// stop. The method then stops the preview and stops, closes and frees the decoding port,
        /// in that order. Failures are only recorded in iLastErr and str. Both handles are set back
        /// to -1 regardless of failures.
        /// </summary>
        public void liveStop()
        {
            lock (queueLock)
            {
                queue.Clear();
                queue = null;
            }
            if (!CHCNetSDK.NET_DVR_StopRealPlay(m_lRealHandle))
            {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
            }
            // The play library must be stopped before its stream is closed and its port freed.
            // After the free, m_lPort no longer refers to a valid port.
            if (!PlayCtrl.PlayM4_Stop(m_lPort))
            {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_Stop failed, error code= " + iLastErr;
            }
            if (!PlayCtrl.PlayM4_CloseStream(m_lPort))
            {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_CloseStream failed, error code= " + iLastErr;
            }
            if (!PlayCtrl.PlayM4_FreePort(m_lPort))
            {
                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                str = "PlayM4_FreePort failed, error code= " + iLastErr;
            }
            m_lPort = -1;
            m_lRealHandle = -1;
        }

        /// <summary>
        /// Returns a new Bitmap that the caller owns; the input image is left untouched. With
        /// preserveAspectRatio, the smaller of the width and height ratios is applied to both
        /// sides, so the result fits inside the requested size. Casting truncates fractions:
        /// 1000×700 into 640×360 gives factors 0.64 and 0.514, so the result is 514×360.
        /// </summary>
        private Image ResizeImage(Image image, Size size, bool preserveAspectRatio = true)
        {
            int newWidth;
            int newHeight;
            if (preserveAspectRatio)
            {
                int originalWidth = image.Width;
                int originalHeight = image.Height;
                float percentWidth = (float)size.Width / (float)originalWidth;
                float percentHeight = (float)size.Height / (float)originalHeight;
                float percent = percentHeight < percentWidth ? percentHeight : percentWidth;
                newWidth = (int)(originalWidth * percent);
                newHeight = (int)(originalHeight * percent);
            }
            else
            {
                newWidth = size.Width;
                newHeight = size.Height;
            }
            Image newImage = new Bitmap(newWidth, newHeight);
            using (Graphics graphicsHandle = Graphics.FromImage(newImage))
            {
                // Nearest-neighbour sampling copies source pixels without blending. It is the
                // cheapest interpolation mode, at the cost of blockier edges.
                graphicsHandle.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphicsHandle.DrawImage(image, 0, 0, newWidth, newHeight);
            }
            return newImage;
        }

        /// <summary>
        /// Reports the result of the last ConnectDevice or Disconnect call. It does not check the
        /// device again.
        /// </summary>
        public bool getDeviceState()
        {
            return deviceConnectionState;
        }

        /// <summary>
        /// Initialises the SDK and logs in. On success it fills the channel table and posts a JSON
        /// status message to the callback URL. A failed login posts an error message that includes
        /// the SDK error code, marks the device disconnected and returns false, leaving the channel
        /// table unchanged.
        /// </summary>
        public bool ConnectDevice(bool eventSubscription)
        {
            m_bInitSDK = CHCNetSDK.NET_DVR_Init();

            m_lUserID = CHCNetSDK.NET_DVR_Login_V30(deviceIP.Trim(), devicePort, deviceUser.Trim(), devicePassword.Trim(), ref DeviceInfo);

            if (m_lUserID < 0)
            {
                PostMessage.SendPost(callbackUrl, "{\"error\" : true, \"message\": \"Connection failed:" + CHCNetSDK.NET_DVR_GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}");
                deviceConnectionState = false;
                return false;
            }

            dwAChanTotalNum = (uint)DeviceInfo.byChanNum;
            // The digital channel count is a low byte plus a high byte times 256. For example,
            // byIPChanNum 32 and byHighDChanNum 1 give 32 + 256 = 288 channels.
            dwDChanTotalNum = (uint)DeviceInfo.byIPChanNum + 256 * (uint)DeviceInfo.byHighDChanNum;
            if (dwDChanTotalNum > 0)  //if ipchannels > 0
            {
                InfoIPChannel();  // then call InfoIPChannel to update iIPDevID and  channelnumber with the max 96
            }   // DVR is connected but is not a NVR (ip cam)
            else
            {
                // Analog-only devices number channels from byStartChan. With 4 analog channels
                // starting at 1, camera indexes 0 to 3 map to channels 1 to 4.
                for (int i = 0; i < dwAChanTotalNum; i++)
                {
                    iChannelNum[i] = i + DeviceInfo.byStartChan;
                }
            }
            PostMessage.SendPost(callbackUrl, "{\"error\" : false, \"message\": \"Device connected\", \"DeviceID\": \"" + deviceId + "\"}");
            Console.WriteLine("Connected");
            deviceConnectionState = true;

            return true;
        }
       
        /// <summary>
        /// Logs out, then cleans up the SDK, each only if the matching step happened earlier. A
        /// second call therefore makes neither SDK call. It always returns true.
        /// </summary>
        public bool Disconnect()
        {
            if (m_lUserID >= 0)
            {
                CHCNetSDK.NET_DVR_Logout(m_lUserID);
                m_lUserID = -1;
            }

            if (m_bInitSDK == true)
            {
                CHCNetSDK.NET_DVR_Cleanup();
                m_bInitSDK = false;
            }
            deviceConnectionState = false;
            return true;
        }
        /// <summary>
        /// Toggles one-way voice on the given channel number, which is used as given and not passed
        /// through ResolveChannel. state true starts a session only when none is active, and state
        /// false stops one only when one is active. The other two combinations, starting while
        /// active or stopping while idle, return "Invalid command".
        /// </summary>
        public String AudioControl(int lChannel, bool state)
        {
            if (m_bTalk == false && state)//Enable one-way voice broadcast
            {
                // Passing a null callback and a zero user pointer means no received audio data is
                // delivered to this class.
                this.lVoiceComHandle = CHCNetSDK.NET_DVR_StartVoiceCom_V30(m_lUserID, (uint)lChannel,true, null, IntPtr.Zero);
                if (this.lVoiceComHandle < 0)
                {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"Audio Init failed. error code: " + CHCNetSDK.NET_DVR_GetLastError().ToString() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }
                else
                {
                    m_bTalk = true;
                }
            }
            else if (m_bTalk == true && state == false)//Close one-way voice broadcast
            {
                if (!CHCNetSDK.NET_DVR_StopVoiceCom(this.lVoiceComHandle))
                {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"Audio Stop failed. error code: " + CHCNetSDK.NET_DVR_GetLastError().ToString() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }
                m_bTalk = false;
            }
            else
            {
                return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";

            }
            return "{\"errorCode\" : 0, \"message\": \"ok\"}";
        }

        /// <summary>
        /// Has the device capture a JPEG of the resolved channel into a file named
        /// deviceId_channel.jpg under the working directory, then returns that file as base64. The
        /// name uses the channel number, not the camera index: index 0 mapped to channel 33 writes
        /// "deviceId_33.jpg". The index must be between 0 and 95, or ResolveChannel throws.
        /// </summary>
        internal string getSnap(int cameraIndex)
        {
            cameraIndex = ResolveChannel(cameraIndex);
            CHCNetSDK.NET_DVR_JPEGPARA JpegPara;
            // Medium quality and size code 2, using the codes listed in the comment on the next
            // line.
            JpegPara.wPicQuality = 1; /* Picture Quality: 0-high; 1-medium; 2-low*/
            JpegPara.wPicSize = 2;    /* Picture Size:0xff: Auto; 0: 4CIF/DCIF/4SIF; 1: CIF/SIF; 2: QCIF/QSIF; 3: 16CIF; 5: 2CIF; 6: 4HD1(PAL:704*576 or NTSC:704*480); 7: HD1(PAL:704*576 or NTSC:704*480*/
            string picName = deviceId + "_" +  cameraIndex + ".jpg";
            if (!CHCNetSDK.NET_DVR_CaptureJPEGPicture(m_lUserID, cameraIndex, ref JpegPara, picName))
            {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                str = "NET_DVR_CaptureJPEGPicture failed, error code= " + iLastErr;
                return "{\"errorCode\" : -1, \"errorMessage\": \"Snapshot failed\", \"DeviceID\": \"" + deviceId + "\"}";
            }
            else
            {
                // The JPEG is read back from the file the SDK just wrote, and each call overwrites
                // the previous file for that channel.
                var subString = Convert.ToBase64String(System.IO.File.ReadAllBytes(picName));
                return "{\"errorCode\" : 0, \"message\": \"" + subString +  "\"}";
            }
        }

        /// <summary>
        /// Reads the device's IP-channel configuration and fills the channel table: analog channels
        /// first, then the digital ones. The struct is marshalled into an unmanaged buffer, the SDK
        /// fills the buffer, and the result is copied back. If the config request fails, the buffer
        /// is freed and the method returns before either loop runs, so iChannelNum keeps whatever
        /// it held before.
        /// </summary>
        private void InfoIPChannel()
        {
            uint dwSize = (uint)Marshal.SizeOf(this.m_struIpParaCfgV40);
            IntPtr ptrIpParaCfgV40 = Marshal.AllocHGlobal((Int32)dwSize);
            Marshal.StructureToPtr(this.m_struIpParaCfgV40, ptrIpParaCfgV40, false);
            uint dwReturn = 0;
            // Only group 0 is requested, which covers the first 64 IP channels. Larger devices
            // would need one request per group number.
            int iGroupNo = 0; //该Demo仅获取第一组64个通道，如果设备IP通道大于64路，需要按组号0~i多组获取
            if (!CHCNetSDK.NET_DVR_GetDVRConfig(m_lUserID, CHCNetSDK.NET_DVR_GET_IPPARACFG_V40, iGroupNo, ptrIpParaCfgV40, dwSize, ref dwReturn))
            {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                str = "NET_DVR_GET_IPPARACFG_V40 failed, error code= " + iLastErr;
                Marshal.FreeHGlobal(ptrIpParaCfgV40);
                return;
            }
            else
            {
                m_struIpParaCfgV40 = (CHCNetSDK.NET_DVR_IPPARACFG_V40)Marshal.PtrToStructure(ptrIpParaCfgV40, typeof(CHCNetSDK.NET_DVR_IPPARACFG_V40));
            }

            //先获取模拟通道
            for (int i = 0; i < dwAChanTotalNum; i++)
            {
                iChannelNum[i] = i + (int)DeviceInfo.byStartChan;
            }

            byte byStreamType = 0;
            uint dwSizeChanInfo = 0;
            //再获取数字通道
            uint dwMax = 64;
            // Caps the digital loop at 64, the size of one group. With 4 analog channels the table
            // then uses at most 68 of its 96 slots.
            if (dwDChanTotalNum < 64)
            {
                dwMax = dwDChanTotalNum;
            }

            for (int i = 0; i < dwMax; i++)
            {
                // Digital entries follow the analog ones. With 4 analog channels and dwStartDChan
                // 33, slots 4, 5, 6 and so on hold 33, 34, 35 and so on.
                iChannelNum[i + dwAChanTotalNum] = i + (Int32)m_struIpParaCfgV40.dwStartDChan;
                byStreamType = m_struIpParaCfgV40.struStreamMode[i].byGetStreamType;
                // The stream-mode union is sized, marshalled out and read back as whichever struct
                // the stream type selects. Stream types other than 0 and 6 leave iIPDevID
                // unchanged for that channel.
                dwSizeChanInfo = (uint)Marshal.SizeOf(m_struIpParaCfgV40.struStreamMode[i].uGetStream);
                switch (byStreamType)
                {
                    //目前NVR仅支持直接从设备取流 NVR supports only the mode: get stream from device directly
                    case 0:
                        // ZERO:  Stream from Device
                        IntPtr ptrChanInfo = Marshal.AllocHGlobal((Int32)dwSizeChanInfo);
                        Marshal.StructureToPtr(m_struIpParaCfgV40.struStreamMode[i].uGetStream, ptrChanInfo, false);
                        m_struChanInfo = (CHCNetSDK.NET_DVR_IPCHANINFO)Marshal.PtrToStructure(ptrChanInfo, typeof(CHCNetSDK.NET_DVR_IPCHANINFO));
                        // Builds a zero-based device index from a low and a high byte, minus the
                        // group offset. byIPID 3 with byIPIDHigh 0 in group 0 gives 3 + 0 − 0 − 1
                        // = 2.
                        iIPDevID[i] = m_struChanInfo.byIPID + m_struChanInfo.byIPIDHigh * 256 - iGroupNo * 64 - 1; //The index calculated here may be deviated  when NVR is remotely added Illegal IP channel
                        Marshal.FreeHGlobal(ptrChanInfo);
                        break;
                    case 6:
                        IntPtr ptrChanInfoV40 = Marshal.AllocHGlobal((Int32)dwSizeChanInfo);
                        Marshal.StructureToPtr(m_struIpParaCfgV40.struStreamMode[i].uGetStream, ptrChanInfoV40, false);
                        m_struChanInfoV40 = (CHCNetSDK.NET_DVR_IPCHANINFO_V40)Marshal.PtrToStructure(ptrChanInfoV40, typeof(CHCNetSDK.NET_DVR_IPCHANINFO_V40));
                        // Type 6 carries the ID as one 16-bit field, so no byte combining is
                        // needed. wIPID 3 gives 2, as in the type-0 case.
                        iIPDevID[i] = (Int32)m_struChanInfoV40.wIPID - iGroupNo * 64 - 1; //The index calculated here may be deviated  when NVR is remotely added Illegal IP channel
                        Marshal.FreeHGlobal(ptrChanInfoV40);
                        break;
                }
            }
            Marshal.FreeHGlobal(ptrIpParaCfgV40);
            return;
        }
        /// <summary>
        /// Starts time-based playback of the resolved channel. Decoded frames reach the same queue
        /// as live video, through PlayDataCallBack and DecCallbackFUN. A negative index returns
        /// "Invalid command" at once. Each time string must hold six dash-separated integers: year,
        /// month, day, hour, minute, second. Fewer parts or non-numeric parts throw, because
        /// nothing here catches exceptions.
        /// </summary>
        internal string Playback(int cameraIndex, string startTime, string endTime)
        {
            // Keeps the caller's camera index for streamingList and the socket URL. cameraIndex
            // itself becomes the device channel number.
            int backup = cameraIndex;
            if (cameraIndex > -1)
            {
                cameraIndex = ResolveChannel(cameraIndex);
            }
            else
            {
                return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
            }

            uint passby = 0;
            // Only one playback handle is kept, so an earlier playback is stopped before a new one
            // replaces it.
            if (m_lPlayHandle >= 0)
            {
                CHCNetSDK.NET_DVR_StopPlayBack(m_lPlayHandle);
                m_lPlayHandle = -1;
            }
            CHCNetSDK.NET_DVR_VOD_PARA struVod = new CHCNetSDK.NET_DVR_VOD_PARA();
            struVod.dwSize = (uint)Marshal.SizeOf(struVod);
            struVod.struIDInfo.dwChannel = (uint)cameraIndex; //通道号
            struVod.hWnd = IntPtr.Zero;

            string[]startTimeArray = startTime.Split('-');
            string[] endTimeArray = endTime.Split('-');

            struVod.struBeginTime.dwYear = (uint)Int32.Parse(startTimeArray[0]);
            struVod.struBeginTime.dwMonth = (uint)Int32.Parse(startTimeArray[1]);
            struVod.struBeginTime.dwDay = (uint)Int32.Parse(startTimeArray[2]);
            struVod.struBeginTime.dwHour = (uint)Int32.Parse(startTimeArray[3]);
            struVod.struBeginTime.dwMinute = (uint)Int32.Parse(startTimeArray[4]);
            struVod.struBeginTime.dwSecond = (uint)Int32.Parse(startTimeArray[5]);

            struVod.struEndTime.dwYear = (uint)Int32.Parse(endTimeArray[0]);
            struVod.struEndTime.dwMonth = (uint)Int32.Parse(endTimeArray[1]);
            struVod.struEndTime.dwDay = (uint)Int32.Parse(endTimeArray[2]);
            struVod.struEndTime.dwHour = (uint)Int32.Parse(endTimeArray[3]);
            struVod.struEndTime.dwMinute = (uint)Int32.Parse(endTimeArray[4]);
            struVod.struEndTime.dwSecond = (uint)Int32.Parse(endTimeArray[5]);
            m_lPlayHandle = CHCNetSDK.NET_DVR_PlayBackByTime_V40(m_lUserID, ref struVod);
            if (m_lPlayHandle < 0)
            {
                return "{\"errorCode\" : -2, \"errorMessage\": \"Playback failed!\", \"DeviceID\": \"" + deviceId + "\"}";
            }
            uint testt = 0;
            // Playback does not run until the PLAYSTART control is sent. testt receives an output
            // value that is not used.
            if (!CHCNetSDK.NET_DVR_PlayBackControl_V40(m_lPlayHandle, CHCNetSDK.NET_DVR_PLAYSTART, IntPtr.Zero, 0, IntPtr.Zero, ref testt))
            {
                return "{\"errorCode\" : -2, \"errorMessage\": \"Playback failed!\", \"DeviceID\": \"" + deviceId + "\"}";
            }
            // The delegate is stored in a field before registration, so it outlives this method
            // while native code holds it.
            playbackData = new CHCNetSDK.PLAYDATACALLBACK(PlayDataCallBack);

            if (!CHCNetSDK.NET_DVR_SetPlayDataCallBack(m_lPlayHandle, playbackData, passby))
            {
                return "{\"errorCode\" : -2, \"errorMessage\": \"Playback failed!\", \"DeviceID\": \"" + deviceId + "\"}";
            }
            // The response reuses the live-stream shape. The WebSocket URL points at the local
            // HTTP server's port and carries the device ID and camera index twice, as camera and
            // as streamingid.
            streamingList[backup] = backup.ToString();
            string socketURL = "ws://localhost:" + HttpServer.port.ToString() + "/streaming?id=" + deviceId + "&camera=" + backup.ToString() + "&streamingid=" + backup.ToString();
            return "{\"port\": \"" + deviceId + "_" + streamingList[backup].ToString() + "\", \"pid\": \"" + this.currentProcess.Id.ToString() + "\", \"socketUrl\": \"" + socketURL + "\"}";

        }

        /// <summary>
        /// Starts or stops live viewing for one camera index. stop only clears the index's
        /// streamingList entry; the SDK preview and the decoding port stay open until liveStop
        /// runs. Asking again for an index that is already marked streaming returns its existing
        /// port and pid without a socket URL, and does not open a second preview.
        /// </summary>
        public string liveStream(int cameraIndex, bool stop)
        {
            int backup = cameraIndex;
            if (cameraIndex > -1)
            {
                cameraIndex = ResolveChannel(cameraIndex);
            }
            else
            {
                return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
            }
            if (stop)
            {
                streamingList[backup] = null;
                return "{\"errorCode\" : 0, \"message\": \"ok\"}";
            }
            else
            {
                // The resolved channel number is checked here, so the final "Invalid command"
                // return is reached only when the table holds a negative number for this index.
                if (cameraIndex > -1)
                {
                    if (streamingList[backup] != null)
                    {
                        return "{\"port\": \"" + deviceId + "_" + streamingList[backup].ToString() + "\", \"pid\": \"" + this.currentProcess.Id.ToString() + "\"}";
                    }

                    CHCNetSDK.NET_DVR_PREVIEWINFO lpPreviewInfo = new CHCNetSDK.NET_DVR_PREVIEWINFO();
                    lpPreviewInfo.hPlayWnd = IntPtr.Zero;//预览窗口
                    lpPreviewInfo.lChannel = (int)cameraIndex;//预览的设备通道
                    // Requests the sub stream (type 1) over TCP (mode 0) in blocking mode, using
                    // the codes listed in the inline comments.
                    lpPreviewInfo.dwStreamType = 1;//码流类型：0-主码流，1-子码流，2-码流3，3-码流4，以此类推
                    lpPreviewInfo.dwLinkMode = 0;//连接方式：0- TCP方式，1- UDP方式，2- 多播方式，3- RTP方式，4-RTP/RTSP，5-RSTP/HTTP 
                    lpPreviewInfo.bBlocked = true; //0- 非阻塞取流，1- 阻塞取流

                    lpPreviewInfo.dwDisplayBufNum = 15; //播放库显示缓冲区最大帧数

                    // Recreates the queue if liveStop set it to null, and empties it, so no frames
                    // from an earlier session are served for the new one.
                    lock (queueLock)
                    {
                        if (queue == null)
                        {
                            queue = new Queue();
                        }
                        queue.Clear();
                    }

                    RealData = new CHCNetSDK.REALDATACALLBACK(RealDataCallBack);//预览实时流回调函数 
                    // After this call, the stream header and then the stream data arrive in
                    // RealDataCallBack. The header opens the decoding port.
                    m_lRealHandle = CHCNetSDK.NET_DVR_RealPlay_V40(m_lUserID, ref lpPreviewInfo, RealData, IntPtr.Zero);

                    if (m_lRealHandle < 0)
                    {
                        iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                        return "{\"errorCode\" : -1, \"errorMessage\": \"Streaming request failed\", \"ErrorCode\": \"" + iLastErr + "\"}";
                    }
                    // Marks the index as streaming only after the preview opened. A failed start
                    // leaves the entry null, so the next request tries again.
                    streamingList[backup] = backup.ToString();
                    string socketURL = "ws://localhost:" + HttpServer.port.ToString() + "/streaming?id=" + deviceId + "&camera=" + backup.ToString() + "&streamingid=" + backup.ToString();
                    return "{\"port\": \"" + deviceId + "_" + streamingList[backup].ToString() + "\", \"pid\": \"" + this.currentProcess.Id.ToString() + "\", \"socketUrl\": \"" + socketURL + "\"}";

                }
            }

            return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
        }
        /// <summary>
        /// Plain array lookup with no range check. Indexes outside 0 to 95 throw, and slots that
        /// were never filled return channel 0.
        /// </summary>
        private Int32 ResolveChannel(int cameraIndex)
        {
            return iChannelNum[cameraIndex];
        }
        /// <summary>
        /// Returns null both when liveStop has removed the queue and when the queue is empty, so a
        /// null result does not tell these two cases apart.
        /// </summary>
        public string getFrame()
        {
            lock (queueLock)
            {
                if (queue != null)
                {
                    if (queue.Count > 0)
                    {
                        return (string)queue.Dequeue();
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Dequeues the oldest frame and records in queueSize how many frames were waiting,
        /// including the one returned. With 5 queued, the frame carries 5 and 4 remain, so the
        /// consumer can see how far behind it is.
        /// </summary>
        public FrameContents getByteFrame()
        {
            lock (queueLock)
            {
                if (queue != null)
                {
                    int count = queue.Count;
                    if (count > 0)
                    {
                        FrameContents retVal = (FrameContents)queue.Dequeue();
                        // The count is taken before Dequeue, under the same lock, so it cannot
                        // drift from the queue's real size.
                        retVal.queueSize = count;
                        return retVal;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the count under the lock, so it is consistent with enqueues from the decode
        /// callback.
        /// </summary>
        public int getQueueCount()
        {
            lock (queueLock)
            {
                return queue.Count;
            }
        }

        /// <summary>
        /// Discards every waiting frame under the lock. New decoded frames keep arriving
        /// afterwards.
        /// </summary>
        public void clearQueue()
        {
            lock (queueLock)
            {
                queue.Clear();
            }
        }

        /// <summary>
        /// Converts a planar 4:2:0 frame to 24-bit colour. The luma plane of width×height bytes
        /// comes first, then two quarter-size chroma planes, starting at yPos and at vPos. Each 2×2
        /// block of pixels shares one chroma sample. Red is taken from the plane at yPos, blue from
        /// the plane at vPos, and green from both.
        /// </summary>
        private Bitmap ConvertYUV2RGB(byte[] YUVFrame, int width, int height)
        {
            int ySize = width * height;
            int yPos = ySize;
            int vPos = (ySize / 4) + ySize;
            byte[] rgb;
            rgb = new byte[ySize * 3];
            int red = 0;
            int green = 1;
            int blue = 2;

            for (int h = 0; h < height; h++)
            {
                int yPtr = h * width;
                // Finds the start of this row's chroma samples. Rows h and h+1 share a chroma row
                // when h is even. For width 4 and height 2, the planes start at 8 and 10; pixel
                // (3,1) gives hFull 0 and x/2 = 1, so it reads bytes 9 and 11.
                int hFull = (h / 2) * (width / 2);
                int vIdx = vPos + hFull;
                int uIdx = yPos + hFull;

                for (int x = 0; x < width; ++x)
                {
                    int yIdx = yPtr + x;
                    int yVIdx = vIdx + (x / 2);
                    int yUIdx = uIdx + (x / 2);
                    int rgbIdx = yIdx * 3;

                    double _r = (YUVFrame[yIdx] & 0xff) + (1.4075 * ((YUVFrame[yUIdx] & 0xff) - 128));
                    double _g = ((YUVFrame[yIdx] & 0xff) - (0.3455 * ((YUVFrame[yVIdx] & 0xff) - 128)) - (0.7169 * ((YUVFrame[yUIdx] & 0xff) - 128)));
                    double _b = (YUVFrame[yIdx] & 0xff) + (1.7790 * ((YUVFrame[yVIdx] & 0xff) - 128));

                    // Clamps each channel to the range 0 to 255 before the byte cast, so very
                    // bright or very saturated input cannot wrap around to a dark value.
                    _r = _r < (double)0 ? (double)0 : _r;
                    _g = _g < (double)0 ? (double)0 : _g;
                    _b = _b < (double)0 ? (double)0 : _b;

                    _r = _r > (double)255 ? (double)255 : _r;
                    _g = _g > (double)255 ? (double)255 : _g;
                    _b = _b > (double)255 ? (double)255 : _b;

                    rgb[rgbIdx + red] = (byte)_r;
                    rgb[rgbIdx + green] = (byte)_g;
                    rgb[rgbIdx + blue] = (byte)_b;
                }
            }

            return CreateBitmap(rgb, width, height);
        }

        /// <summary>
        /// Builds a 24-bit bitmap by copying the byte array straight into the locked pixel memory,
        /// starting at Scan0. The array is expected to hold width×height×3 bytes.
        /// </summary>
        private Bitmap CreateBitmap(byte[] RGBFrame, int width, int height)
        {
            System.Drawing.Imaging.PixelFormat pf = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            Bitmap outputImage = new Bitmap(width, height, pf);
            System.Drawing.Imaging.BitmapData bitmap_data = outputImage.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadWrite, pf);
            IntPtr input = bitmap_data.Scan0;
            Marshal.Copy(RGBFrame, 0, input, RGBFrame.Length);
            outputImage.UnlockBits(bitmap_data);
            return outputImage;
        }

        /// <summary>
        /// Copies the luma plane unchanged and swaps the order of the two quarter-size chroma
        /// planes, writing into the caller's output array, which must hold at least
        /// 1.5×width×height bytes. For a 4×4 frame: bytes 0 to 15 are copied as they are, input 16
        /// to 19 go to output 20 to 23, and input 20 to 23 go to output 16 to 19.
        /// </summary>
        private byte[] YV12toNV21(byte[] input, byte[] output, int width, int height)
        {
            int frameSize = width * height;
            int qFrameSize = frameSize / 4;

            int yStride = frameSize;
            int uStride = (frameSize + qFrameSize);
            int vStride = frameSize;

            Array.Copy(input, 0, output, 0, frameSize);     // Y
            Array.Copy(input, yStride, output, uStride, qFrameSize);      // U
            Array.Copy(input, uStride, output, vStride, qFrameSize);   // V

            return output;
        }

        /// <summary>
        /// Decode callback registered on the PlayCtrl port. It keeps only frames of type 3, which
        /// the inline comment labels YV12, and queues them as FrameContents. Frames of any other
        /// type are ignored.
        /// </summary>
        private void DecCallbackFUN(int nPort, IntPtr pBuf, int nSize, ref PlayCtrl.FRAME_INFO pFrameInfo, Int32 nReserved1, Int32 nReserved2)
        {
            if (pFrameInfo.nType == 3) //PlayCtrl.T_YV12
            {
                try
                {
                    // Copies the native frame into a managed array before queuing, so the queued
                    // frame does not refer to the library's buffer.
                    byte[] managedBuf = new byte[nSize];
                    Marshal.Copy(pBuf, managedBuf, 0, nSize);
                    lock (queueLock)
                    {
                        // A null queue means liveStop has run, so the frame is dropped.
                        if (queue != null)
                        {
                            // The constructor receives height before width, in that order.
                            FrameContents fc = new FrameContents(managedBuf, nSize, pFrameInfo.nHeight, pFrameInfo.nWidth);
                            queue.Enqueue(fc);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }


        }

        /// <summary>
        /// Live-stream data callback registered by liveStream. A stream header opens and configures
        /// the decoding port once. Every other non-empty buffer is fed into that port, and data
        /// that arrives before a port exists is dropped.
        /// </summary>
        public void RealDataCallBack(Int32 lRealHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, IntPtr pUser)
        {
            switch (dwDataType)
            {
                case CHCNetSDK.NET_DVR_SYSHEAD:    //系统头

                    if (dwBufSize > 0)
                    {
                        // A port is already open, so this header is ignored. Later data is fed to
                        // the existing port.
                        if (m_lPort >= 0)
                        {
                            return; //同一时刻只允许起一个回放
                        }
                        // Failing to get a port, open the stream or start play ends setup early.
                        // Failures when setting the mode, display buffer or overlay are only
                        // recorded, and setup continues.
                        if (!PlayCtrl.PlayM4_GetPort(ref m_lPort))  //获取播放库未使用的通道号
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_GetPort failed, error code= " + iLastErr;
                            break;
                        }
                        if (!PlayCtrl.PlayM4_SetStreamOpenMode(m_lPort, PlayCtrl.STREAME_REALTIME))  //设置实时流播放模式
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "Set STREAME_REALTIME mode failed, error code= " + iLastErr;
                        }

                        // The header bytes open the stream with a 2×1024×1024 = 2,097,152-byte
                        // source buffer.
                        if (!PlayCtrl.PlayM4_OpenStream(m_lPort, pBuffer, (uint)dwBufSize, 2 * 1024 * 1024))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_OpenStream failed, error code= " + iLastErr;
                            break;
                        }
                        if (!PlayCtrl.PlayM4_SetDisplayBuf(m_lPort, 15))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_SetDisplayBuf failed, error code= " + iLastErr;
                        }
                        if (!PlayCtrl.PlayM4_SetOverlayMode(m_lPort, 0, 0)) //play off screen //播放库叠加模式
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_SetOverlayMode failed, error code= " + iLastErr;
                        }
                        m_fDisplayFun = new PlayCtrl.DECCBFUN(DecCallbackFUN);
                        // Registering the decode callback is the step that sends decoded frames
                        // into the queue. Play is then started with no window handle, so nothing
                        // is drawn on screen.
                        PlayCtrl.PlayM4_SetDecCallBackEx(m_lPort, m_fDisplayFun, IntPtr.Zero, 0);
                        if (!PlayCtrl.PlayM4_Play(m_lPort, IntPtr.Zero))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_Play failed, error code= " + iLastErr;
                            break;
                        }
                    }

                    break;
                case CHCNetSDK.NET_DVR_STREAMDATA:
                    // Feeds the data to the decoding port. If the library rejects it, the input is
                    // retried up to 999 times with 2 ms sleeps, blocking this callback for about 2
                    // seconds (999 × 2 = 1998 ms of sleep). After that the chunk is dropped.
                    if (dwBufSize > 0 && m_lPort != -1)
                    {
                        for (int i = 0; i < 999; i++)
                        {
                            if (PlayCtrl.PlayM4_InputData(m_lPort, pBuffer, dwBufSize))
                            {
                                break;
                            }
                            else
                            {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }
                    break;
                default: //码流数据
                    // Data types other than the header and the stream type are fed to the port in
                    // the same way, with the same 999-try limit.
                    if (dwBufSize > 0 && m_lPort != -1)
                    {
                        for (int i = 0; i < 999; i++)
                        {
                            if (PlayCtrl.PlayM4_InputData(m_lPort, pBuffer, dwBufSize))
                            {
                                break;
                            }
                            else
                            {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Playback data callback registered by Playback. It mirrors RealDataCallBack, except that
        /// play is started with m_ptrPlaybackHandle as the window argument. Because m_lPort is
        /// shared, a playback header that arrives while a live port is open is ignored, and
        /// playback data is fed into that live port.
        /// </summary>
        public void PlayDataCallBack(Int32 lPlayHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, UInt32 dwUser)
        {
            switch (dwDataType)
            {
                case CHCNetSDK.NET_DVR_SYSHEAD:    //系统头

                    if (dwBufSize > 0)
                    {
                        // Only one decoding port may exist, so a second header while one is open
                        // returns without changes.
                        if (m_lPort >= 0)
                        {
                            return; //同一时刻只允许起一个回放
                        }
                        if (!PlayCtrl.PlayM4_GetPort(ref m_lPort))  //获取播放库未使用的通道号
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_GetPort failed, error code= " + iLastErr;
                            break;
                        }
                        if (!PlayCtrl.PlayM4_SetStreamOpenMode(m_lPort, PlayCtrl.STREAME_REALTIME))  //设置实时流播放模式
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "Set STREAME_REALTIME mode failed, error code= " + iLastErr;
                        }

                        // Opens the stream with the header and the same 2,097,152-byte source
                        // buffer used for live video.
                        if (!PlayCtrl.PlayM4_OpenStream(m_lPort, pBuffer, (uint)dwBufSize, 2 * 1024 * 1024))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_OpenStream failed, error code= " + iLastErr;
                            break;
                        }
                        if (!PlayCtrl.PlayM4_SetDisplayBuf(m_lPort, 15))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_SetDisplayBuf failed, error code= " + iLastErr;
                        }
                        if (!PlayCtrl.PlayM4_SetOverlayMode(m_lPort, 0, 0)) //play off screen //播放库叠加模式
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_SetOverlayMode failed, error code= " + iLastErr;
                        }
                        m_fDisplayFun = new PlayCtrl.DECCBFUN(DecCallbackFUN);
                        PlayCtrl.PlayM4_SetDecCallBackEx(m_lPort, m_fDisplayFun, IntPtr.Zero, 0);
                        if (!PlayCtrl.PlayM4_Play(m_lPort, m_ptrPlaybackHandle))
                        {
                            iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                            str = "PlayM4_Play failed, error code= " + iLastErr;
                            break;
                        }
                    }

                    break;
                case CHCNetSDK.NET_DVR_STREAMDATA:
                    // Uses the same bounded retry as live data: at most 999 tries with 2 ms
                    // pauses, after which the chunk is dropped.
                    if (dwBufSize > 0 && m_lPort != -1)
                    {
                        for (int i = 0; i < 999; i++)
                        {
                            if (PlayCtrl.PlayM4_InputData(m_lPort, pBuffer, dwBufSize))
                            {
                                break;
                            }
                            else
                            {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }
                    break;
                default: //码流数据
                    // Other data types go through the same bounded feed loop.
                    if (dwBufSize > 0 && m_lPort != -1)
                    {
                        for (int i = 0; i < 999; i++)
                        {
                            if (PlayCtrl.PlayM4_InputData(m_lPort, pBuffer, dwBufSize))
                            {
                                break;
                            }
                            else
                            {
                                iLastErr = PlayCtrl.PlayM4_GetLastError(m_lPort);
                                str = "PlayM4_InputData failed, error code= " + iLastErr;
                                Thread.Sleep(2);
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Sends four fixed ISAPI GET requests in order: device info, proxy channels, channel
        /// status and video inputs. It returns their raw response texts as a JSON array of four
        /// strings. The format labels passed are not "json", so each element is the response text,
        /// not a wrapped object.
        /// </summary>
        internal string GetDeviceDetails(bool pullHealth)
        {
            string deviceDetails = JsonConvert.SerializeObject(new string[] {
                this.genericXMLRequest("GET", "/ISAPI/System/deviceInfo", "", "DeviceInfo"),
                this.genericXMLRequest("GET", "/ISAPI/ContentMgmt/InputProxy/channels", "", "Channels"),
                this.genericXMLRequest("GET", "/ISAPI/ContentMgmt/InputProxy/channels/status", "", "Status"),
                this.genericXMLRequest("GET", "/ISAPI/System/Video/inputs/channels", "", "Input") });
            return deviceDetails;
        }

        /// <summary>
        /// Sends one ISAPI request of the form "METHOD path" through the SDK's XML pass-through.
        /// The URL and the body are copied to unmanaged ANSI strings, and fixed output buffers of
        /// 3×1024×1024 = 3,145,728 bytes and a 16,384-byte status buffer are allocated. All four
        /// allocations are freed before the method returns, whatever the result.
        /// </summary>
        internal string genericXMLRequest(string method, string command, string input, string format = "xml")
        {
            // Reset so a later JSON wrapper reports 0 unless this request fails.
            iLastErr = 0;
            string ErrorInfo = null;

            CHCNetSDK.NET_DVR_XML_CONFIG_INPUT xmlStatusInput = new CHCNetSDK.NET_DVR_XML_CONFIG_INPUT();
            int bufferSize = Marshal.SizeOf(xmlStatusInput);
            xmlStatusInput.dwSize = (uint)bufferSize;
            string requestUrl = method + " " + command;
            uint requestUrlLength = (uint)requestUrl.Length;
            xmlStatusInput.lpRequestUrl = Marshal.StringToHGlobalAnsi(requestUrl);
            xmlStatusInput.dwRequestUrlLen = requestUrlLength;
            string inputString = input;
            xmlStatusInput.lpInBuffer = Marshal.StringToHGlobalAnsi(inputString);
            xmlStatusInput.dwInBufferSize = (uint)inputString.Length;


            CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT xmlStatusOutput = new CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT();
            xmlStatusOutput.dwSize = (uint)Marshal.SizeOf(xmlStatusInput);
            xmlStatusOutput.lpOutBuffer = Marshal.AllocHGlobal(3145728);
            xmlStatusOutput.dwOutBufferSize = 3145728;
            xmlStatusOutput.lpStatusBuffer = Marshal.AllocHGlobal(16384);
            xmlStatusOutput.dwStatusSize = 16384;


            // Requires a logged-in m_lUserID. The response text is written into lpOutBuffer.
            if (!CHCNetSDK.NET_DVR_STDXMLConfig(m_lUserID, ref xmlStatusInput, ref xmlStatusOutput))
            {
                iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                ErrorInfo = "NET_DVR_STDXMLConfig failed, error code= " + iLastErr;
            }
            ErrorInfo = Marshal.PtrToStringAnsi(xmlStatusOutput.lpOutBuffer);
            Marshal.FreeHGlobal(xmlStatusInput.lpRequestUrl);
            Marshal.FreeHGlobal(xmlStatusInput.lpInBuffer);
            Marshal.FreeHGlobal(xmlStatusOutput.lpOutBuffer);
            Marshal.FreeHGlobal(xmlStatusOutput.lpStatusBuffer);
            // format is compared case-insensitively. "json" wraps the text with the error code.
            // Any other value returns the text with each non-overlapping double newline collapsed:
            // "a\n\n\nb" becomes "a\n\nb".
            if (format.ToLower().Equals("json"))
            {
                return "{\"errorCode\" : \"" + iLastErr + "\", \"message\": \"" + ErrorInfo + "\"}";
            }
            return ErrorInfo.Replace("\n\n", "\n");
        }


        /// <summary>
        /// Searches the resolved channel for recordings between the two times. If any exist, it
        /// downloads that time range to an MP4 named after eventId in a fixed clip folder. Parse
        /// errors and out-of-range indexes are caught and returned as errorCode -4. The success
        /// response gives only the file name, not the full path.
        /// </summary>
        internal string ClipExtract(int cameraIndex, string startTime, string endTime, string eventId)
        {
            int lFindHandle = -1;
            int lGetFile = -1;
            int pos = 0;

            try
            {
                if (cameraIndex > -1)
                {
                    cameraIndex = ResolveChannel(cameraIndex);
                }
                else
                {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
                }

                string[] startTimeArray = startTime.Split('-');
                string[] endTimeArray = endTime.Split('-');
                CHCNetSDK.NET_DVR_FILECOND_V40 struFileCond_V40 = new CHCNetSDK.NET_DVR_FILECOND_V40();
                struFileCond_V40.lChannel = cameraIndex; //通道号
                // 0xff for both file type and lock state matches recordings of every type, locked
                // or not.
                struFileCond_V40.dwFileType = 0xff;
                struFileCond_V40.dwIsLocked = 0xff;
                struFileCond_V40.struStartTime.dwYear = (uint)Int32.Parse(startTimeArray[0]);
                struFileCond_V40.struStartTime.dwMonth = (uint)Int32.Parse(startTimeArray[1]);
                struFileCond_V40.struStartTime.dwDay = (uint)Int32.Parse(startTimeArray[2]);
                struFileCond_V40.struStartTime.dwHour = (uint)Int32.Parse(startTimeArray[3]);
                struFileCond_V40.struStartTime.dwMinute = (uint)Int32.Parse(startTimeArray[4]);
                struFileCond_V40.struStartTime.dwSecond = (uint)Int32.Parse(startTimeArray[5]);
                struFileCond_V40.struStopTime.dwYear = (uint)Int32.Parse(endTimeArray[0]);
                struFileCond_V40.struStopTime.dwMonth = (uint)Int32.Parse(endTimeArray[1]);
                struFileCond_V40.struStopTime.dwDay = (uint)Int32.Parse(endTimeArray[2]);
                struFileCond_V40.struStopTime.dwHour = (uint)Int32.Parse(endTimeArray[3]);
                struFileCond_V40.struStopTime.dwMinute = (uint)Int32.Parse(endTimeArray[4]);
                struFileCond_V40.struStopTime.dwSecond = (uint)Int32.Parse(endTimeArray[5]);
                lFindHandle = CHCNetSDK.NET_DVR_FindFile_V40(m_lUserID, ref struFileCond_V40);

                if (lFindHandle < 0)
                {
                    return "{\"errorCode\" : -2, \"errorMessage\": \"No data found\", \"EventID\": \"" + eventId + "\"}";
                }

                CHCNetSDK.NET_DVR_FINDDATA_V30 struFileData = new CHCNetSDK.NET_DVR_FINDDATA_V30();
                int count = 0;
                // Counts matching files. The SDK's "still searching" result loops straight back.
                // Both no-file results, and any other result, end the search.
                while (true)
                { //查找文件信息
                    
                    int result = CHCNetSDK.NET_DVR_FindNextFile_V30(lFindHandle, ref struFileData);
                    if (CHCNetSDK.NET_DVR_ISFINDING == result)
                    {
                        continue;
                    }
                    else if (CHCNetSDK.NET_DVR_FILE_SUCCESS == result)
                    {
                        count += 1;
                    }
                    else if (CHCNetSDK.NET_DVR_FILE_NOFIND == result || CHCNetSDK.NET_DVR_NOMOREFILE == result)
                    {
                        break;

                    }
                    else
                    {// getting the count failed
                        break;
                    }
                }
                
                // The search handle is closed before the download starts; only the count is needed
                // from it.
                CHCNetSDK.NET_DVR_FindClose_V30(lFindHandle);
                if(count > 0)
                {
                    string clipFolder = Path.GetFullPath(@"C:\melraro\clips\");
                    string path = Path.GetFullPath(Path.Combine(clipFolder, eventId + ".mp4"));
                    // Rejects an eventId whose combined full path leaves the clip folder, for
                    // example one containing "..\".
                    if (!path.StartsWith(clipFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
                    }
                    CHCNetSDK.NET_DVR_PLAYCOND struPlayCond = new CHCNetSDK.NET_DVR_PLAYCOND();
                    struPlayCond.dwChannel = (uint)cameraIndex;
                    struPlayCond.struStartTime.dwYear = (uint)Int32.Parse(startTimeArray[0]);
                    struPlayCond.struStartTime.dwMonth = (uint)Int32.Parse(startTimeArray[1]);
                    struPlayCond.struStartTime.dwDay = (uint)Int32.Parse(startTimeArray[2]);
                    struPlayCond.struStartTime.dwHour = (uint)Int32.Parse(startTimeArray[3]);
                    struPlayCond.struStartTime.dwMinute = (uint)Int32.Parse(startTimeArray[4]);
                    struPlayCond.struStartTime.dwSecond = (uint)Int32.Parse(startTimeArray[5]);
                    struPlayCond.struStopTime.dwYear = (uint)Int32.Parse(endTimeArray[0]);
                    struPlayCond.struStopTime.dwMonth = (uint)Int32.Parse(endTimeArray[1]);
                    struPlayCond.struStopTime.dwDay = (uint)Int32.Parse(endTimeArray[2]);
                    struPlayCond.struStopTime.dwHour = (uint)Int32.Parse(endTimeArray[3]);
                    struPlayCond.struStopTime.dwMinute = (uint)Int32.Parse(endTimeArray[4]);
                    struPlayCond.struStopTime.dwSecond = (uint)Int32.Parse(endTimeArray[5]);
                    // The download covers the whole requested time range, not the individual files
                    // counted above.
                    lGetFile = CHCNetSDK.NET_DVR_GetFileByTime_V40(m_lUserID, path, ref struPlayCond);

                    if (lGetFile < 0)
                    {
                        return "{\"errorCode\" : -2, \"errorMessage\": \"No data found\", \"EventID\": \"" + eventId + "\"}";
                    }
                    uint passby = 0;
                    // The download does not progress until PLAYSTART is sent on its handle.
                    if (!CHCNetSDK.NET_DVR_PlayBackControl_V40(lGetFile, CHCNetSDK.NET_DVR_PLAYSTART, IntPtr.Zero, 0, IntPtr.Zero, ref passby))
                    {
                        return "{\"errorCode\" : -2, \"errorMessage\": \"No data found\", \"EventID\": \"" + eventId + "\"}";
                    }

                    bool downloadRes = false;
                    // Gives up after about ten minutes, so a position that stalls cannot hang the request.
                    for (int wait = 0; wait < 600; wait++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        pos = CHCNetSDK.NET_DVR_GetDownloadPos(lGetFile);
                        // A position of 100 means the download finished. 200 or any negative value
                        // ends the wait as a failure, and any other value keeps polling once a
                        // second.
                        if (pos == 100)
                        {
                            downloadRes = true;
                            CHCNetSDK.NET_DVR_StopGetFile(lGetFile);

                            break;
                        }
                        else if (pos == 200 || pos < 0)
                        {
                            break;
                        }
                    }
                    if (downloadRes)
                    { //* download success
                        return "{\"errorCode\" : 0, \"errorMessage\": \"Clip downloaded successfully\", \"path\": \"" + eventId + ".mp4\"}";
                    }
                    else
                    { //* the network was not good at this time and the downloading was failed
                        // Stops the download handle on every failure or timeout path, as the
                        // success path does.
                        CHCNetSDK.NET_DVR_StopGetFile(lGetFile);
                        return "{\"errorCode\" : -3, \"errorMessage\": \"Download failed due to network abnormal\", \"EventID\": \"" + eventId + "\"}";
                    }
                    
                }
                return "{\"errorCode\" : -2, \"errorMessage\": \"No data found\", \"EventID\": \"" + eventId + "\"}";

            }
            catch (Exception e)
            {
                return "{\"errorCode\" : -4, \"errorMessage\": \"Exception\", \"data\": \"" + eventId + "\"}";
            }
        }

        /// <summary>
        /// Does nothing when no playback is open. Otherwise it stops playback, drops the delegate,
        /// resets the handle, and stops, closes and frees the decoding port if one is open.
        /// </summary>
        internal void playbackStop()
        {
            if(m_lPlayHandle < 0)
            {
                return;
            }
            CHCNetSDK.NET_DVR_StopPlayBack(m_lPlayHandle);
            playbackData = null;
            m_lPlayHandle = -1;
            if (m_lPort >= 0)
            {
                PlayCtrl.PlayM4_Stop(m_lPort);
                PlayCtrl.PlayM4_CloseStream(m_lPort);
                PlayCtrl.PlayM4_FreePort(m_lPort);
                m_lPort = -1;
            }
        }

        /// <summary>
        /// Only the command "close", in any letter case, has an effect. Every command returns the
        /// same success response, and cameraIndex and value are not read.
        /// </summary>
        internal string playbackControl(int cameraIndex, string strCommand, string value)
        {
            if (strCommand.ToLower() == "close")
            {
                playbackStop();
            }
            return "{\"errorCode\" : 0, \"errorMessage\": \"Control success\", \"DeviceID\": \"" + deviceId + "\"}";
        }

        /// <summary>
        /// Lists recordings on the resolved channel between the two times as JSON of the form
        /// {"data":[...]}. Each entry has recordtype, starttime, endtime and utc false. With no
        /// matches the result is errorCode -1, and a caught exception gives -3.
        /// </summary>
        internal string ClipInfoList(int cameraIndex, string startTime, string endTime)
        {
            List<dynamic> clipInfoList = new List<dynamic>();

            int lFindHandle = -1;
            try
            {
                if (cameraIndex > -1)
                {
                    cameraIndex = ResolveChannel(cameraIndex);
                }
                else
                {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"Invalid command\", \"DeviceID\": \"" + deviceId + "\"}";
                }

                string[] startTimeArray = startTime.Split('-');
                string[] endTimeArray = endTime.Split('-');
                CHCNetSDK.NET_DVR_FILECOND_V40 struFileCond_V40 = new CHCNetSDK.NET_DVR_FILECOND_V40();
                struFileCond_V40.lChannel = cameraIndex; //通道号
                struFileCond_V40.dwFileType = 0xff;
                struFileCond_V40.dwIsLocked = 0xff;
                struFileCond_V40.struStartTime.dwYear = (uint)Int32.Parse(startTimeArray[0]);
                struFileCond_V40.struStartTime.dwMonth = (uint)Int32.Parse(startTimeArray[1]);
                struFileCond_V40.struStartTime.dwDay = (uint)Int32.Parse(startTimeArray[2]);
                struFileCond_V40.struStartTime.dwHour = (uint)Int32.Parse(startTimeArray[3]);
                struFileCond_V40.struStartTime.dwMinute = (uint)Int32.Parse(startTimeArray[4]);
                struFileCond_V40.struStartTime.dwSecond = (uint)Int32.Parse(startTimeArray[5]);
                struFileCond_V40.struStopTime.dwYear = (uint)Int32.Parse(endTimeArray[0]);
                struFileCond_V40.struStopTime.dwMonth = (uint)Int32.Parse(endTimeArray[1]);
                struFileCond_V40.struStopTime.dwDay = (uint)Int32.Parse(endTimeArray[2]);
                struFileCond_V40.struStopTime.dwHour = (uint)Int32.Parse(endTimeArray[3]);
                struFileCond_V40.struStopTime.dwMinute = (uint)Int32.Parse(endTimeArray[4]);
                struFileCond_V40.struStopTime.dwSecond = (uint)Int32.Parse(endTimeArray[5]);
                lFindHandle = CHCNetSDK.NET_DVR_FindFile_V40(m_lUserID, ref struFileCond_V40);

                if (lFindHandle < 0)
                {
                    return "{\"errorCode\" : -2, \"errorMessage\": \"No data found\", \"DeviceID\": \"" + deviceId + "\"}";
                }

                CHCNetSDK.NET_DVR_FINDDATA_V30 struFileData = new CHCNetSDK.NET_DVR_FINDDATA_V30();
                int count = 0;
                while (true)
                { //查找文件信息
                    
                    int result = CHCNetSDK.NET_DVR_FindNextFile_V30(lFindHandle, ref struFileData);
                    if (CHCNetSDK.NET_DVR_ISFINDING == result)
                    {
                        continue;
                    }
                    else if (CHCNetSDK.NET_DVR_FILE_SUCCESS == result)
                    {
                        dynamic clip = new System.Dynamic.ExpandoObject(); 
                        clip.recordtype = "continuous";
                        // File type 0 is reported as "continuous" and any other file type as
                        // "event".
                        if (struFileData.byFileType != 0)
                        {
                            clip.recordtype = "event";
                        }
                        // Parts are written without zero padding. Month 3, day 7, 9:05:00 appear
                        // as "-3-7 9:5:0" after the year.
                        clip.starttime = Convert.ToString(struFileData.struStartTime.dwYear) + "-" + Convert.ToString(struFileData.struStartTime.dwMonth) + "-" + Convert.ToString(struFileData.struStartTime.dwDay)
                                            + " " + Convert.ToString(struFileData.struStartTime.dwHour)
                                         +  ":" + Convert.ToString(struFileData.struStartTime.dwMinute) + ":" + Convert.ToString(struFileData.struStartTime.dwSecond);
                        clip.endtime = Convert.ToString(struFileData.struStopTime.dwYear) + "-" + Convert.ToString(struFileData.struStopTime.dwMonth) + "-" + Convert.ToString(struFileData.struStopTime.dwDay)
                                         + " " + Convert.ToString(struFileData.struStopTime.dwHour)
                                         + ":" + Convert.ToString(struFileData.struStopTime.dwMinute) + ":" + Convert.ToString(struFileData.struStopTime.dwSecond);
                        clip.utc = false;

                        clipInfoList.Add(clip);
                        count += 1;
                    }
                    else if (CHCNetSDK.NET_DVR_FILE_NOFIND == result || CHCNetSDK.NET_DVR_NOMOREFILE == result)
                    {
                        break;
                    }
                    else
                    {// getting the count failed
                        break;
                    }
                }
                // The search handle is closed only after the loop ends, whichever branch ended it.
                CHCNetSDK.NET_DVR_FindClose_V30(lFindHandle);
                if(count > 0)
                {
                    dynamic ret = new System.Dynamic.ExpandoObject();
                    ret.data = clipInfoList;
                    return JsonConvert.SerializeObject(ret);
                }
                return "{\"errorCode\" : -1, \"errorMessage\": \"No data found\", \"DeviceID\": \"" + deviceId + "\"}";

            }
            catch (Exception e)
            {
                return "{\"errorCode\" : -3, \"errorMessage\": \"Execution failed\", \"DeviceID\": \"" + deviceId + "\"}";
            }
        }
    }
}
