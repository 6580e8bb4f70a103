// Stand-in for the hikproconnect cloud SDK wrapper class GarleTia (ZaldaVo_* functions); not the vendor's code.
// A small managed simulation of the cloud platform and two devices: "GT0000001" (an NVR with 4 channels) and "GT0000002"
// (a camera with 1 channel), recording continuously in one file per hour over the last 24 hours. Live view, playback,
// download and voice talk run on their own threads and raise the callbacks there (a header, then H.264 Annex-B frames);
// a window handle given to live view or playback gets a picture drawn at run time. The log (GarleTia.log, level 2 unless
// set) goes to the configured log path, or beside the program when none is set. Only the members the callers use.
// One source compiled into proxyServer (namespace proxyServer.DorderixProConnect) and into DalviMex (DALVIMEX defined,
// namespace DalviMex), since the parameter structs it takes are internal to each program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#if DALVIMEX
using System.Windows.Forms;
namespace DalviMex
#else
namespace proxyServer.DorderixProConnect
#endif
{
    internal static class GarleTia
    {
        // Error codes returned by ZaldaVo_GetLastError. 5 (no such handle) is what the callers tolerate on stop.
        private const int ERR_NOT_INIT = 2, ERR_PARAM = 3, ERR_DEVICE = 4, ERR_HANDLE = 5, ERR_CHANNEL = 6, ERR_NO_RECORD = 7;
        private const int Width = 352, Height = 288, FrameMs = 200;

        private class Device { public string Serial, Name, Type, Added; public int Main, Sub, Channels; }

        private class Session
        {
            public string Kind, Serial;
            public int Handle, Channel, Scale = 1, Frames;
            public IntPtr Wnd, User;
            public DateTime Time, End;
            public volatile bool Paused, Stop;
            public bool Sound;
            public long BytesIn;
            public Rectangle Zoom;
            public Action<int, int, byte[]> Send;
            public Thread Thread;
#if DALVIMEX
            public Control Target;
#endif
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
        }

        [ThreadStatic] private static int lastError;
        private static bool inited;
        private static readonly List<Device> devices = new List<Device>();
        private static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private static readonly HashSet<IntPtr> buffers = new HashSet<IntPtr>();
        private static int nextHandle;
        private static string platformAddr = "", arcId = "", arcKey = "", ak = "", sk = "", logPath = "";
        private static int logLevel = 2, streamMode;

        private static bool Fail(int code) { lastError = code; return false; }
        private static int FailHandle(int code) { lastError = code; return -1; }

        private static void Log(string text)
        {
            if (logLevel <= 0) return;
            string dir = string.IsNullOrEmpty(logPath) ? AppDomain.CurrentDomain.BaseDirectory : logPath;
            try { lock (buffers) File.AppendAllText(Path.Combine(dir, "GarleTia.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public static int ZaldaVo_GetLastError() => lastError;

        public static bool ZaldaVo_Init(string id, string key)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) return Fail(ERR_PARAM);
            lock (devices)
            {
                if (!inited)
                {
                    devices.Clear();
                    devices.Add(new Device { Serial = "GT0000001", Name = "Lobby NVR", Type = "NVR-4CH", Main = 2, Sub = 1, Channels = 4, Added = "2024-01-08 09:30:00" });
                    devices.Add(new Device { Serial = "GT0000002", Name = "Gate Camera", Type = "IPC-2MP", Main = 1, Sub = 0, Channels = 1, Added = "2024-02-12 14:05:00" });
                }
                inited = true;
                arcId = id;
                arcKey = key;
            }
            Log("ZaldaVo_Init " + id);
            return true;
        }

        public static bool ZaldaVo_Fini()
        {
            if (!inited) return Fail(ERR_NOT_INIT);
            List<int> open;
            lock (sessions) open = sessions.Keys.ToList();
            foreach (int h in open) Close(h, null);
            inited = false;
            Log("ZaldaVo_Fini");
            return true;
        }

        public static int ZaldaVo_GetSDKVersion(byte[] v)
        {
            byte[] text = Encoding.ASCII.GetBytes("1.0.0 (stand-in)");
            if (v == null || v.Length <= text.Length) return FailHandle(ERR_PARAM);
            Array.Clear(v, 0, v.Length);
            Array.Copy(text, v, text.Length);
            return text.Length;
        }

        public static bool ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE t, IntPtr p)
        {
            if (p == IntPtr.Zero) return Fail(ERR_PARAM);
            switch (t)
            {
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR:
                    string addr = Marshal.PtrToStructure<ZaldaVo_PLATFORM_ADDR>(p).szAddr;
                    if (!Uri.TryCreate(addr, UriKind.Absolute, out Uri uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return Fail(ERR_PARAM);
                    platformAddr = addr;
                    break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_ARC_AUTH:
                    var arc = Marshal.PtrToStructure<ZaldaVo_ARC_AUTH>(p);
                    arcId = arc.szARCID ?? "";
                    arcKey = arc.szARCKey ?? "";
                    break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH:
                    var auth = Marshal.PtrToStructure<ZaldaVo_AK_AUTH>(p);
                    ak = auth.szAK ?? "";
                    sk = auth.szSK ?? "";
                    break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE:
                    int mode = Marshal.PtrToStructure<ZaldaVo_STREAM_MODE>(p).iMode;
                    if (mode != 0 && mode != 1) return Fail(ERR_PARAM);
                    streamMode = mode;
                    break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_LOG:
                    var log = Marshal.PtrToStructure<ZaldaVo_LOG_CONFIG>(p);
                    if (log.iLevel < 0 || log.iLevel > 4) return Fail(ERR_PARAM);
                    logLevel = log.iLevel;
                    logPath = log.szPath ?? "";
                    break;
                default:
                    return Fail(ERR_PARAM);
            }
            Log("ZaldaVo_SetLocalConfig " + t);
            return true;
        }

        public static bool ZaldaVo_GetLocalConfig(out IntPtr p, ZaldaVo_LOCAL_CFG_TYPE t)
        {
            object value;
            switch (t)
            {
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR: value = new ZaldaVo_PLATFORM_ADDR { szAddr = platformAddr }; break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_ARC_AUTH: value = new ZaldaVo_ARC_AUTH { szARCID = arcId, szARCKey = arcKey }; break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH: value = new ZaldaVo_AK_AUTH { szAK = ak, szSK = sk }; break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE: value = new ZaldaVo_STREAM_MODE { iMode = streamMode }; break;
                case ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_LOG: value = new ZaldaVo_LOG_CONFIG { iLevel = logLevel, szPath = logPath }; break;
                default: p = IntPtr.Zero; return Fail(ERR_PARAM);
            }
            p = Marshal.AllocHGlobal(Marshal.SizeOf(value));
            Marshal.StructureToPtr(value, p, false);
            lock (buffers) buffers.Add(p);
            return true;
        }

        // Frees a buffer this SDK handed out; any other pointer, IntPtr.Zero included, is left alone.
        public static void ZaldaVo_FreeBuf(IntPtr p)
        {
            lock (buffers)
            {
                if (buffers.Remove(p)) Marshal.FreeHGlobal(p);
            }
        }

        private static IntPtr Buffer(byte[] data)
        {
            IntPtr p = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            lock (buffers) buffers.Add(p);
            return p;
        }

        public static bool ZaldaVo_CmdWH(string url, string method, string body, out IntPtr ret, ref int len) => Command(url, body, out ret, ref len);

        public static bool ZaldaVo_CmdWE(string url, string method, string body, out IntPtr ret, ref int len) => Command(url, body, out ret, ref len);

        // Answers the platform's JSON requests from the device set held here.
        private static bool Command(string url, string body, out IntPtr ret, ref int len)
        {
            ret = IntPtr.Zero;
            if (!inited) return Fail(ERR_NOT_INIT);
            if (string.IsNullOrEmpty(platformAddr) || string.IsNullOrEmpty(url)) return Fail(ERR_PARAM);
            object answer;
            lock (devices)
            {
                try { answer = Answer(url, body ?? ""); }
                catch (JsonException) { answer = new { errorCode = "400", message = "bad request body" }; }
            }
            byte[] data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(answer));
            ret = Buffer(data);
            len = data.Length;
            return true;
        }

        private static object Answer(string url, string body)
        {
            switch (url)
            {
                case "/arc/sdk/v1/device/list":
                    JObject page = JObject.Parse(body);
                    int position = (int?)page["position"] ?? 0, max = (int?)page["maxResult"] ?? 20;
                    var list = devices.Skip(position).Take(max).Select(d => new
                    {
                        deviceName = d.Name, deviceSerial = d.Serial, deviceType = d.Type, deviceVersion = "V1.0.0 build 240101",
                        mainCategory = d.Main, subCategory = d.Sub, deviceOnlineStatus = 1, isSubscribed = 0, deviceAddTime = d.Added
                    }).ToList();
                    return new { errorCode = "0", message = "success", data = new { totalNum = devices.Count, matchNum = list.Count, list } };
                case "/arc/sdk/v1/relevance/remove":
                    string serial = (string)JObject.Parse(body)["deviceSerial"];
                    if (devices.RemoveAll(d => d.Serial == serial) == 0) return new { errorCode = "20002", message = "device not found" };
                    return new { errorCode = "0", message = "success" };
                case "/api/lapp/device/camera/list":
                    Device dev = devices.FirstOrDefault(d => d.Serial == body.Trim());
                    if (dev == null) return new { code = "20002", msg = "device not found", data = (object)null };
                    return new
                    {
                        code = "200", msg = "success",
                        data = Enumerable.Range(1, dev.Channels).Select(c => new { deviceSerial = dev.Serial, channelNo = c, channelName = dev.Name + " " + c })
                    };
            }
            return new { errorCode = "404", message = "unknown url" };
        }

        private static Device Find(string serial, int channel)
        {
            if (!inited) { lastError = ERR_NOT_INIT; return null; }
            Device d;
            lock (devices) d = devices.FirstOrDefault(x => x.Serial == serial);
            if (d == null) { lastError = ERR_DEVICE; return null; }
            if (channel < 1 || channel > d.Channels) { lastError = ERR_CHANNEL; return null; }
            return d;
        }

        private static Session Get(int h, string kind)
        {
            lock (sessions)
            {
                if (sessions.TryGetValue(h, out Session s) && s.Kind == kind) return s;
            }
            lastError = ERR_HANDLE;
            return null;
        }

        private static bool ParseTime(string text, out DateTime time) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time);

        // Recordings exist over the last 24 hours; false when [start, end) holds none.
        private static bool Recorded(string start, string stop, out DateTime from, out DateTime to)
        {
            DateTime now = DateTime.Now;
            if (!ParseTime(start, out from) | !ParseTime(stop, out to)) return false;
            if (from < now.AddHours(-24)) from = now.AddHours(-24);
            if (to > now) to = now;
            return from < to;
        }

        // Registers a session and starts its thread, which waits briefly (the connection set-up) and then runs body.
        private static int Open(Session s, Action<Session> body)
        {
#if DALVIMEX
            // The window is kept as a control, since a control may change its handle while it is shown.
            s.Target = s.Wnd == IntPtr.Zero ? null : Control.FromHandle(s.Wnd);
#endif
            lock (sessions)
            {
                s.Handle = nextHandle++;
                sessions.Add(s.Handle, s);
            }
            s.Thread = new Thread(() => { s.Wake.WaitOne(100); if (!s.Stop) body(s); }) { IsBackground = true, Name = "GarleTia " + s.Kind };
            s.Thread.Start();
            lastError = 0;
            Log("start " + s.Kind + " " + s.Serial + " ch" + s.Channel + " handle " + s.Handle);
            return s.Handle;
        }

        // Stops a session and waits for its thread, so no callback comes after the stop returns.
        private static bool Close(int h, string kind)
        {
            Session s;
            lock (sessions)
            {
                if (!sessions.TryGetValue(h, out s) || (kind != null && s.Kind != kind)) return Fail(ERR_HANDLE);
                sessions.Remove(h);
            }
            s.Stop = true;
            s.Wake.Set();
            if (Thread.CurrentThread != s.Thread) s.Thread.Join(5000);
#if DALVIMEX
            Show(s, false);
#endif
            Log("stop " + s.Kind + " handle " + h + (s.Kind == "voicetalkstream" ? ", " + s.BytesIn + " bytes received" : ""));
            return true;
        }

        private static void Raise(Session s, int type, int subType, byte[] data) => s.Send?.Invoke(type, subType, data);

        private static Action<int, int, byte[]> Sender(Action<int, int, IntPtr, int> callback)
        {
            return (type, subType, data) =>
            {
                IntPtr p = data == null ? IntPtr.Zero : Marshal.AllocHGlobal(data.Length);
                try
                {
                    if (data != null) Marshal.Copy(data, 0, p, data.Length);
                    callback(type, subType, p, data == null ? 0 : data.Length);
                }
                finally { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
            };
        }

        private static byte[] Header(Session s) =>
            Encoding.ASCII.GetBytes(("GTSH H264 " + Width + "x" + Height + " " + s.Serial + " ch" + s.Channel).PadRight(40).Substring(0, 40));

        // One H.264 Annex-B access unit: SPS and PPS before every 25th (IDR) frame, then a slice carrying the frame number.
        private static byte[] Frame(Session s)
        {
            var nal = new List<byte>();
            bool key = s.Frames % 25 == 0;
            if (key) nal.AddRange(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1E, 0xAB, 0x40, 0xB0, 0x4B, 0x20, 0, 0, 0, 1, 0x68, 0xCE, 0x38, 0x80 });
            nal.AddRange(new byte[] { 0, 0, 0, 1, (byte)(key ? 0x65 : 0x41), 0x88, 0x84 });
            nal.AddRange(BitConverter.GetBytes(s.Frames));
            nal.AddRange(Encoding.ASCII.GetBytes(s.Time.ToString("yyyyMMddHHmmss")));
            s.Frames++;
            return nal.ToArray();
        }

        private static Bitmap Picture(Session s)
        {
            var bmp = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 14))
            {
                g.Clear(Color.FromArgb(30, 40, 60 + 30 * (s.Channel % 4)));
                int x = (int)(s.Time.TimeOfDay.TotalSeconds * 20 % Width);
                g.FillRectangle(Brushes.Orange, x, Height - 40, 30, 30);
                g.DrawString(s.Serial + "  channel " + s.Channel + "\n" + s.Time.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + s.Kind + (s.Paused ? " (paused)" : ""),
                    font, Brushes.White, 10, 10);
            }
            if (s.Zoom.Width <= 0 || s.Zoom.Height <= 0) return bmp;
            var zoomed = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(zoomed)) g.DrawImage(bmp, new Rectangle(0, 0, Width, Height), s.Zoom, GraphicsUnit.Pixel);
            bmp.Dispose();
            return zoomed;
        }

