// Stand-in for the AvigilonDotNet SDK's streams (types in AvigilonDotNet.cs), proxy side; not the vendor's code.
// A live group plays now; a recorded group plays from its position once Play is called, until its end bound, within the recorded
// last 24 hours. A callback gives 10 frames a second: in pass-through mode with H.264 coding an Annex-B access unit (SPS, PPS and one
// I_PCM IDR slice of 16x16 whose grey level follows the media time), else a 320x240 JPEG drawn with the camera name and media time.
// GetFrame returns null when no frame is due within its timeout. Stream windows carry the camera's audio flags.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace AvigilonDotNet
{
    internal class StreamGroup : IStreamGroup
    {
        readonly object m_lock = new object();
        readonly PlaybackMode m_mode;
        DateTime m_position = DateTime.UtcNow, m_start = DateTime.MinValue, m_end = DateTime.MaxValue;
        DateTime? m_playedAt;

        public StreamGroup(PlaybackMode mode) { m_mode = mode; }

        internal bool Disposed { get; private set; }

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
            position = Utc(position);
            lock (m_lock)
            {
                m_position = position < m_start ? m_start : position > m_end ? m_end : position;
                if (m_playedAt != null) m_playedAt = DateTime.UtcNow;
            }
            return AvgError.Success;
        }

        public AvgError SetCurrentPositionWithBounds(DateTime start, DateTime end, DateTime position)
        {
            if (Utc(end) <= Utc(start)) return AvgError.Failure;
            lock (m_lock)
            {
                m_start = Utc(start);
                m_end = Utc(end);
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

        static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

        public void Dispose() { Disposed = true; }
    }

    internal class StreamCallback : IStreamCallback
    {
        static readonly TimeSpan s_frameInterval = TimeSpan.FromMilliseconds(100);
        readonly Camera m_camera;
        readonly StreamGroup m_group;
        DateTime m_nextDue = DateTime.MinValue;
        volatile bool m_disposed;

        public StreamCallback(Camera camera, StreamGroup group, MediaCoding coding)
        {
            m_camera = camera;
            m_group = group;
            StreamFrameType = coding;
        }

        public bool Enable { get; set; }
        public bool StreamPassThroughModeEnabled { get; set; }
        public MediaCoding StreamFrameType { get; set; }
        public Size OutputSize => FrameMaker.Size;

        public IFrame GetFrame(TimeSpan timeout)
        {
            var wait = m_nextDue - DateTime.UtcNow;
            if (wait > timeout)
            {
                Thread.Sleep(timeout);
                return null;
            }
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            var media = m_disposed || !Enable || !m_camera.Nvr.LoggedIn ? null : m_group.MediaTime();
            if (media == null || !Recorder.IsRecorded(media.Value))
            {
                var rest = timeout - (wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
                return null;
            }
            m_nextDue = DateTime.UtcNow + s_frameInterval;
            bool h264 = StreamPassThroughModeEnabled && (StreamFrameType & MediaCoding.H264EmbeddedIFrame) != 0;
            return new Frame(media.Value, h264 ? FrameMaker.H264(media.Value) : FrameMaker.Jpeg(m_camera, media.Value));
        }

        public void Dispose() { m_disposed = true; }
    }

    internal class Frame : IFrameImage
    {
        readonly byte[] m_bytes;

        public Frame(DateTime timestamp, byte[] bytes)
        {
            Timestamp = timestamp;
            m_bytes = bytes;
        }

        public DateTime Timestamp { get; }
        public Size Size => FrameMaker.Size;
        public byte[] GetAsArray() => (byte[])m_bytes.Clone();
        public void Dispose() { }
    }

    internal class StreamWindow : IStreamWindow
    {
        readonly Camera m_camera;
        volatile bool m_audio, m_audioOut;

        public StreamWindow(Camera camera) { m_camera = camera; }

        public bool Enable { get; set; }
        public bool AudioPresent => m_camera.Audio;
        public bool AudioOutPresent => m_camera.Audio;

        public bool EnableAudio
        {
            get => m_audio;
            set
            {
                bool on = value && AudioPresent;
                if (on && !m_audio) Sim.Background(() => AudioAvailable?.Invoke(), 100);
                m_audio = on;
            }
        }

        public bool EnableAudioOut
        {
            get => m_audioOut;
            set
            {
                bool on = value && AudioOutPresent;
                if (on && !m_audioOut) Sim.Background(() => AudioOutAvailable?.Invoke(), 100);
                m_audioOut = on;
            }
        }

        public event VoidHandler AudioAvailable;
        public event VoidHandler AudioOutAvailable;

        public void Dispose() { Enable = m_audio = m_audioOut = false; }
    }

    internal static class FrameMaker
    {
        internal static readonly Size Size = new Size(320, 240);

        internal static byte[] Jpeg(Camera camera, DateTime time)
        {
            using (var bitmap = new Bitmap(Size.Width, Size.Height))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 11f))
            using (var stream = new MemoryStream())
            {
                g.Clear(camera.Index == 0 ? Color.SteelBlue : Color.OliveDrab);
                // A bar that crosses the picture every 10 s of media time.
                g.FillRectangle(Brushes.White, (int)(time.TimeOfDay.TotalSeconds % 10 * Size.Width / 10), 40, 12, Size.Height - 40);
                g.DrawString(camera.DisplayName + "  " + time.ToString("yyyy-MM-dd HH:mm:ss.f") + " UTC", font, Brushes.Yellow, 4, 8);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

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
}
