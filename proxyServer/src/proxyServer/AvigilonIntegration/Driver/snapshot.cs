/*
 * Captures one frame from a camera, either live or near a past time, and returns the frame's bytes
 * as the SDK gives them. GetLive and GetAtTime both look the camera up by id in the SDK manager's
 * camera map. They then open a stream group and an H.264 callback stream through the control
 * center, enable the stream, wait a second and poll for a frame. GetAtTime first positions
 * playback inside a short window around the requested time. Apart from use after Dispose, every
 * failure returns null instead of throwing.
 */
using System;
using AvigilonDotNet;
using proxyServer.Common.DriverInterfaces;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class Snapshot : ISnapshot, IDisposable
    {
        /// <summary>
        /// Each Snapshot creates its own manager in the constructor rather than sharing one.
        /// GetLive fills this manager's camera map, while GetAtTime only reads whatever the map
        /// already holds.
        /// </summary>
        private readonly SDKManager _sdk;
        private bool _disposed;

        public Snapshot() {
            _sdk = new SDKManager();
        }

        /// <summary>
        /// Together with the 300 ms wait below, this allows up to 4.5 s of reads. Added to the
        /// fixed one-second pause, a capture can take about 5.5 s before giving up.
        /// </summary>
        private const int _frameAttempts = 15;

        private static readonly TimeSpan _frameWait = TimeSpan.FromMilliseconds(300);

        public byte[] GetLive(string uniqueIdFromExternalSensor)
        {
            if (this._disposed)
                throw new ObjectDisposedException(nameof(Snapshot));

            IAvigilonControlCenter center = this._sdk.GetControlCenter();
            if (center == null) return null;

            this._sdk.InitializeCameraMap();

            IEntityCamera cam = null;
            // Any exception from the lookup, such as one for an unknown id, is swallowed, so a
            // missing camera ends as null.
            try { cam = this._sdk._deviceIdCameraEntityMap[uniqueIdFromExternalSensor]; } catch { }
            if (cam == null) return null;

            try
            {
                using (var group = center.CreateStreamGroup(PlaybackMode.Live))
                {
                    TryStart(group);

                    IStreamCallback stream = null;
                    AvgError se = center.CreateStreamCallback(cam, group, MediaCoding.Encode_H264, ref stream);
                    if (ErrorHelper.IsError(se) || stream == null)
                    {
                        if (this._sdk != null) this._sdk.SetLastError(se);
                        return null;
                    }
                    // SetLastError is called on success as well, so the manager's last error
                    // reflects this stream creation either way.
                    if (this._sdk != null) this._sdk.SetLastError(se);

                    using (stream)
                    {
                        stream.Enable = true;
                        // The stream gets one second after being enabled before any read. It is
                        // disabled again before the using block disposes it.
                        try { System.Threading.Thread.Sleep(1000); } catch { }
                        var bytes = TryReadFrameBytes(stream);
                        stream.Enable = false;
                        return bytes;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public byte[] GetAtTime(string uniqueIdFromExternalSensor, DateTime utcTime)
        {
            if (this._disposed)
                throw new ObjectDisposedException(nameof(Snapshot));

            var center = this._sdk.GetControlCenter();
            if (center == null) return null;

            IEntityCamera cam = null;
            // InitializeCameraMap is not called here, so the lookup depends on the map having been
            // built earlier, for example by GetLive on this same instance.
            try { cam = this._sdk._deviceIdCameraEntityMap[uniqueIdFromExternalSensor]; } catch { }
            if (cam == null) return null;

            try
            {
                using (var group = center.CreateStreamGroup(PlaybackMode.Playback))
                {
                    // Normalize requested time
                    var requestedUtc = NormalizeToUtc(utcTime);
                    var nowUtc = DateTime.UtcNow;

                    // The window runs from 30 s before the request to 5 s after it, with the end
                    // pulled back to 2 s before now. Example: a request 10 s ago gives start = now
                    // − 40 s and end = now − 5 s. For a request 1 s ago, the end is clamped to now
                    // − 2 s.
                    var bStart = requestedUtc.AddSeconds(-30);
                    var bEnd   = requestedUtc.AddSeconds(+5);

                    // Don't let the bound end be too close to "now"
                    var safeNow = nowUtc.AddSeconds(-2);
                    if (bEnd > safeNow) bEnd = safeNow;

                    // For a future request, the clamped end can fall before the start. Example: a
                    // request 60 s ahead gives start = now + 30 s and a clamped end of now − 2 s,
                    // so the end becomes start + 1 s.
                    if (bEnd <= bStart) bEnd = bStart.AddSeconds(1);

                    TrySetCurrentPositionWithBounds(group, bStart, bEnd, requestedUtc);

                    TryStart(group);

                    IStreamCallback stream = null;
                    AvgError se = center.CreateStreamCallback(cam, group, MediaCoding.Encode_H264, ref stream);
                    if (ErrorHelper.IsError(se) || stream == null)
                    {
                        if (this._sdk != null) this._sdk.SetLastError(se);
                        return null;
                    }
                    if (this._sdk != null) this._sdk.SetLastError(se);

                    using (stream)
                    {
                        stream.Enable = true;
                        try { System.Threading.Thread.Sleep(1000); } catch { }
                        var bytes = TryReadFrameBytes(stream);
                        stream.Enable = false;
                        return bytes;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private DateTime NormalizeToUtc(DateTime value)
        {
            // We treat it as UTC unless explicitly local/utc coming in.
            if (value.Kind == DateTimeKind.Utc) return value;
            // Only Unspecified values are relabelled as UTC without shifting, so an unspecified
            // 08:00 is read as 08:00 UTC.
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Sets the bounds and position, then moves to the requested position, so playback begins
        /// at the requested time rather than at the window start. Errors are ignored and the stream plays
        /// from its default position.
        /// </summary>
        private void TrySetCurrentPositionWithBounds(IStreamGroup group, DateTime start, DateTime end, DateTime position)
        {
            try
            {
                group.SetCurrentPositionWithBounds(start, end, position);
                group.SetCurrentPosition(position);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Play errors are swallowed. A group that fails to play only shows up as no frame
        /// arriving.
        /// </summary>
        private void TryStart(IStreamGroup group)
        {
            try
            {
                group.Play();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null frame, an exception, or an empty array each counts as a failed attempt. The first
        /// non-empty byte array is returned.
        /// </summary>
        private byte[] TryReadFrameBytes(IStreamCallback cb)
        {
            for (int i = 0; i < _frameAttempts; i++)
            {
                try
                {
                    IFrame frame = cb.GetFrame(_frameWait);
                    if (frame == null) continue;

                    byte[] bytes = null;
                    try { bytes = frame.GetAsArray(); } catch { }

                    if (bytes != null && bytes.Length > 0)
                        return bytes;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Only sets the flag, after which GetLive and GetAtTime throw ObjectDisposedException.
        /// Repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed) return;

            this._disposed = true;
        }
    }
}