#if DALVIMEX
        // Draws into the caller's window, the way the SDK's renderer would, else clears it. The picture is drawn on the
        // window's thread: libgdiplus text drawing on several threads at once can crash the process.
        private static void Show(Session s, bool draw)
        {
            Control c = s.Target;
            if (c == null || !c.IsHandleCreated || c.IsDisposed) return;
            try
            {
                c.BeginInvoke((MethodInvoker)(() =>
                {
                    Bitmap picture = draw ? Picture(s) : null;
                    Image old = c.BackgroundImage;
                    c.BackgroundImageLayout = ImageLayout.Stretch;
                    c.BackgroundImage = picture;
                    old?.Dispose();
                }));
            }
            catch (InvalidOperationException) { }
        }
#endif

        // Live view and playback: header, then a frame every FrameMs; playback time moves with the scale and stops at the end.
        private static void Stream(Session s)
        {
            Raise(s, 0, 1, Header(s));
            while (!s.Stop)
            {
                if (!s.Paused)
                {
                    if (s.Kind == "playback")
                    {
                        s.Time = s.Time.AddMilliseconds(FrameMs * Speed(s.Scale));
                        if (s.Time >= s.End) { Raise(s, 1, 5, null); break; }
                    }
                    else s.Time = DateTime.Now;
                    Raise(s, 0, 2, Frame(s));
#if DALVIMEX
                    if (s.Wnd != IntPtr.Zero) Show(s, true);
#endif
                }
                s.Wake.WaitOne(FrameMs);
            }
        }

        // Scale codes: 1 = 1X, then 2X, 1/2X, 4X, 1/4X, 8X, 1/8X, 16X, 1/16X.
        private static double Speed(int scale) => scale % 2 == 0 ? Math.Pow(2, scale / 2) : Math.Pow(0.5, (scale - 1) / 2);

        public static int ZaldaVo_StartRealPlay(string dev, int ch, ref ZaldaVo_PREVIEW_PARAM p, IntPtr u)
        {
            if (Find(dev, ch) == null) return -1;
            if (p.iStreamType < 0 || p.iStreamType > 1) return FailHandle(ERR_PARAM);
            PreviewCallBack cb = p.pDataCallBack;
            var s = new Session { Kind = "realplay", Serial = dev, Channel = ch, Wnd = p.hPlayWnd, User = u, Time = DateTime.Now };
            if (cb != null) s.Send = Sender((t, st, d, l) => cb(s.Handle, t, st, d, l, u));
            return Open(s, Stream);
        }

        public static bool ZaldaVo_StopRealPlay(int h) => Close(h, "realplay");

        public static bool ZaldaVo_OpenRealPlaySound(int h) => Sound(Get(h, "realplay"), true);

        public static bool ZaldaVo_CloseRealPlaySound(int h) => Sound(Get(h, "realplay"), false);

        private static bool Sound(Session s, bool on)
        {
            if (s == null) return false;
            s.Sound = on;
            return true;
        }

        public static int ZaldaVo_StartPlayBack(string dev, ref ZaldaVo_PLAYBACK_PARAM p, IntPtr u)
        {
            if (Find(dev, p.iChannelNo) == null) return -1;
            if (!Recorded(p.szStartTime, p.szStopTime, out DateTime from, out DateTime to)) return FailHandle(ERR_NO_RECORD);
            PlayBackCallBack cb = p.pDataCallBack;
            var s = new Session { Kind = "playback", Serial = dev, Channel = p.iChannelNo, Wnd = p.hPlayWnd, User = u, Time = from, End = to };
            if (cb != null) s.Send = Sender((t, st, d, l) => cb(s.Handle, t, st, d, l, u));
            return Open(s, Stream);
        }

        public static bool ZaldaVo_StopPlayBack(int h) => Close(h, "playback");

        public static bool ZaldaVo_PlayBackPause(int h) => Pause(Get(h, "playback"), true);

        public static bool ZaldaVo_PlayBackResume(int h) => Pause(Get(h, "playback"), false);

        private static bool Pause(Session s, bool paused)
        {
            if (s == null) return false;
            if (s.Paused == paused) return Fail(ERR_PARAM);
            s.Paused = paused;
            return true;
        }

        public static bool ZaldaVo_SetPlayBackScale(int h, int scale)
        {
            Session s = Get(h, "playback");
            if (s == null) return false;
            if (scale < 1 || scale > 9) return Fail(ERR_PARAM);
            s.Scale = scale;
            return true;
        }

        public static bool ZaldaVo_OpenPlayBackSound(int h) => Sound(Get(h, "playback"), true);

        public static bool ZaldaVo_ClosePlayBackSound(int h) => Sound(Get(h, "playback"), false);

        public static bool ZaldaVo_GetPlayBackPictureSize(int h, ref int w, ref int hh)
        {
            if (Get(h, "playback") == null) return false;
            w = Width;
            hh = Height;
            return true;
        }

        // Region 0 with enable set zooms into the rectangle at pIn (picture pixels); enable false shows the whole picture.
        public static bool ZaldaVo_PlayBackZoomIn(int h, int region, IntPtr pOut, IntPtr pIn, bool enable)
        {
            Session s = Get(h, "playback");
            if (s == null) return false;
            if (!enable) { s.Zoom = Rectangle.Empty; return true; }
            if (region != 0 || pIn == IntPtr.Zero) return Fail(ERR_PARAM);
            ZALDAVO_RECT r = Marshal.PtrToStructure<ZALDAVO_RECT>(pIn);
            if (r.right <= r.left || r.bottom <= r.top) return Fail(ERR_PARAM);
            s.Zoom = Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
            return true;
        }

        // The month counts from 0, as the struct says.
        public static bool ZaldaVo_GetPlayCtrlSystemTime(int h, ref ZALDAVO_PLAY_SYSTEM_TIME t)
        {
            Session s = Get(h, "playback");
            if (s == null) return false;
            DateTime now = s.Time;
            t.dwYear = (ulong)now.Year; t.dwMon = (ulong)now.Month - 1; t.dwDay = (ulong)now.Day;
            t.dwHour = (ulong)now.Hour; t.dwMin = (ulong)now.Minute; t.dwSec = (ulong)now.Second; t.dwMs = (ulong)now.Millisecond;
            return true;
        }

        public static bool ZaldaVo_PlayBackManualSnap(int h, PICTURE_TYPE t, out IntPtr buf, ref int size)
        {
            buf = IntPtr.Zero;
            Session s = Get(h, "playback");
            if (s == null) return false;
            using (Bitmap picture = Picture(s))
            using (var ms = new MemoryStream())
            {
                picture.Save(ms, t == PICTURE_TYPE.ZaldaVo_BMP ? ImageFormat.Bmp : ImageFormat.Jpeg);
                buf = Buffer(ms.ToArray());
                size = (int)ms.Length;
            }
            return true;
        }

        // Delivers the files of the range as one type-20 JSON message, then the search end (21), on the search's own
        // thread after this call returns.
        public static int ZaldaVo_StartSearchFile(string dev, ref ZaldaVo_SEARCH_PARAM p, IntPtr u)
        {
            if (Find(dev, p.iChannelNo) == null) return -1;
            if (!ParseTime(p.szStartTime, out _) || !ParseTime(p.szStopTime, out _) || p.pCallBack == null) return FailHandle(ERR_PARAM);
            SearchFileCallBack cb = p.pCallBack;
            var files = new List<object>();
            if (Recorded(p.szStartTime, p.szStopTime, out DateTime from, out DateTime to))
            {
                for (DateTime hour = from.Date.AddHours(from.Hour); hour < to; hour = hour.AddHours(1))
                {
                    DateTime a = hour < from ? from : hour, b = hour.AddHours(1) > to ? to : hour.AddHours(1);
                    files.Add(new
                    {
                        Crypt = 0, EndTime = b.ToString("yyyy-MM-dd HH:mm:ss"), FileSource = 0, KeyCheckSum = "", ServerIP = "",
                        StartTime = a.ToString("yyyy-MM-dd HH:mm:ss"), StorageVersion = 1, VideoType = p.iRecordType
                    });
                }
            }
            byte[] json = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new { FileList = files, FileSize = files.Count }));
            var s = new Session { Kind = "search", Serial = dev, Channel = p.iChannelNo, User = u };
            s.Send = Sender((t, st, d, l) => cb(s.Handle, t, d, l, u));
            return Open(s, x => { if (files.Count > 0) Raise(x, 20, 0, json); Raise(x, 21, 0, null); });
        }

        public static bool ZaldaVo_StopSearchFile(int h) => Close(h, "search");

        // Sends the range as data blocks (one per 10 seconds of video, at most 60), then the download end (type 1, 14).
        public static int ZaldaVo_StartDownloadFile(string dev, ref ZaldaVo_DOWNLOAD_PARAM p, IntPtr u)
        {
            if (Find(dev, p.iChannelNo) == null) return -1;
            if (p.pDataCallBack == null) return FailHandle(ERR_PARAM);
            if (!Recorded(p.szStartTime, p.szStopTime, out DateTime from, out DateTime to)) return FailHandle(ERR_NO_RECORD);
            DownloadCallBack cb = p.pDataCallBack;
            var s = new Session { Kind = "download", Serial = dev, Channel = p.iChannelNo, User = u, Time = from, End = to };
            s.Send = Sender((t, st, d, l) => cb(s.Handle, t, st, d, l, u));
            return Open(s, x =>
            {
                Raise(x, 0, 1, Header(x));
                int blocks = Math.Min(60, Math.Max(1, (int)((x.End - x.Time).TotalSeconds / 10)));
                for (int i = 0; i < blocks && !x.Stop; i++)
                {
                    x.Time = x.Time.AddSeconds(10);
                    Raise(x, 0, 2, Frame(x));
                    x.Wake.WaitOne(20);
                }
                if (!x.Stop) Raise(x, 1, 14, null);
            });
        }

        public static bool ZaldaVo_StopDownloadFile(int h) => Close(h, "download");

        // Voice talk: the start message (16) goes to the callback once the talk is set up.
        public static int ZaldaVo_StartVoiceTalk(string dev, ref ZaldaVo_VOICETALK_PARAM p, IntPtr u)
        {
            if (Find(dev, p.iChannelNo) == null) return -1;
            VoiceTalkMsgCallBack cb = p.pCallBack;
            var s = new Session { Kind = "voicetalk", Serial = dev, Channel = p.iChannelNo, User = u };
            return Open(s, x => cb?.Invoke(x.Handle, 16, u));
        }

        public static bool ZaldaVo_StopVoiceTalk(int h) => Close(h, "voicetalk");

        // Stream transport: the device's audio (G.711u, 160-byte blocks every 20 ms) goes to the callback; sent bytes are counted.
        public static int ZaldaVo_StartVoiceTalkStreamTransport(string dev, ref ZaldaVo_VOICETALK_STREAMTRANS_PARAM p, IntPtr u, ref int st)
        {
            if (Find(dev, p.iChannelNo) == null) return -1;
            VoiceTalkStreamTransportCallBack cb = p.pCallBack;
            var s = new Session { Kind = "voicetalkstream", Serial = dev, Channel = p.iChannelNo, User = u };
            if (cb != null) s.Send = Sender((t, sub, d, l) => cb(s.Handle, t, sub, d, l, u));
            st = 1;
            return Open(s, x =>
            {
                byte[] silence = Enumerable.Repeat((byte)0xFF, 160).ToArray();
                while (!x.Stop)
                {
                    Raise(x, 0, 2, silence);
                    x.Wake.WaitOne(20);
                }
            });
        }

        public static bool ZaldaVo_StopVoiceTalkStreamTransport(int h) => Close(h, "voicetalkstream");

        public static bool ZaldaVo_SendVoiceTalkStreamData(int h, byte[] d, int len)
        {
            Session s = Get(h, "voicetalkstream");
            if (s == null) return false;
            if (d == null || len <= 0 || len > d.Length) return Fail(ERR_PARAM);
            Interlocked.Add(ref s.BytesIn, len);
            return true;
        }
    }
}
