/*
 * Captures one still image from a device's live preview or recorded playback and returns it as a
 * Base64 JPEG string, or as a JSON object with Error and ResultCode. GetSnapshot registers a
 * per-request context in an instance map and a static map, pins the request id, and passes that
 * handle to the native SDK as the callback's user parameter. It then blocks until the static frame
 * callback completes the context or the wait times out. The callback maps the id back to its
 * context through the static map, copies the first usable frame, and turns it into a JPEG with an
 * external ffmpeg process using temp files. On every exit GetSnapshot stops any recorded native
 * session and removes the id from all three maps, and PerformMaintenance sweeps stale leftovers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Newtonsoft.Json;

using proxyServer.ENEO.Interfaces;

using Serilog;

namespace proxyServer.ENEO.Implementations {
    internal class ENEOSnapshot : IENEOSnapshort, IDisposable {
        /// <summary>
        /// Shared by all instances so the static native callback, which only receives the pinned
        /// id, can find both the context and the instance that owns it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (SnapshotContext Context, ENEOSnapshot Instance)> _activeSnapshots = new();
        /// <summary>
        /// GetSnapshot blocks for at most SNAPSHOT_TIMEOUT_MS waiting for a frame; ffmpeg is killed
        /// after FFMPEG_TIMEOUT_MS.
        /// </summary>
        private const int SNAPSHOT_TIMEOUT_MS = 20000;
        private const int FFMPEG_TIMEOUT_MS = 5000;
        /// <summary>
        /// Both bounds are checked twice: the callback's buffer size may equal MIN_FRAME_SIZE, but
        /// the header's payload size must be strictly greater (1024 bytes is rejected, 1025 is
        /// accepted) and no more than MAX_FRAME_SIZE.
        /// </summary>
        private const int MAX_FRAME_SIZE = 10 * 1024 * 1024;
        private const int MIN_FRAME_SIZE = 1024;
        private const string TEMP_DIR_NAME = "eneo_snapshots";
        private readonly ENEOStreaming _streaming;
        private readonly ENEOPlayback _playback;
        /// <summary>
        /// Holding the delegates in readonly fields keeps them reachable as long as this instance
        /// lives, so they are not collected while native code holds pointers to them.
        /// </summary>
        private readonly ENEOSDKImports.frame_data_callback _frameDataCallback;
        private readonly ENEOSDKImports.preivew_callback _previewCallback;
        private readonly ENEOSDKImports.playback_callback _playbackCallback;
        private volatile bool _disposed = false;
        /// <summary>
        /// Both maps are keyed by the streaming id; _gcHandles holds the pinned handles whose
        /// pointers were passed to native code.
        /// </summary>
        private readonly ConcurrentDictionary<string, SnapshotContext> _snapshotContexts = new();
        private readonly ConcurrentDictionary<string, GCHandle> _gcHandles = new();

        public ENEOSnapshot() {
            _streaming = new ENEOStreaming();
            _playback = new ENEOPlayback();
            _frameDataCallback = FrameDataCallbackFun;
            _previewCallback = PreviewCallbackFun;
            _playbackCallback = PlaybackCallbackFun;
        }

        /// <summary>
        /// A successful call returns the bare Base64 string, not JSON; every failure returns a JSON
        /// object. Channel must be 0 to 255 and streamType 0 (main) or 1 (sub).
        /// </summary>
        public string GetSnapshot(IntPtr deviceHandle, int channel = 0, int streamType = 0, string identifier = "", string time = null) {
            if (_disposed) throw new ObjectDisposedException(nameof(ENEOSnapshot));

            if (deviceHandle == IntPtr.Zero)
                return JsonConvert.SerializeObject(new { Error = "Invalid device handle", ResultCode = CaptureResult.InvalidInput.ToString() });

            if (channel < 0 || channel > 255)
                return JsonConvert.SerializeObject(new { Error = "Invalid channel", ResultCode = CaptureResult.InvalidInput.ToString() });

            if (streamType < 0 || streamType > 1)
                return JsonConvert.SerializeObject(new { Error = "Invalid stream type", ResultCode = CaptureResult.InvalidInput.ToString() });

            // A non-empty time selects playback; it must parse as Unix milliseconds and is widened
            // to ±500 ms, for example "1000000" gives start "999500" and end "1000500".
            bool isPlayback = !string.IsNullOrEmpty(time);
            string startTime = null;
            string endTime = null;

            if (isPlayback) {
                if (!long.TryParse(time, out long centerTime))
                    return JsonConvert.SerializeObject(new { Error = "Invalid time format", ResultCode = CaptureResult.InvalidInput.ToString() });
                startTime = (centerTime - 500).ToString();
                endTime = (centerTime + 500).ToString();
            }

            // The id is "snapshot_" followed by the first 8 hex digits of a new GUID.
            string streamingId = "snapshot_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            SnapshotContext context = null;
            GCHandle gch = default;

            try {
                context = new SnapshotContext {
                    StreamingId = streamingId,
                    StartTime = DateTime.UtcNow,
                    IsPlayback = isPlayback,
                    Channel = channel,
                    StreamType = streamType,
                    DeviceHandle = deviceHandle
                };

                // Registration must come before the stream starts: the callback may fire at once
                // and looks up _activeSnapshots, and the start methods store the session id
                // through _snapshotContexts.
                _snapshotContexts[streamingId] = context;
                _activeSnapshots[streamingId] = (context, this);

                // The pinned handle's IntPtr becomes the native user parameter that
                // FrameDataCallbackFun turns back into this id string.
                gch = GCHandle.Alloc(streamingId, GCHandleType.Pinned);
                _gcHandles[streamingId] = gch;

                int startResult = isPlayback
                    ? StartPlaybackForSnapshot(deviceHandle, channel, streamType, startTime, endTime, streamingId, identifier, gch)
                    : StartLiveStreamForSnapshot(deviceHandle, channel, streamType, streamingId, gch);

                // The handle is freed here, and the finally block still runs
                // CleanupSnapshotResources for the context and static entry.
                if (startResult != 0) {
                    if (gch.IsAllocated) {
                        gch.Free();
                        _gcHandles.TryRemove(streamingId, out _);
                    }
                    return JsonConvert.SerializeObject(new { Error = "Failed to start stream", ResultCode = CaptureResult.StreamError.ToString() });
                }

                // The wait ends when the callback completes the context, or when the context is
                // disposed, because disposal also sets the event.
                if (!context.WaitHandle.Wait(SNAPSHOT_TIMEOUT_MS))
                    return JsonConvert.SerializeObject(new { Error = "Snapshot timeout", ResultCode = CaptureResult.Timeout.ToString() });

                return context.Result == CaptureResult.Success
                    ? context.Base64Image
                    : JsonConvert.SerializeObject(new { Error = context.ErrorMessage, ResultCode = context.Result.ToString() });
            } catch (Exception ex) {
                if (gch.IsAllocated) {
                    try {
                        gch.Free();
                    } catch { }
                    _gcHandles.TryRemove(streamingId, out _);
                }
                return JsonConvert.SerializeObject(new { Error = ex.Message, ResultCode = "Exception" });
            } finally {
                // context is null only if creating it threw; the null then counts as live mode
                // when stopping.
                CleanupSnapshotResources(streamingId, deviceHandle, context?.IsPlayback);
            }
        }

        /// <summary>
        /// Disposes this instance's contexts older than five minutes, then static entries of any
        /// instance older than five minutes, then temp files older than ten minutes. Disposing a
        /// context releases any thread still waiting on it.
        /// </summary>
        public void PerformMaintenance() {
            if (_disposed) return;
            try {
                DateTime cutoffTime = DateTime.UtcNow.AddMinutes(-5);

                foreach (var kvp in _snapshotContexts.Where(kvp => kvp.Value.StartTime < cutoffTime).ToArray()) {
                    try {
                        if (_snapshotContexts.TryRemove(kvp.Key, out var context)) {
                            context.Dispose();
                        }
                    } catch { }
                }

                CleanupExpiredStaticSnapshots(cutoffTime);
                CleanupTempDirectory();
            } catch { }
        }

        /// <summary>
        /// Takes a snapshot of matching keys with ToArray before removing them, so the concurrent
        /// dictionary is not changed while being enumerated.
        /// </summary>
        private static void CleanupExpiredStaticSnapshots(DateTime cutoffTime) {
            try {
                foreach (var key in _activeSnapshots.Where(kvp =>
                    kvp.Value.Context != null && kvp.Value.Context.StartTime < cutoffTime
                ).Select(kvp => kvp.Key).ToArray()) {
                    if (_activeSnapshots.TryRemove(key, out var value)) {
                        try {
                            value.Context?.Dispose();
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Empties the static map whatever the age or owning instance, disposing each context;
        /// instance maps, pinned handles and native sessions are left as they are.
        /// </summary>
        public static void ForceStaticCleanup() {
            try {
                foreach (var key in _activeSnapshots.Keys.ToArray()) {
                    if (_activeSnapshots.TryRemove(key, out var value)) {
                        try {
                            value.Context?.Dispose();
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Returns 0 when the SDK returns a session, or -1 otherwise. The session is stored on the
        /// context so cleanup can stop it; a zero window means no render target.
        /// </summary>
        private int StartLiveStreamForSnapshot(IntPtr deviceHandle, int channel, int streamType, string streamingId, GCHandle gch) {
            var previewParams = new SDKWrapperJsonValue.start_preview_json {
                channel = channel,
                stream_type = streamType == 0 ? "main stream" : "sub stream",
                auto_connect = true
            };

            var param = new ENEOSDKImports.preview_param {
                dev = deviceHandle,
                param = JsonConvert.SerializeObject(previewParams),
                window = IntPtr.Zero,
                preview_cb = _previewCallback,
                preview_user_param = GCHandle.ToIntPtr(gch),
                frame_data_cb = _frameDataCallback
            };

            IntPtr sessionId = ENEOSDKImports.NativeMethods.se_start_preview(ref param);
            if (sessionId == IntPtr.Zero)
                return -1;

            if (_snapshotContexts.TryGetValue(streamingId, out var context)) {
                context.SessionId = sessionId;
            }

            return 0;
        }

        /// <summary>
        /// Returns -1 if either bound fails to parse or the SDK returns no session; otherwise it
        /// stores the session and returns 0.
        /// </summary>
        private int StartPlaybackForSnapshot(IntPtr deviceHandle, int channel, int streamType, string startTime, string endTime, string streamingId, string identifier, GCHandle gch) {
            if (!long.TryParse(startTime, out long startTimestamp) ||
                !long.TryParse(endTime, out long endTimestamp))
                return -1;

            const uint recordType = 0x01;

            // The bounds are sent as local time at whole-second precision, so milliseconds are
            // dropped: 999500 ms formats as second 999 and 1000500 ms as second 1000.
            var beginTime = DateTimeOffset.FromUnixTimeMilliseconds(startTimestamp).ToLocalTime();
            var finishTime = DateTimeOffset.FromUnixTimeMilliseconds(endTimestamp).ToLocalTime();

            var playbackParams = new SDKWrapperJsonValue.remote_playback_json {
                channel = channel,
                stream_type = streamType == 0 ? "main stream" : "sub stream",
                record_type = recordType,
                begin_time = beginTime.ToString("yyyy-MM-dd HH:mm:ss"),
                end_time = finishTime.ToString("yyyy-MM-dd HH:mm:ss"),
                sync_play = false,
                auto_connect = true,
                buffer_size = 1000,
                frame_limit = 1000,
                max_frames = 1000
            };

            var param = new ENEOSDKImports.remote_playback_param {
                dev = deviceHandle,
                param = JsonConvert.SerializeObject(playbackParams),
                window = IntPtr.Zero,
                playback_cb = _playbackCallback,
                playback_user_param = GCHandle.ToIntPtr(gch),
                frame_data_cb = _frameDataCallback
            };

            IntPtr sessionId = ENEOSDKImports.NativeMethods.se_start_remote_playback(ref param);
            if (sessionId == IntPtr.Zero)
                return -1;

            if (_snapshotContexts.TryGetValue(streamingId, out var context)) {
                context.SessionId = sessionId;
            }

            return 0;
        }

        /// <summary>
        /// The native session is stopped before the context is disposed and before the pinned
        /// handle is freed, so the user parameter stays valid while the stream could still deliver
        /// frames. Every step swallows its own errors so the later steps still run.
        /// </summary>
        private void CleanupSnapshotResources(string streamingId, IntPtr deviceHandle, bool? isPlayback) {
            try {
                if (_snapshotContexts.TryGetValue(streamingId, out var context)) {
                    if (context.SessionId != IntPtr.Zero) {
                        try {
                            if (isPlayback ?? false) {
                                ENEOSDKImports.NativeMethods.se_stop_playback(context.SessionId);
                            } else {
                                ENEOSDKImports.NativeMethods.se_stop_preview(context.SessionId);
                            }
                        } catch { }
                    }
                }

                if (_snapshotContexts.TryRemove(streamingId, out var ctx)) {
                    try {
                        ctx.Dispose();
                    } catch { }
                }

                _activeSnapshots.TryRemove(streamingId, out _);

                if (_gcHandles.TryRemove(streamingId, out var gch)) {
                    try {
                        if (gch.IsAllocated)
                            gch.Free();
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Returns true only when both parts exist and the owning instance has not been disposed.
        /// </summary>
        private static bool TryFindSnapshotContext(string streamingId, out SnapshotContext context, out ENEOSnapshot instance) {
            if (_activeSnapshots.TryGetValue(streamingId, out var tuple)) {
                context = tuple.Context;
                instance = tuple.Instance;
                return context != null && instance != null && !instance._disposed;
            }
            context = null;
            instance = null;
            return false;
        }

        private static void PreviewCallbackFun(string param, IntPtr user_param) {
            // Preview state callback - not needed for snapshot processing
        }

        private static void PlaybackCallbackFun(string param, IntPtr user_param) {
            // Playback state callback - not needed for snapshot processing
        }

        /// <summary>
        /// Returns 0 only when a frame was converted and the context completed successfully; every
        /// other path returns 1. The buffer holds an SEFrameHead followed by head.FrameSize payload
        /// bytes.
        /// </summary>
        private static unsafe int FrameDataCallbackFun(IntPtr frame, uint size, IntPtr user_param) {
            try {
                if (frame == IntPtr.Zero || size == 0 || user_param == IntPtr.Zero)
                    return 1;

                string streamingId = null;
                try {
                    var targetHandle = GCHandle.FromIntPtr(user_param);
                    streamingId = targetHandle.Target as string;
                } catch {
                    return 1;
                }

                if (string.IsNullOrEmpty(streamingId) ||
                    !TryFindSnapshotContext(streamingId, out var context, out var instance))
                    return 1;

                // Frames that arrive after the first result, or after disposal, are ignored, so
                // each request takes only one image.
                if (context.IsCompleted || context.Disposed)
                    return 1;

                // Undersized or oversized buffers are skipped without completing the context, so
                // the request keeps waiting for a later frame.
                if (size < MIN_FRAME_SIZE || size > MAX_FRAME_SIZE)
                    return 1;

                ENEOSDKImports.SEFrameHead head;
                try {
                    head = Marshal.PtrToStructure<ENEOSDKImports.SEFrameHead>(frame);
                } catch {
                    context.CompleteWithError(CaptureResult.StreamError, "Invalid frame header");
                    return 1;
                }

                // Frames of type 'A' and payloads outside the size bounds fall through to return 1
                // without completing, so waiting continues.
                char frameType = (char)head.FrameType;
                uint frameSize = head.FrameSize;

                if (frameType != 'A' && frameSize > MIN_FRAME_SIZE && frameSize <= MAX_FRAME_SIZE) {
                    try {
                        // The payload starts right after the marshalled header.
                        byte* dataPtr = (byte*)frame.ToPointer() + Marshal.SizeOf<ENEOSDKImports.SEFrameHead>();
                        byte[] rawData = new byte[frameSize];
                        Marshal.Copy((IntPtr)dataPtr, rawData, 0, (int)frameSize);

                        // The conversion runs synchronously inside the callback, and its result or
                        // error completes the context.
                        string base64 = ConvertFrameToBase64(rawData, streamingId);
                        if (!string.IsNullOrEmpty(base64)) {
                            context.CompleteWithSuccess(base64);
                            return 0;
                        } else {
                            context.CompleteWithError(CaptureResult.ConversionError, "Frame conversion failed");
                            return 1;
                        }
                    } catch (Exception ex) {
                        context.CompleteWithError(CaptureResult.ConversionError, ex.Message);
                        return 1;
                    }
                }
                return 1;
            } catch {
                return 1;
            }
        }

        /// <summary>
        /// Tries three locations in order: base/ffmpeg/ffmpeg.exe, then parent/x64/&lt;base folder
        /// name&gt;/ffmpeg/ffmpeg.exe, then the parent of BaseDirectory plus ffmpeg/ffmpeg.exe.
        /// Returns null when none of them exists.
        /// </summary>
        private static string ResolveFfmpegPath() {
            try {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string p1 = Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe");
                if (File.Exists(p1))
                    return p1;

                try {
                    // The trailing separator is trimmed so DirectoryInfo.Name yields the folder
                    // name and GetParent yields the enclosing directory.
                    string current = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string folderName = new DirectoryInfo(current).Name;
                    string parent = Directory.GetParent(current)?.FullName;
                    if (!string.IsNullOrEmpty(parent)) {
                        string p2 = Path.Combine(parent, "x64", folderName, "ffmpeg", "ffmpeg.exe");
                        if (File.Exists(p2))
                            return p2;
                    }
                } catch { }

                try {
                    string guard = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.FullName;
                    if (!string.IsNullOrEmpty(guard)) {
                        string p3 = Path.Combine(guard, "ffmpeg", "ffmpeg.exe");
                        if (File.Exists(p3))
                            return p3;
                    }
                } catch { }
            } catch { }

            return null;
        }

        /// <summary>
        /// Writes the raw frame to a .h264 temp file and runs ffmpeg to decode one video frame into
        /// a JPEG. Returns the Base64 of the JPEG, or null on any failure, and the finally block
        /// deletes both temp files whatever the outcome.
        /// </summary>
        private static string ConvertFrameToBase64(byte[] rawData, string streamingId) {
            if (rawData == null || rawData.Length == 0)
                return null;

            string inputPath = null;
            string outputPath = null;
            Process proc = null;

            try {
                string tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TEMP_DIR_NAME);
                if (!Directory.Exists(tempDir)) {
                    Directory.CreateDirectory(tempDir);
                }

                // The id, a millisecond timestamp and a random suffix keep file names distinct
                // when conversions overlap.
                string uniqueId = $"{streamingId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                inputPath = Path.Combine(tempDir, $"input_{uniqueId}.h264");
                outputPath = Path.Combine(tempDir, $"output_{uniqueId}.jpg");

                File.WriteAllBytes(inputPath, rawData);

                string ffmpegPath = ResolveFfmpegPath();
                if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath))
                    return null;

                proc = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = ffmpegPath,
                        Arguments = $"-y -i \"{inputPath}\" -frames:v 1 -q:v 2 -pix_fmt yuv420p -f image2 \"{outputPath}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = tempDir
                    }
                };

                proc.Start();
                // Reading the redirected streams asynchronously drains the pipes, so ffmpeg cannot
                // block on a full output buffer while WaitForExit is waiting.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                if (!proc.WaitForExit(FFMPEG_TIMEOUT_MS)) {
                    try {
                        proc.Kill();
                    } catch { }
                    try {
                        proc.Dispose();
                    } catch { }
                    return null;
                }

                // A non-zero exit code or a missing output file both count as a failed conversion.
                if (proc.ExitCode != 0 || !File.Exists(outputPath)) {
                    return null;
                }

                byte[] jpgData = File.ReadAllBytes(outputPath);
                return jpgData.Length == 0 ? null : Convert.ToBase64String(jpgData);

            } catch {
                return null;
            } finally {
                try {
                    proc?.Dispose();
                } catch { }

                CleanupTempFiles(inputPath, outputPath);
            }
        }

        /// <summary>
        /// Skips null or empty paths and ignores delete errors, so cleanup can never raise.
        /// </summary>
        private static void CleanupTempFiles(params string[] filePaths) {
            foreach (var filePath in filePaths) {
                if (!string.IsNullOrEmpty(filePath)) {
                    try {
                        if (File.Exists(filePath)) {
                            File.Delete(filePath);
                        }
                    } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes files in the temp folder created more than ten minutes ago, removing any that
        /// the per-conversion cleanup could not delete.
        /// </summary>
        private void CleanupTempDirectory() {
            try {
                string tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TEMP_DIR_NAME);
                if (!Directory.Exists(tempDir))
                    return;

                DateTime cutoffTime = DateTime.UtcNow.AddMinutes(-10);

                foreach (string file in Directory.GetFiles(tempDir).Where(file => File.GetCreationTimeUtc(file) < cutoffTime)) {
                    try {
                        File.Delete(file);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// _disposed is set first so TryFindSnapshotContext rejects this instance and late
        /// callbacks stop completing its contexts. Only static entries owned by this instance are
        /// removed.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;

            try {
                _streaming?.Dispose();
                _playback?.Dispose();

                foreach (var kvp in _gcHandles) {
                    try {
                        if (kvp.Value.IsAllocated)
                            kvp.Value.Free();
                    } catch { }
                }

                foreach (var kvp in _snapshotContexts) {
                    try {
                        kvp.Value?.Dispose();
                    } catch { }
                }

                foreach (var key in _activeSnapshots.Where(kvp => kvp.Value.Instance == this).Select(kvp => kvp.Key).ToArray()) {
                    _activeSnapshots.TryRemove(key, out _);
                }

                _snapshotContexts.Clear();
                _gcHandles.Clear();
            } catch { }
        }

        /// <summary>
        /// Holds one request's parameters, native session and result. The Complete methods set the
        /// result and signal waiters; they refuse only after disposal, so the callback checks
        /// IsCompleted before calling them.
        /// </summary>
        private class SnapshotContext : IDisposable {
            public string StreamingId { get; set; }
            public string Base64Image { get; set; }
            public bool IsCompleted { get; set; }
            public DateTime StartTime { get; set; }
            public bool IsPlayback { get; set; }
            public CaptureResult Result { get; set; }
            public string ErrorMessage { get; set; }
            public int Channel { get; set; }
            public int StreamType { get; set; }
            public IntPtr DeviceHandle { get; set; }
            /// <summary>
            /// Starts unset; GetSnapshot waits on it and the Complete methods or Dispose set it.
            /// </summary>
            public ManualResetEventSlim WaitHandle { get; set; } = new ManualResetEventSlim(false);
            public IntPtr SessionId { get; set; } = IntPtr.Zero;
            public volatile bool Disposed = false;

            public void CompleteWithSuccess(string base64Image) {
                if (Disposed) return;
                Base64Image = base64Image;
                Result = CaptureResult.Success;
                IsCompleted = true;
                WaitHandle?.Set();
            }

            public void CompleteWithError(CaptureResult result, string errorMessage) {
                if (Disposed) return;
                Result = result;
                ErrorMessage = errorMessage;
                IsCompleted = true;
                WaitHandle?.Set();
            }

            /// <summary>
            /// The event is set before it is disposed so a blocked waiter is released, then nulled
            /// so later Complete calls skip it through the null-conditional.
            /// </summary>
            public void Dispose() {
                if (Disposed) return;
                Disposed = true;
                IsCompleted = true;
                try {
                    WaitHandle?.Set();
                    WaitHandle?.Dispose();
                } catch { }
                WaitHandle = null;
            }
        }

        /// <summary>
        /// Results reach callers as the enum name in ResultCode, for example "Timeout" rather than
        /// 1.
        /// </summary>
        private enum CaptureResult {
            Success = 0,
            Timeout = 1,
            DeviceError = 2,
            StreamError = 3,
            ConversionError = 4,
            InvalidInput = 5
        }
    }
}
