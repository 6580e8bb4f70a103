/*
 * Serves live camera video by starting a native real-play stream for each stream ID and relaying
 * the raw stream bytes to TCP clients on a local port. Start opens the stream, starts a TCP server
 * and records the session, port details and handle under the stream ID. PreviewCallBackEx looks up
 * the stream IDs bound to each incoming handle and forwards header and data packets to their
 * clients, while also feeding a decoder port. Stop, which also runs when a client disconnects,
 * tears these entries down, and Dispose stops every remaining stream.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using proxyServer.Common.DriverInterfaces;
using proxyServer.DorderixProConnect;
using proxyServer.DorderixProConnect.Models;
using proxyServer.models;
using Timer = System.Timers.Timer;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// Handles real-time video streaming using DorderixProConnect SDK
    /// </summary>
    public class Streaming : IStreaming
    {
        /// <summary>
        /// Keyed by stream ID. An entry here is what IsActive reports, and it makes a repeated
        /// Start return true without opening a second stream.
        /// </summary>
        private readonly ConcurrentDictionary<string, StreamSession> _activeStreams;
        /// <summary>
        /// Maps each stream ID to port details holding the TCPHelper that receives forwarded
        /// packets; GetPortDetails reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap;
        private readonly ConcurrentDictionary<string, int> _liveHandleMap; // streamId -> mapped live handle
        /// <summary>
        /// Maps each real-play handle to the decoder port taken from its header. It is static, so
        /// every instance shares it.
        /// </summary>
        public static ConcurrentDictionary<int, int> livePlayIdsMap = new ConcurrentDictionary<int, int>();
        private readonly PreviewCallBack _previewCallback;
        private readonly DorderixProConnectReceiver _owner;
        /// <summary>
        /// Checked by Start, which throws once it is set, and by Stop, which then returns without
        /// acting.
        /// </summary>
        private bool _disposed = false;

        public Streaming(DorderixProConnectReceiver owner)
        {
            _owner = owner;
            _activeStreams = new ConcurrentDictionary<string, StreamSession>();
            _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
            _liveHandleMap = new ConcurrentDictionary<string, int>();
            // The callback is stored in an instance field so the delegate stays reachable while the
            // SDK holds it.
            _previewCallback = PreviewCallBackEx;
        }

        /// <summary>
        /// Starts streaming for specified camera
        /// </summary>
        /// <param name="cameraId">Camera identifier</param>
        /// <param name="streamId">Stream identifier</param>
        /// <param name="state">True to start, false to stop</param>
        /// <returns>True if successful</returns>
        public bool Start(string cameraId, string streamId, bool state)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Streaming));

            try
            {
                // A false state is a stop request, and it always reports true whether or not the
                // stream was running.
                if (!state)
                {
                    Stop(streamId);
                    return true;
                }

                // Check if stream is already active
                if (_activeStreams.ContainsKey(streamId))
                {
                    Logger.Log($"Stream already active: {streamId}", LogType.Default);
                    return true;
                }

                // Get SDK manager
                var sdkManager = _owner.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log($"SDK Manager not connected", LogType.Error);
                    return false;
                }

                // Resolve channel index from camera ID
                int cameraIndex = int.Parse(cameraId);
                int channelIndex = sdkManager.ResolveChannel(cameraIndex);
                // A negative value means the camera index maps to no channel.
                if (channelIndex < 0)
                {
                    Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Error);
                    return false;
                }

                // Setup preview parameters for DorderixProConnect
                ZaldaVo_PREVIEW_PARAM struPreview = new ZaldaVo_PREVIEW_PARAM();
                struPreview.hPlayWnd = IntPtr.Zero;  // 播放窗口，空则解码不显示
                struPreview.iStreamType = 1;         // 码流类型： 0-主码流，1-子码流，2-码流3，3-码流4，以此类推        
                struPreview.pDataCallBack = _previewCallback; // 码流数据回调函数             
                struPreview.szSafeKey = _owner.EncryptionKey; // 开启 RTSP 加密预览的视频校验码
                //GarleTia发起实时预览
                int hppreview = GarleTia.ZaldaVo_StartRealPlay(_owner.DeviceSerial, channelIndex, ref struPreview, IntPtr.Zero);

                // 如果调用HPNet_StartRealPlay失败
                if (hppreview < 0)
                {
                    // The first attempt used the sub-stream (type 1). On failure the error is
                    // logged and the main stream (type 0) is tried once before giving up.
                    int errorCode = GarleTia.ZaldaVo_GetLastError();
                    Logger.Log($"DorderixProConnect RealPlay failed. Error code: {errorCode}", LogType.Error);
                    struPreview.iStreamType = 0;
                    hppreview = GarleTia.ZaldaVo_StartRealPlay(_owner.DeviceSerial, channelIndex, ref struPreview, IntPtr.Zero);

                    if (hppreview < 0)
                    {
                        Logger.Log($"DorderixProConnect Sub-stream RealPlay also failed. Error code: {GarleTia.ZaldaVo_GetLastError()}", LogType.Error);
                        return false;
                    }
                }
                // Each stream gets its own local TCP port, which is also recorded in the session
                // and the port details.
                int sendPort = PortHelper.GetAvailablePort();

                var port = new TCPHelper(false, true, 60000);

                // When client disconnects, stop this specific stream
                port.OnClientDisconnected += (disconnectedStreamId) =>
                {
                    // The handler compares the reported ID and stops only the matching stream.
                    if (disconnectedStreamId == streamId)
                    {
                        Stop(streamId);
                        Logger.Log($"Stopped live stream {streamId} due to client disconnect.", LogType.Default);
                    }
                };

                port.StartTcpServer(sendPort);
                
                // Create PortDetails for consistency with other parts of the system
                PortDetails portDetails = new PortDetails(
                    true,
                    null,
                    cameraId,
                    StreamingMediaType.RAW,
                    false,
                    port,
                    new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), sendPort),
                    null,
                    sendPort
                );

                // Create stream session
                StreamSession session = new StreamSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    RealHandle = hppreview,
                    Port = sendPort,
                    IsActive = true
                };
                
                // Store information
                _activeStreams[streamId] = session;
                // The callback finds stream IDs through _liveHandleMap and their clients through
                // _portDetailsMap, so packets that arrive before these entries are stored are not
                // forwarded.
                _portDetailsMap[streamId] = portDetails;
                _liveHandleMap[streamId] = hppreview;

                Logger.Log($"Live stream started successfully: {streamId}, handle: {hppreview}, port: {sendPort}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                // Also catches a FormatException or OverflowException from int.Parse on a
                // non-numeric cameraId, and reports it as false.
                Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stops streaming for specified camera
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        public void Stop(string streamId)
        {
            // Stop does nothing after Dispose, and Dispose relies on this by setting the flag only
            // after its own Stop calls.
            if (_disposed)
                return;

            try
            {
                // Remove from active streams
                if (_activeStreams.TryRemove(streamId, out StreamSession session))
                {
                    // Stop the actual stream in DorderixProConnect SDK
                    if (!GarleTia.ZaldaVo_StopRealPlay(session.RealHandle))
                    {
                        // A failed native stop is logged as a warning, and cleanup continues.
                        int error = GarleTia.ZaldaVo_GetLastError();
                        Logger.Log($"Failed to stop RealPlay for {streamId}, error: {error}", LogType.Warning);
                    }
                    
                    // Clean up internal mappings
                    var keysToStop = _liveHandleMap.Keys.Where(k => k == streamId).ToList();
                    // keysToStop holds at most the stream ID itself, so the decoder port for the
                    // session's handle is released at most once here.
                    foreach (var key in keysToStop)
                    {
                        if (livePlayIdsMap.TryGetValue(session.RealHandle, out int access))
                        {
                            // Stop the local port used for displaying decoded streams
                            PlayCtrl.PlayM4_Stop(access);
                            PlayCtrl.PlayM4_CloseStream(access);
                            PlayCtrl.PlayM4_CloseFile(access);
                            PlayCtrl.PlayM4_FreePort(access);
                            PlayCtrl.PlayM4_ResetBuffer(access, 1);
                        }
                    }
                    
                    // Removing the handle mapping stops PreviewCallBackEx from forwarding any
                    // later packets to this stream ID.
                    _liveHandleMap.TryRemove(streamId, out _);

                    // Clean up port mappings
                    livePlayIdsMap.TryRemove(session.RealHandle, out _);
                    
                    // Remove port details
                    if (_portDetailsMap.TryRemove(streamId, out PortDetails portDetails))
                    {
                        // Ensure the port and TCP connections are properly released
                        portDetails?.TCPHelper?.StopTcpServer();
                    }

                    Logger.Log($"Live stream stopped successfully: {streamId}", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping live stream: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Checks if stream is currently active
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        /// <returns>True if active</returns>
        public bool IsActive(string streamId)
        {
            return !_disposed && _activeStreams.ContainsKey(streamId);
        }

        /// <summary>
        /// Requests I-Frame for specific stream
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        public void RequestIFrame(string streamId)
        {
            // Only logs the request; nothing is sent to the device.
            Logger.Log($"I-frame request for stream: {streamId}", LogType.Default);
        }

        /// <summary>
        /// Changes stream type dynamically
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        /// <param name="newStreamType">New stream type (0=primary, 1=secondary)</param>
        /// <returns>Status code</returns>
        public int ChangeStreamType(string streamId, int newStreamType)
        {
            Logger.Log($"Stream type change requested for {streamId} to type {newStreamType}", LogType.Default);
            return 0; // No-op for this implementation
        }

        /// <summary>
        /// Gets port details for stream
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        /// <returns>Port information</returns>
        public PortDetails GetPortDetails(string streamId)
        {
            if (_portDetailsMap.TryGetValue(streamId, out PortDetails details))
            {
                return details;
            }
            return null;
        }


        /// <summary>
        /// Native callback for every live stream started by this instance. A header packet binds a
        /// decoder port to the real-play handle in livePlayIdsMap, is sent to the clients of each
        /// stream ID mapped to that handle, and then opens and starts the port with no display
        /// window. Data packets go to the same clients and are fed into the bound port. Packets
        /// with no bytes are ignored, and exceptions are logged so that none escape the callback.
        /// </summary>
        private void PreviewCallBackEx(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            string camIdentifier = null;
            try
            {
                if (iLen <= 0) return;

                int nPort = -1;

                if (iType == 0 && iSubType == 1) // Header
                {
                    if (PlayCtrl.PlayM4_GetPort(ref nPort) == false)
                        return;

                    lock (livePlayIdsMap)
                    {
                        if (livePlayIdsMap.Values.Contains(iRealPlayHandle))
                        {
                            livePlayIdsMap.TryRemove(iRealPlayHandle, out _);
                        }
                        livePlayIdsMap.TryAdd(iRealPlayHandle, nPort);
                    }

                    // Copy bytes to all port details that use this stream
                    var keysForThisStream = _liveHandleMap
                        .Where(x => x.Value == iRealPlayHandle)
                        .Select(x => x.Key)
                        .ToList();

                    foreach (var streamId in keysForThisStream)
                    {
                        if (_portDetailsMap.TryGetValue(streamId, out var details))
                        {
                            // A fresh copy is made for each stream ID, so every TCPHelper gets its
                            // own managed array.
                            byte[] buffer = new byte[iLen];
                            Marshal.Copy(pData, buffer, 0, iLen);
                            details.TCPHelper.SendFrameToClients(buffer, 0, buffer.Length, false, streamId);
                        }
                    }
                    
                    // Set port to stream open mode by real handle
                    if (!PlayCtrl.PlayM4_SetStreamOpenMode(nPort, 0))
                        return;

                    // Open stream by port
                    if (!PlayCtrl.PlayM4_OpenStream(nPort, pData, (uint)iLen, 1024 * 1024))
                        return;

                    // Start play by port
                    if (!PlayCtrl.PlayM4_Play(nPort, IntPtr.Zero))
                        return;
                }
                else if (iType == 0 && iSubType == 2) // Stream data
                {
                    // Copy bytes to all port details that use this stream
                    var keysForThisStream = _liveHandleMap
                        .Where(x => x.Value == iRealPlayHandle)
                        .Select(x => x.Key)
                        .ToList();

                    // The decoder is fed only from inside this loop. Reading livePlayIdsMap
                    // throws, and the catch below logs it, when no header has bound a port to this
                    // handle yet.
                    foreach (var streamId in keysForThisStream)
                    {
                        if (_portDetailsMap.TryGetValue(streamId, out var details))
                        {
                            byte[] buffer = new byte[iLen];
                            Marshal.Copy(pData, buffer, 0, iLen);
                            details.TCPHelper.SendFrameToClients(buffer, 0, buffer.Length, false, streamId);
                        }

                        // Input stream data for decoding display
                        if (!PlayCtrl.PlayM4_InputData(livePlayIdsMap[iRealPlayHandle], pData, (uint)iLen))
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in PreviewCallBack for {camIdentifier}: {ex}", LogType.Error);
            }
        }



        /// <summary>
        /// Disposes streaming resources
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once.
            if (_disposed)
                return;

            try
            {
                // Stop all active streams
                var streamIds = new string[_activeStreams.Keys.Count];
                // The keys are copied first because Stop removes entries from _activeStreams while
                // the loop runs.
                _activeStreams.Keys.CopyTo(streamIds, 0);

                foreach (var streamId in streamIds)
                {
                    Stop(streamId);
                }

                // Set only after the loop, because Stop does nothing once _disposed is true.
                _disposed = true;

                // Clear collections
                _activeStreams.Clear();
                _portDetailsMap.Clear();
                _liveHandleMap.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during Streaming disposal: {ex.Message}", LogType.Error);
            }
        }
    }
}
