// Stand-in for the AvigilonDotNet SDK's streams and frames (types in AvigilonDotNet.cs, the site in Site.cs); not the vendor's code.
// A live group plays now; a recorded group plays from its position once Play is called, until its end bound, within the recorded
// last 24 hours. A callback gives 10 frames a second of 320x240: in pass-through mode with H.264 coding an Annex-B access unit (SPS,
// PPS and one I_PCM IDR slice of 16x16 whose grey level follows the media time), with Raw coding the raw pixels in the format asked
// for, else a JPEG with the camera name and media time. GetFrame returns null when no frame is due within its timeout.
// Stream windows carry the audio flags of the camera's device (microphone, speaker); the ImagePanel paints the window's picture.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace AvigilonDotNet
{
    public class SiteStreamGroup : IStreamGroup
    {
        readonly object m_lock = new object();
        readonly PlaybackMode m_mode;
        DateTime m_position = DateTime.UtcNow, m_start = DateTime.MinValue, m_end = DateTime.MaxValue;
        DateTime? m_playedAt;

        internal SiteStreamGroup(PlaybackMode mode) { m_mode = mode; }

        public bool Disposed { get; private set; }

        public AvgError Play()
        {
            if (Disposed) return AvgError.Failure;
            lock (m_lock) if (m_playedAt == null) m_playedAt = DateTime.UtcNow;
            return AvgError.Success;
        }

        public AvgError SetCurrentPosition(DateTime position)
        {
            if (Disposed) return AvgError.Failure;
            if (m_mode == PlaybackMode.Live) return AvgError.NotSupported;
            position = Sim.Utc(position);
            lock (m_lock)
            {
                m_position = position < m_start ? m_start : position > m_end ? m_end : position;
                if (m_playedAt != null) m_playedAt = DateTime.UtcNow;
            }
            return AvgError.Success;
        }

        public AvgError SetCurrentPositionWithBounds(DateTime start, DateTime end, DateTime position)
        {
            if (Sim.Utc(end) <= Sim.Utc(start)) return AvgError.Failure;
            lock (m_lock)
            {
                m_start = Sim.Utc(start);
                m_end = Sim.Utc(end);
            }
            return SetCurrentPosition(position);
        }

        /// <summary>The media time shown now, or null while nothing plays.</summary>
        internal DateTime? MediaTime()
        {
            if (Disposed) return null;
            if (m_mode == PlaybackMode.Live) return DateTime.UtcNow;
            lock (m_lock)
            {
                if (m_playedAt == null) return null;
                var t = m_position + (DateTime.UtcNow - m_playedAt.Value);
                return t > m_end ? (DateTime?)null : t;
            }
        }

        public void Dispose() { Disposed = true; }
    }

    public class SiteStreamCallback : IStreamCallback
    {
        static readonly TimeSpan s_frameInterval = TimeSpan.FromMilliseconds(100);
        readonly SiteCamera m_camera;
        readonly SiteStreamGroup m_group;
        DateTime m_nextDue = DateTime.MinValue;
        volatile bool m_disposed;

        internal SiteStreamCallback(SiteCamera camera, SiteStreamGroup group, MediaCoding coding) { m_camera = camera; m_group = group; StreamFrameType = coding; }

        public bool Enable { get; set; }
        public bool StreamPassThroughModeEnabled { get; set; }
        public MediaCoding StreamFrameType { get; set; }
        public Size OutputSize => SiteFrame.DefaultSize;

        public IFrame GetFrame(TimeSpan timeout)
        {
            var wait = m_nextDue - DateTime.UtcNow;
            if (wait > timeout)
            {
                Thread.Sleep(timeout);
                return null;
            }
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            var media = m_disposed || !Enable ? null : m_group.MediaTime();
            if (media == null || !Sim.IsRecorded(media.Value))
            {
                var rest = timeout - (wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
                return null;
            }
            m_nextDue = DateTime.UtcNow + s_frameInterval;
            MediaCoding coding = StreamPassThroughModeEnabled && (StreamFrameType & MediaCoding.H264EmbeddedIFrame) != 0 ? MediaCoding.H264EmbeddedIFrame
                : StreamFrameType == MediaCoding.Raw ? MediaCoding.Raw : MediaCoding.Jpeg;
            return new SiteFrame(OutputSize, PixelFormat.PixelFormatBgr24, media.Value, coding, m_camera.Name);
        }

        public void Dispose() { m_disposed = true; }
    }

    public class SiteStreamWindow : IStreamWindow
    {
        volatile bool m_audio, m_audioOut;

        internal SiteStreamWindow(SiteCamera camera, SiteStreamGroup group) { Camera = camera; Group = group; }

        internal SiteCamera Camera { get; }
        internal SiteStreamGroup Group { get; }
        public bool Enable { get; set; } = true;
        public bool AudioPresent => Camera.Device.Has(EntityType.Microphone);
        public bool AudioOutPresent => Camera.Device.Has(EntityType.Speaker);
        public bool Disposed { get; private set; }

        public bool EnableAudio
        {
            get => m_audio;
            set
            {
                bool on = value && AudioPresent && !Disposed;
                if (on && !m_audio) Camera.Device.Store.Raise(() => AudioAvailable?.Invoke());
                m_audio = on;
            }
        }

        public bool EnableAudioOut
        {
            get => m_audioOut;
            set
            {
                bool on = value && AudioOutPresent && !Disposed;
                if (on && !m_audioOut) Camera.Device.Store.Raise(() => AudioOutAvailable?.Invoke());
                m_audioOut = on;
            }
        }

        public event VoidHandler AudioAvailable;
        public event VoidHandler AudioOutAvailable;

        /// <summary>The picture shown now, or null while the group plays nothing.</summary>
        internal SiteFrame Frame() => Enable && !Disposed && Group.MediaTime() is DateTime t ? new SiteFrame(SiteFrame.DefaultSize, PixelFormat.PixelFormatBgr24, t, MediaCoding.Raw, Camera.Name) : null;
        public void Dispose() { Disposed = true; Enable = m_audio = m_audioOut = false; }
    }

    public class SiteAudioIn : IAudioInStream
    {
        readonly SiteCamera m_camera;
        volatile bool m_disposed;

        internal SiteAudioIn(SiteCamera camera) { m_camera = camera; }

        /// <summary>Plays the bytes on the camera's speaker while its NVR is logged in.</summary>
        public AvgError SendData(byte[] data)
        {
            if (m_disposed || !((SiteNvr)m_camera.Device.Store).Authenticated) return AvgError.NotConnected;
            if (data == null || data.Length == 0) return AvgError.Failure;
            Sim.Journal($"{m_camera.Name} speaker played {data.Length} bytes");
            return AvgError.Success;
        }

        public void Dispose() { m_disposed = true; }
    }

    /// <summary>A simulated picture: colour gradients with a bar that moves with the timestamp, and the camera name.</summary>
    public class SiteFrame : IFrameImageRaw
    {
        internal static readonly Size DefaultSize = new Size(320, 240);
        readonly MediaCoding m_coding;
        readonly string m_label;

        public SiteFrame(Size size, PixelFormat defaultFormat, DateTime timestamp, MediaCoding coding = MediaCoding.Raw, string label = "")
        {
            Size = size; DefaultPixelFormat = defaultFormat; Timestamp = timestamp; m_coding = coding; m_label = label;
        }

        public Size Size { get; }
        public DateTime Timestamp { get; }
        public PixelFormat DefaultPixelFormat { get; }
        public bool Disposed { get; private set; }

        public byte[] GetAsArray(PixelFormat format, ushort stride)
        {
            int bpp = format == PixelFormat.PixelFormatGray8 ? 1 : format == PixelFormat.PixelFormatBgr24 ? 3 : 4;
            int rowBytes = Math.Max(stride, Size.Width * bpp);
            byte[] data = new byte[rowBytes * Size.Height];
            int bar = (int)(Timestamp.Ticks / TimeSpan.TicksPerSecond % 10) * Size.Width / 10;
            for (int y = 0; y < Size.Height; ++y)
                for (int x = 0; x < Size.Width; ++x)
                {
                    byte b = (byte)(x * 255 / Math.Max(1, Size.Width - 1)), g = (byte)(y * 255 / Math.Max(1, Size.Height - 1));
                    byte r = (byte)(Math.Abs(x - bar) < Size.Width / 20 ? 255 : 64);
                    int o = y * rowBytes + x * bpp;
                    if (bpp == 1) { data[o] = (byte)((r * 77 + g * 150 + b * 29) >> 8); continue; }
                    data[o] = b; data[o + 1] = g; data[o + 2] = r;
                    if (bpp == 4) data[o + 3] = 255;
                }
            return data;
        }

        public Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(Size.Width, Size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(Point.Empty, Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
            byte[] pixels = GetAsArray(PixelFormat.PixelFormatBgr24, (ushort)data.Stride);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bmp.UnlockBits(data);
            using (Graphics gr = Graphics.FromImage(bmp))
                gr.DrawString(m_label + " " + Timestamp.ToString("u"), SystemFonts.DefaultFont, Brushes.White, 4, 4);
            return bmp;
        }

        /// <summary>JPEG bytes for a JPEG stream, a small H.264 Annex-B access unit for an H.264 stream, else the raw pixels.</summary>
        public byte[] GetAsArray()
        {
            if ((m_coding & MediaCoding.Jpeg) != 0)
                using (Bitmap bmp = ToBitmap())
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            if ((m_coding & MediaCoding.H264EmbeddedIFrame) != 0)
                return H264(Timestamp);
            return GetAsArray(DefaultPixelFormat, 0);
        }

        public void Dispose() => Disposed = true;

        internal static byte[] H264(DateTime time)
        {
            var sps = new Bits();
            sps.U(8, 66); sps.U(8, 0); sps.U(8, 10);  // baseline profile, level 1
            sps.Ue(0); sps.Ue(0); sps.Ue(2); sps.Ue(0);  // sps id, log2_max_frame_num - 4, poc type 2, no reference frames
            sps.U(1, 0); sps.Ue(0); sps.Ue(0);  // no gaps, one macroblock wide and high
            sps.U(1, 1); sps.U(1, 1); sps.U(1, 0); sps.U(1, 0);  // frames only, direct 8x8, no cropping, no VUI
            var pps = new Bits();
            pps.Ue(0); pps.Ue(0); pps.U(1, 0); pps.U(1, 0); pps.Ue(0); pps.Ue(0); pps.Ue(0);  // ids, CAVLC, one slice group, one reference
            pps.U(1, 0); pps.U(2, 0); pps.Se0(); pps.Se0(); pps.Se0(); pps.U(1, 0); pps.U(1, 0); pps.U(1, 0);
            var idr = new Bits();
            idr.Ue(0); idr.Ue(7); idr.Ue(0); idr.U(4, 0); idr.Ue(0);  // first macroblock, I slice, pps id, frame_num, idr_pic_id
            idr.U(1, 0); idr.U(1, 0); idr.Se0();  // reference marking, qp delta
            idr.Ue(25); idr.Align();  // I_PCM macroblock
            byte luma = (byte)(16 + (int)(time.TimeOfDay.TotalSeconds % 10 * 20));
            for (int i = 0; i < 256; i++) idr.U(8, luma);
            for (int i = 0; i < 128; i++) idr.U(8, 128);
            var unit = new List<byte>();
            Nal(unit, 0x67, sps.Rbsp());
            Nal(unit, 0x68, pps.Rbsp());
            Nal(unit, 0x65, idr.Rbsp());
            return unit.ToArray();
        }

        /// <summary>Start code, NAL header and the payload with emulation prevention bytes.</summary>
        static void Nal(List<byte> output, byte header, byte[] rbsp)
        {
            output.AddRange(new byte[] { 0, 0, 0, 1, header });
            int zeros = 0;
            foreach (var b in rbsp)
            {
                if (zeros >= 2 && b <= 3)
                {
                    output.Add(3);
                    zeros = 0;
                }
                output.Add(b);
                zeros = b == 0 ? zeros + 1 : 0;
            }
        }

        sealed class Bits
        {
            readonly List<byte> m_bytes = new List<byte>();
            int m_bit;

            public void U(int count, int value)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    if (m_bit == 0) m_bytes.Add(0);
                    if (((value >> i) & 1) != 0) m_bytes[m_bytes.Count - 1] |= (byte)(0x80 >> m_bit);
                    m_bit = (m_bit + 1) & 7;
                }
            }

            public void Ue(int value)
            {
                int x = value + 1, length = 0;
                while ((x >> length) > 1) length++;
                U(length, 0);
                U(length + 1, x);
            }

            public void Se0() => Ue(0);
            public void Align() { while (m_bit != 0) U(1, 0); }
            public byte[] Rbsp() { U(1, 1); Align(); return m_bytes.ToArray(); }
        }
    }

    /// <summary>Paints the stream window's current simulated picture; there is no video decoder.</summary>
    public partial class ImagePanel
    {
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);
            if (StreamWindow is SiteStreamWindow w && w.Frame() is SiteFrame frame)
                using (Bitmap bmp = frame.ToBitmap())
                    e.Graphics.DrawImage(bmp, ClientRectangle);
            base.OnPaint(e);
        }
    }
}
