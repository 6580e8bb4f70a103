/*
 * Captures one JPEG from a camera channel through the native SDK and returns its bytes. GetLive
 * checks the connection set by Initialize and resolves the numeric camera id to a channel. It then
 * has the SDK write the picture to a temporary file, which it reads and deletes. GetAtTime ignores
 * its time argument and returns the same live capture. Failures yield null rather than an
 * exception, except a call to GetAtTime after Dispose.
 */
using System;
using System.IO;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Hikvision snapshot implementation.
    /// </summary>
    public class Snapshot : Common.DriverInterfaces.ISnapshot, IDisposable
    {
        private readonly Device _owner;
        private global::proxyServer.HikvisionIntegration.HikvisionSDKManager _sdkManager;
        private bool _disposed = false;

        public Snapshot() { }

        public Snapshot(Device owner)
        {
            _owner = owner;
        }

        public void Initialize(global::proxyServer.HikvisionIntegration.HikvisionSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        public byte[] GetLive(string cameraId)
        {
            try
            {
                // This check sits inside the try, so a disposed instance logs the
                // ObjectDisposedException and returns null instead of throwing.
                if (_disposed) throw new ObjectDisposedException(nameof(Snapshot));

                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("Snapshot: SDK Manager not connected", LogType.Error);
                    return null;
                }

                if (!int.TryParse(cameraId, out int getStorageCamId))
                {
                    Logger.Log("Snapshot: Invalid camera ID: " + cameraId, LogType.Error);
                    return null;
                }

                int resolvedChannel = _sdkManager.ResolveChannel(getStorageCamId);
                if (resolvedChannel < 0)
                {
                    Logger.Log($"Snapshot: Invalid camera index: {getStorageCamId}", LogType.Error);
                    return null;
                }

                var jpegPara = new CHCNetSDK.NET_DVR_JPEGPARA { wPicSize = 0xff, wPicQuality = 2 };
                // A unique .jpg path in the temp folder; no file exists there until the capture
                // writes it.
                string sJpegPicFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");

                if (!CHCNetSDK.NET_DVR_CaptureJPEGPicture(
                        _sdkManager.GetUserId(),
                        resolvedChannel,
                        ref jpegPara,
                        sJpegPicFileName))
                {
                    uint err = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"Snapshot capture failed. Camera: {cameraId}, Error: {err}", LogType.Error);
                    return null;
                }

                // The temporary file is deleted once read; a failed delete is ignored so the
                // captured bytes are still returned.
                byte[] jpegBytes = File.ReadAllBytes(sJpegPicFileName);
                try { File.Delete(sJpegPicFileName); } catch {}

                Logger.Log($"Snapshot captured successfully. Camera: {cameraId}, Size: {jpegBytes.Length} bytes", LogType.Default);
                return jpegBytes;
            }
            catch (Exception ex)
            {
                Logger.Log("Snapshot error: " + ex.Message, LogType.Error);
                return null;
            }
        }

        public byte[] GetAtTime(string cameraId, DateTime time)
        {
            // Unlike GetLive, this check is outside any try, so callers of a disposed instance get
            // the exception.
            if (_disposed) throw new ObjectDisposedException(nameof(Snapshot));

            // Fall back to live snapshot to keep interface behaviour consistent.
            Logger.Log("Snapshot at specific time not supported for Hikvision. Returning live snapshot.", LogType.Warning);
            return GetLive(cameraId);
        }

        /// <summary>
        /// Only sets the flag; this class holds no SDK handle of its own to release.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
        }
    }
}
