/*
 * Relays live video from the native SDK to local TCP clients, one stream per caller-supplied
 * stream id. Start opens an SDK live preview bound to the shared callback and a TCP server on a
 * free loopback port. It records the session, its PortDetails and its live handle in three maps
 * keyed by stream id. Native frames arrive in RealDataCallBackEx, which maps the handle back to a
 * stream id and the stream id to its TCPHelper. Stop removes all three entries and releases the
 * SDK handle and server; it runs on request, on a client disconnect and for each stream in
 * Dispose.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using proxyServer.HikvisionIntegration.Models;
using proxyServer.models;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// IStreaming driver that uses Dorderix RealPlay_V40 and TcpHelper
    /// (TcpHelper.SendFrameToClients) for live delivery.
    public class Streaming : Common.DriverInterfaces.IStreaming
    {
        /// <summary>
        /// A stream id counts as active exactly while it is in this map; Stop acts only on ids it
        /// can remove from here.
        /// </summary>
        private readonly ConcurrentDictionary<string, StreamSession> _activeStreams;
        private readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap;
        /// <summary>
        /// Maps stream id to SDK live handle; the callback searches it by value to learn which
        /// stream a frame belongs to.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _liveHandleMap;
        private readonly Device _owner;
        private bool _disposed = false;
        /// <summary>
        /// The delegate is held by this instance so the GC does not collect it while native code
        /// still calls it for the streams this instance started.
        /// </summary>
        private CHCNetSDK.REALDATACALLBACK _realDataCallback = null;

        public Streaming(Device owner)
        {
            _owner = owner;
            _activeStreams = new ConcurrentDictionary<string, StreamSession>();
            _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
            _liveHandleMap = new ConcurrentDictionary<string, int>();

            // Per-instance callback kept in a field (avoid GC collection issues)
            _realDataCallback = new CHCNetSDK.REALDATACALLBACK(RealDataCallBackEx);
        }

        /// Start or stop a Hikvision live stream. Returns true on success.
        public bool Start(string cameraId, string streamId, bool state)
        {
            // Start on a disposed instance throws, while Stop, IsActive and Dispose treat it as
            // having no streams.
            if (_disposed) throw new ObjectDisposedException(nameof(Streaming));

            try
            {
                // With state false, Start becomes a stop and reports success even for an unknown
                // id.
                if (!state)
                {
                    Stop(streamId);
                    return true;
                }

                // already running?
                if (_activeStreams.ContainsKey(streamId))
                {
                    Logger.Log("Stream already active: " + streamId, LogType.Default);
                    return true;
                }

                // acquire device wrapper and SDK manager
                var dev = _owner as global::proxyServer.hikvision;
                if (dev == null)
                {
                    Logger.Log("Invalid device type for Hikvision streaming", LogType.Error);
                    return false;
                }

                var sdkManager = dev.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                //cameraId to camIndex 
                int getStorageCamId = int.Parse(cameraId);
                int resolvedChannel = sdkManager.ResolveChannel(getStorageCamId);
                if (resolvedChannel < 0) 
                {
                    Logger.Log($"Invalid camera index: {getStorageCamId}", LogType.Error);
                    return false;
                }

                // prepare Dorderix realplay params
                var playInfo = new CHCNetSDK.NET_DVR_PREVIEWINFO
                {
                    hPlayWnd = IntPtr.Zero,
                    lChannel = resolvedChannel,
                    dwStreamType = 1,
                    dwLinkMode = 0,
                    bBlocked = true,
                    dwDisplayBufNum = 6
                };

                // Frames for this preview come through _realDataCallback and may begin before the
                // maps below are filled; such early frames find no stream id and are dropped.
                int liveHandle = CHCNetSDK.NET_DVR_RealPlay_V40(
                    sdkManager.GetUserId(),
                    ref playInfo,
                    _realDataCallback,
                    IntPtr.Zero);

                if (liveHandle < 0)
                {
                    uint err = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"DorderixVision RealPlay failed. Error code: {err}", LogType.Error);
                    return false;
                }

                // Assign a localhost TCP port for this stream and create TcpHelper (proxy delivery version)
                int port = PortHelper.GetAvailablePort();

                var tcpHelper = new TCPHelper(false, true, 60000);
                // A disconnect of this stream's client stops the whole stream; the event carries a
                // stream id, so disconnects for other ids are ignored.
                tcpHelper.OnClientDisconnected += (disconnectedStreamId) =>
                {
                    if (disconnectedStreamId == streamId)
                    {
                        Stop(streamId);
                        Logger.Log("Stopped live stream " + streamId + " due to client disconnect.", LogType.Default);
                    }
                };
                tcpHelper.StartTcpServer(port);

                // Build PortDetails for this stream and store it
                var portDetails = new PortDetails(
                    true,
                    null,
                    cameraId,
                    StreamingMediaType.RAW,
                    false,
                    tcpHelper,
                    new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), port),
                    null,
                    port
                );

                // store session and metadata
                var session = new StreamSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    RealHandle = liveHandle,
                    Port = port,
                    IsActive = true
                };

                // _liveHandleMap is filled last, so once the callback can resolve a handle to this
                // stream id, its PortDetails are already stored.
                _activeStreams[streamId] = session;
                _portDetailsMap[streamId] = portDetails;
                _liveHandleMap[streamId] = liveHandle;

                Logger.Log($"Live stream started successfully: {streamId}, handle: {liveHandle}, port: {port}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error starting live stream: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stop the stream
        /// </summary>
        public void Stop(string streamId)
        {
            if (_disposed) return;

            try
            {
                // Because of TryRemove, an id that was never started or is already stopped does
                // nothing, so the disconnect handler and Dispose can both call Stop safely.
                if (_activeStreams.TryRemove(streamId, out var session))
                {
                    // Stop SDK live handle
                    if (!CHCNetSDK.NET_DVR_StopRealPlay(session.RealHandle))
                    {
                        uint err = CHCNetSDK.NET_DVR_GetLastError();
                        Logger.Log($"Failed to stop RealPlay for {streamId}, error: {err}", LogType.Warning);
                    }
                    // Cleanup continues even if StopRealPlay failed; removing the handle mapping
                    // makes the callback drop any later frames for it.
                    _liveHandleMap.TryRemove(streamId, out _);

                    // Stop TCP server & remove PortDetails
                    if (_portDetailsMap.TryRemove(streamId, out var portDetails))
                    {
                        portDetails?.TCPHelper?.StopTcpServer();
                    }

                    Logger.Log("Live stream stopped successfully: " + streamId, LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error stopping live stream: " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// Check whether a stream id is currently active
        /// </summary>
        public bool IsActive(string streamId)
        {
            return !_disposed && _activeStreams.ContainsKey(streamId);
        }

        /// I-frame request for Hikvision
        public void RequestIFrame(string streamId)
        {
            Logger.Log("I-frame request for stream: " + streamId, LogType.Default);
        }

        /// Hikvision-specific: change stream quality/type
        public int ChangeStreamType(string streamId, int newStreamType)
        {
            // Logs and returns 0 without calling the SDK.
            Logger.Log($"Stream type change requested for {streamId} to type {newStreamType}", LogType.Default);
            return 0; // success
        }

        /// Helper: get PortDetails for a live stream
        public PortDetails GetPortDetails(string streamId)
        {
            // Null when the id was never started or has been stopped.
            if (_portDetailsMap.TryGetValue(streamId, out var pd))
            {
                return pd;
            }
            return null;
        }

        private void RealDataCallBackEx(int lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr pUser)
        {
            string streamId = null;
            try
            {
                // Only data type 2 with a non-empty buffer is forwarded; every other callback is
                // ignored.
                if (dwDataType == 2 && dwBufSize > 0 && pBuffer != IntPtr.Zero)
                {
                    // Each frame triggers a linear scan of the handle map. An unknown handle gives
                    // the default pair, whose Key is null, and the frame is dropped.
                    streamId = _liveHandleMap.FirstOrDefault(x => x.Value == lRealHandle).Key;
                    if (string.IsNullOrEmpty(streamId))
                        return;

                    // frame available - copy to a pooled buffer and send to the TCP helper
                    byte[] frameData = ArrayPool<byte>.Shared.Rent((int)dwBufSize);
                    // The rented array can be longer than the frame, so the copy and send use
                    // dwBufSize explicitly. The array returns to the pool as soon as
                    // SendFrameToClients returns, so the frame bytes stay valid only during that
                    // call.
                    try
                    {
                        Marshal.Copy(pBuffer, frameData, 0, (int)dwBufSize);

                        if (_portDetailsMap.TryGetValue(streamId, out var pd))
                        {
                            // Feed frame into the proxy TcpHelper
                            pd.TCPHelper.SendFrameToClients(frameData, 0, (int)dwBufSize, false, streamId);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(frameData, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and do not propagate back into the native caller.
                Logger.Log($"Error in RealDataCallBack for {streamId}: {ex}", LogType.Error);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            try
            {
                // Stop all active streams
                var streamIds = new string[_activeStreams.Keys.Count];
                // Ids are copied into an array first and then stopped one by one through Stop,
                // which removes them from this same map.
                _activeStreams.Keys.CopyTo(streamIds, 0);

                foreach (var streamId in streamIds)
                {
                    // Stop releases the SDK handle and TCP server of each stream; _disposed is
                    // set only after these calls.
                    Stop(streamId);
                }

                // Clears whatever entries the per-stream stops left behind.
                _activeStreams.Clear();
                _portDetailsMap.Clear();
                _liveHandleMap.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log("Error during Streaming disposal: " + ex.Message, LogType.Error);
            }
            // Set after the try so the instance counts as disposed even when cleanup threw; later
            // Start calls throw and Stop calls do nothing.
            _disposed = true;
        }
    }
}
