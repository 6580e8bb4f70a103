/*
 * Manages live video previews from a native device SDK and forwards each video frame to the TCP
 * clients registered for its streaming ID. StartLiveStream registers preview and frame callbacks
 * with the native library and records the returned session handle in three maps, keyed by
 * streaming ID, by session handle and by pinned-ID handle. The stop methods and Dispose undo those
 * entries. The static frame callback gets no instance state, so it recovers the streaming ID from
 * the pinned handle passed back as user_param. It then looks up port details in a static map that
 * RegisterPortDetails must fill before any frames are forwarded.
 */
using Newtonsoft.Json;
using proxyServer.ENEO.Interfaces;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace proxyServer.ENEO.Implementations
{
    public class ENEOStreaming : IENEOStreaming, IDisposable
    {
        /// <summary>
        /// Maps a caller's streaming ID to the native session handle returned by se_start_preview;
        /// ImageCapture and StopLiveStreamById look streams up here.
        /// </summary>
        private readonly ConcurrentDictionary<string, IntPtr> _sessionMap = new();
        /// <summary>
        /// Reverse of _sessionMap, used when a caller stops a stream by the numeric session handle
        /// rather than by streaming ID.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, string> _sessionIdToStreamingId = new();
        /// <summary>
        /// Owns the pinned handle for each session so it can be freed exactly when that session is
        /// stopped.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, GCHandle> _pinnedIdHandles = new();
        /// <summary>
        /// The delegates live in instance fields so they stay reachable while native code holds
        /// function pointers to them; a collected delegate would leave native code calling into
        /// freed memory.
        /// </summary>
        private readonly ENEOSDKImports.preivew_callback _previewCallback = new(PreviewCallbackFun);
        private readonly ENEOSDKImports.frame_data_callback _frameDataCallback = new(FrameDataCallbackFun);

        private readonly ENEOSDKImports.capture_buf_callback _captureBufCallback = new(CaptureBufCallbackFun);
        /// <summary>
        /// Static because the static frame callback must reach it; entries are shared by every
        /// instance and outlive Dispose.
        /// </summary>
        private static readonly ConcurrentDictionary<string, models.PortDetails> _portDetailsMap = new();
        /// <summary>
        /// Static, so starts are serialized across all instances, not just within one.
        /// </summary>
        private static readonly object _lockObject = new();


        /// <summary>
        /// Throws on a zero device handle, a blank ID or an ID that is already in the map. Returns
        /// the native session handle on success and throws when the native start fails.
        /// </summary>
        public int StartLiveStream(IntPtr deviceHandle, int channel, int streamType, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new InvalidOperationException("Invalid device handle");
            if (string.IsNullOrWhiteSpace(streamingId))
                throw new ArgumentException("streamingId must be non-empty");
            if (_sessionMap.ContainsKey(streamingId))
                throw new InvalidOperationException($"Stream with ID '{streamingId}' already exists.");

            // Only the native start and map writes are under the lock; the duplicate check above
            // runs before it is taken.
            lock (_lockObject)
            {
                try
                {
                    // The channel is passed through, but the stream type sent to native code is
                    // always the fixed "main stream" text.
                    var previewJson = new SDKWrapperJsonValue.start_preview_json
                    {
                        channel = channel,
                        stream_type = "main stream",
                        auto_connect = true
                    };

                    string jsonParam = JsonConvert.SerializeObject(previewJson);
                    // The pinned handle keeps the ID string at a fixed address, because native
                    // code hands the pointer back as user_param on every frame. It is freed here
                    // when the start fails, and otherwise when the stream is stopped.
                    var gcHandle = GCHandle.Alloc(streamingId, GCHandleType.Pinned);

                    var previewParam = new ENEOSDKImports.preview_param
                    {
                        dev = deviceHandle,
                        param = jsonParam,
                        window = IntPtr.Zero,
                        preview_cb = _previewCallback,
                        preview_user_param = GCHandle.ToIntPtr(gcHandle),
                        frame_data_cb = _frameDataCallback
                    };

                    Logger.Log($"[DEBUG] Registering preview_param: dev={deviceHandle}, param={jsonParam}, window={previewParam.window}, preview_cb={_previewCallback}, frame_data_cb={_frameDataCallback}",LogType.Default);

                    // Returns a zero handle on failure; a nonzero value is the session handle used
                    // by every later stop and capture call.
                    IntPtr handle = ENEOSDKImports.NativeMethods.se_start_preview(ref previewParam);
                    if (handle == IntPtr.Zero)
                    {
                        gcHandle.Free();
                        Logger.Log($"Failed to start live stream for device {deviceHandle}, channel {channel}", LogType.Error);
                        throw new Exception("Failed to start live stream.");
                    }
                       
                    // All three maps are filled only after a successful start, so a failed start
                    // leaves no trace to clean up.
                    _sessionMap[streamingId] = handle;
                    _sessionIdToStreamingId[handle] = streamingId;
                    _pinnedIdHandles[handle] = gcHandle;
                    Logger.Log($"Started live stream - Streaming ID: {streamingId}, Session ID: {handle}", LogType.Default);
                    // The caller later passes this int back to StopLiveStream, which casts it back
                    // to IntPtr to find the session.
                    return (int)handle;
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                    throw;
                }
            }
        }

        public void StopLiveStream(IntPtr deviceHandle, int streamId)
        {
            // Zero is never a valid session, since StartLiveStream throws instead of storing one,
            // so it returns without touching native code.
            IntPtr sessionId = (IntPtr)streamId;
            if (sessionId == IntPtr.Zero)
                return;

            try
            {
                // Stop the preview
                ENEOSDKImports.NativeMethods.se_stop_preview(sessionId);

                // Clean up session tracking
                if (_sessionIdToStreamingId.TryRemove(sessionId, out var streamingId))
                {
                    // The native stop runs even for a handle not in the maps; map cleanup and
                    // freeing the pin happen only when the handle is known.
                    _sessionMap.TryRemove(streamingId, out _);
                    if (_pinnedIdHandles.TryRemove(sessionId, out var gcHandle))
                    {
                        gcHandle.Free();
                    }
                }

                Logger.Log($"Stopped live stream - Session ID: {sessionId}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping live stream: {ex.Message}", LogType.Error);
            }
        }

        public void StopLiveStreamById(string streamingId)
        {
            // Removing first means a second call with the same ID finds nothing and does no native
            // work.
            if (_sessionMap.TryRemove(streamingId, out var streamSessionId))
            {
                try
                {
                    ENEOSDKImports.NativeMethods.se_stop_preview(streamSessionId);
                    // The reverse entry in _sessionIdToStreamingId is not removed on this path.
                    if (_pinnedIdHandles.TryRemove(streamSessionId, out var gcHandle))
                        gcHandle.Free();
                    Logger.Log($"Stopped live stream - Streaming ID: {streamingId}, Session ID: {streamSessionId}", LogType.Default);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error stopping live stream: {ex.Message}", LogType.Error);
                }

            }
        }

        /// <summary>
        /// Waits 10 seconds before capturing. The ID stays in the map, so this stream can still be
        /// stopped by ID afterwards.
        /// </summary>
        public void ImageCapture(string streamingId)
        {
            try
            {
                Thread.Sleep(10000);
                // An unknown or already stopped ID skips the capture without logging or throwing.
                if (_sessionMap.TryGetValue(streamingId, out var streamSessionId))
                {
                    Logger.Log($"imageCaptur -- sessionId:{streamSessionId}", LogType.Default);
                    var capturePictureBufParam = new ENEOSDKImports.capture_picture_buf_param();
                    capturePictureBufParam.type = 2;
                    capturePictureBufParam.capture_buf_cb = _captureBufCallback;
                    // The raw session handle, not a GCHandle, is what CaptureBufCallbackFun
                    // receives as pUuser.
                    capturePictureBufParam.capture_buf_user_param = streamSessionId;
                    var result = ENEOSDKImports.NativeMethods.se_capture_picture_to_buf(streamSessionId, capturePictureBufParam);
                    Logger.Log($"se_capture_picture_to_buf -- result:{result}", LogType.Default);
                }


            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                throw;
            }
        }

        /// <summary>
        /// Only logs; it does not alter stream state.
        /// </summary>
        private static void PreviewCallbackFun(string param, IntPtr user_param)
        {
            Logger.Log($"======<preview_callback_fun> - param: {param} , user_param:{user_param}", LogType.Default);
        }

        /// <summary>
        /// Returns 1 on every path, including skips and exceptions, so native code sees the same
        /// value whether or not a frame was forwarded.
        /// </summary>
        private static unsafe int FrameDataCallbackFun(IntPtr frame, uint size, IntPtr user_param)
        {
            try
            {
                // A null or empty buffer is dropped before user_param is dereferenced.
                if (frame == IntPtr.Zero || size == 0)
                    return 1;

               
                // user_param is the pinned handle from StartLiveStream; rebuilding the GCHandle
                // gives back the same streaming ID string without copying.
                var gcHandle = GCHandle.FromIntPtr(user_param);
                string streamingId = gcHandle.Target as string;
                // Frames for a stream with no registered port details are dropped, so
                // RegisterPortDetails must run for the ID before frames reach clients.
                if (!string.IsNullOrEmpty(streamingId) && _portDetailsMap.TryGetValue(streamingId, out var portDetails))
                {
                    // Read frame header
                    var head = Marshal.PtrToStructure<ENEOSDKImports.SEFrameHead>(frame);
                    char type = (char)head.FrameType;
                    // FrameSize counts only the payload after the header; for example a value of
                    // 4096 copies 4096 bytes starting at frame plus the header size, and anything
                    // over 1,000,000 or equal to zero is rejected.
                    uint frameSize = head.FrameSize;
                    long timeMilliSeconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    if (type == 'A')
                        return 1; // Skip audio

                    // Sanity check
                    if (frameSize == 0 || frameSize > 1_000_000)
                    {
                        Console.WriteLine($"[SKIP] Invalid FrameSize: {frameSize}");
                        return 1;
                    }

                    // Pointer to NALU start
                    byte* framePtr = (byte*)frame.ToPointer() + Marshal.SizeOf<ENEOSDKImports.SEFrameHead>();

                    // Copy data to managed array
                    byte[] managedBuffer = new byte[frameSize];
                    // Copying into a managed array lets the bytes outlive this callback, since the
                    // native buffer is only valid while the callback runs.
                    Marshal.Copy((IntPtr)framePtr, managedBuffer, 0, (int)frameSize);

                    // Require an Annex-B start code
                    if (managedBuffer[0] != 0x00 || managedBuffer[1] != 0x00 || managedBuffer[2] != 0x00 || managedBuffer[3] != 0x01)
                    {
                        Console.WriteLine("[SKIP] Bad NALU Start: " + BitConverter.ToString(managedBuffer.Take(8).ToArray()));
                        return 1;
                    }

                    // Send data to clients
                    portDetails.TCPHelper.SendFrameToClients(managedBuffer, 0, managedBuffer.Length, false, streamingId);
                }

                // Also reached when the ID is empty or has no port details, so unforwarded frames
                // end the same way as sent ones.
                return 1;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in ENEO frame callback: {ex.Message}", LogType.Error);
                return 1;
            }
        }

        /// <summary>
        /// Only logs the capture result; the image bytes at data are not copied or kept.
        /// </summary>
        private static void CaptureBufCallbackFun(IntPtr data, uint size, int type, IntPtr pUuser)
        {
            try
            {
                Logger.Log($"captureBufCallbackFun ---- data:{data},size:{size},type:{type},pUuser{pUuser}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in ENEO frame callback: {ex.Message}", LogType.Error);

            }
        }


        /// <summary>
        /// Stops every tracked preview and ignores failures so one bad session does not block the
        /// others. Port details are left untouched.
        /// </summary>
        public void Dispose()
        {
            // Iterates session handles by value, so the pinned handles are freed but the reverse
            // ID map is left as it is.
            foreach (var sessionId in _sessionMap.Values)
            {
                try
                {
                    ENEOSDKImports.NativeMethods.se_stop_preview(sessionId);
                    if (_pinnedIdHandles.TryRemove(sessionId, out var gcHandle))
                        gcHandle.Free();
                }
                catch { }
            }
            // Cleared after the loop so stopped sessions can no longer be found by ID through
            // ImageCapture or StopLiveStreamById.
            _sessionMap.Clear();
        }


        /// <summary>
        /// Registering again for the same ID replaces the earlier details without stopping their
        /// TCP server.
        /// </summary>
        public void RegisterPortDetails(string streamingId, models.PortDetails portDetails)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");
            if (portDetails == null)
                throw new ArgumentNullException(nameof(portDetails));

            // Frames for this ID start reaching clients from the next callback on, whether the
            // stream started before or after this call.
            _portDetailsMap[streamingId] = portDetails;
        }
        public void UnregisterPortDetails(string streamingId)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");

            // An unknown ID is a no-op; a known one has its TCP server stopped, which ends
            // forwarding for that ID even if the native stream keeps running.
            if (_portDetailsMap.TryRemove(streamingId, out var portDetails))
            {
                portDetails.TCPHelper?.StopTcpServer();
            }
        }
    }
}
