/*
 * Streams recorded video from a Hikvision device to local TCP clients. Start resolves the camera's
 * channel, opens a time-range playback through the native SDK, starts it and registers
 * PlayBackCallBack. It also opens a TCP server on a free local port. Each session, its port
 * details and its SDK handle are kept in three dictionaries keyed by playback id. The callback
 * runs when the SDK delivers data, maps the handle back to a playback id and pushes each stream
 * chunk to that session's TCP clients. Stop and Dispose undo this, and GetMediaAddress and
 * GetPortDetails read the port map to tell callers where to connect.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using proxyServer.Common.DriverInterfaces;
using proxyServer.HikvisionIntegration.Models;
using proxyServer.models;
using static proxyServer.HikvisionIntegration.Models.CHCNetSDK;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Hikvision Playback implementation for DriverInterfaces.IPlayback
    /// Handles recorded video playback streaming
    /// </summary>
    public class Playback : IPlayback, IDisposable
    {
        /// <summary>
        /// Sessions keyed by playback id. The duplicate check in Start and IsActive treat an id
        /// found here as running, and Stop tears down only ids found here.
        /// </summary>
        private readonly ConcurrentDictionary<string, PlaybackSession> _activePlaybacks;
        /// <summary>
        /// TCP helper and endpoint per playback id. The callback sends frames only to ids found
        /// here, so removing an entry ends delivery even if the SDK keeps calling.
        /// </summary>
        private readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap;
        /// <summary>
        /// Maps playback id to SDK handle. The callback searches it by value to find which session
        /// a chunk belongs to, so each handle should map to one id only.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _playbackHandleMap;
        /// <summary>
        /// Held per instance so the delegate handed to the native SDK stays reachable and is not
        /// collected while the SDK still calls it for this instance's sessions.
        /// </summary>
        private PLAYDATACALLBACK _playbackDataCallback;
        private readonly Device _owner;
        private bool _disposed = false;

        public Playback(Device owner)
        {
            _owner = owner;
            _activePlaybacks = new ConcurrentDictionary<string, PlaybackSession>();
            _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
            _playbackHandleMap = new ConcurrentDictionary<string, int>();

            // Initialize the playback data callback
            _playbackDataCallback = PlayBackCallBack;
        }

        public bool Start(string cameraId, DateTime start, DateTime end, string playbackId)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Playback));

            try
            {
                // Only the hikvision device type can supply the SDK manager; any other Device
                // makes Start return false before any SDK call.
                var dorderixOwner = _owner as hikvision;
                if (dorderixOwner == null)
                {
                    Logger.Log("Invalid device type for Hikvision playback", LogType.Error);
                    return false;
                }

                var sdkManager = dorderixOwner.GetSDKManager();
                // A missing manager and a disconnected one both stop here, before the user id is
                // used.
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                // When GetIpCameraInfo returns true, every active session of this instance is
                // stopped first, including one with the same playbackId. The duplicate check below
                // then finds nothing, and a fresh session is opened. The keys are copied to an
                // array because Stop removes entries from the dictionary being walked.
                if (sdkManager.GetIpCameraInfo())
                {
                    var keys = new string[_activePlaybacks.Keys.Count];
                    _activePlaybacks.Keys.CopyTo(keys, 0);
                    foreach (var key in keys) Stop(key);
                }

                // An id that is already running returns true without touching the SDK or opening
                // another port.
                if (_activePlaybacks.ContainsKey(playbackId))
                {
                    Logger.Log($"Playback already active: {playbackId}", LogType.Default);
                    return true;
                }

                // A non-numeric cameraId throws FormatException here, and the catch turns it into
                // a false return.
                int cameraIndex = int.Parse(cameraId);

                // A negative channel from the manager means the index could not be mapped to a
                // device channel.
                int channel = sdkManager.ResolveChannel(cameraIndex);
                if (channel < 0)
                {
                    Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Error);
                    return false;
                }

                // Setup playback parameters
                NET_DVR_VOD_PARA playbackParam = new NET_DVR_VOD_PARA
                {
                    dwSize = (uint)Marshal.SizeOf(typeof(NET_DVR_VOD_PARA)),
                    struIDInfo = { dwChannel = (uint)channel },
                    hWnd = IntPtr.Zero,
                    struBeginTime = CreateNetDvrTime(start),
                    struEndTime = CreateNetDvrTime(end)
                };

                // Start playback
                int userId = sdkManager.GetUserId();
                int playbackHandle = NET_DVR_PlayBackByTime_V40(userId, ref playbackParam);
                
                if (playbackHandle < 0)
                {
                    uint errorCode = NET_DVR_GetLastError();
                    Logger.Log($"Playback start failed. Error code: {errorCode}", LogType.Error);
                    return false;
                }

                // Start playback control
                uint outHandle = 0;
                // The playback is opened above, but it is started only by this PLAYSTART control
                // call. No input or output buffer is used, so both pointers and the input length
                // are zero.
                bool playbackControl = NET_DVR_PlayBackControl_V40(
                    playbackHandle, 
                    NET_DVR_PLAYSTART, 
                    IntPtr.Zero, 
                    0, 
                    IntPtr.Zero, 
                    ref outHandle
                );
                
                if (!playbackControl)
                {
                    uint errorCode = NET_DVR_GetLastError();
                    Logger.Log($"Playback control failed. Error code: {errorCode}", LogType.Error);
                    return false;
                }

                // A failed callback registration is only logged. The session is still created, but
                // the callback is the only path that feeds its TCP clients.
                if (!NET_DVR_SetPlayDataCallBack(playbackHandle, _playbackDataCallback, 0))
                {
                    uint errorCode = NET_DVR_GetLastError();
                    Logger.Log($"Failed to set playback data callback. Error code: {errorCode}", LogType.Warning);
                }

                // Get available port
                int videoPort = PortHelper.GetAvailablePort();
                
                // Create and start TCPHelper
                TCPHelper tcpHelper = new TCPHelper(false, true, 60000);
                // The handler compares the id the helper reports with this session's id. Only on a
                // match does it stop the session, which ends the SDK playback and this TCP server.
                tcpHelper.OnClientDisconnected += (disconnectedPlaybackId) =>
                {
                    if (disconnectedPlaybackId == playbackId)
                    {
                        Stop(playbackId);
                        Logger.Log($"Stopped playback {playbackId} due to client disconnect.", LogType.Default);
                    }
                };
                tcpHelper.StartTcpServer(videoPort);
                // Create port details
                var portDetails = new PortDetails(
                    false, 
                    null, 
                    cameraId, 
                    StreamingMediaType.RAW, 
                    false, 
                    tcpHelper, 
                    new IPEndPoint(IPAddress.Parse("127.0.0.1"), videoPort),
                    start,
                    videoPort
                );

                // Create playback session
                var playbackSession = new PlaybackSession
                {
                    PlaybackId = playbackId,
                    CameraId = cameraId,
                    PlaybackHandle = playbackHandle,
                    Port = videoPort,
                    StartTime = start,
                    EndTime = end,
                    IsActive = true
                };

                // Add to collections
                _activePlaybacks[playbackId] = playbackSession;
                // The port map is filled before the handle is mapped below. By the time the
                // callback can resolve this handle to the id, it also finds the TCP helper.
                _portDetailsMap[playbackId] = portDetails;
                
                // Clean up existing playback handle mapping
                var existingPlaybackId = _playbackHandleMap.FirstOrDefault(x => x.Value == playbackHandle).Key;
                // Any older id still mapped to the same handle value is dropped, so the callback's
                // search by value cannot resolve the handle to a stale session.
                if (existingPlaybackId != null)
                {
                    _playbackHandleMap.TryRemove(existingPlaybackId, out _);
                }
                _playbackHandleMap[playbackId] = playbackHandle;
                
                Logger.Log($"Playback started successfully: {playbackId}, handle: {playbackHandle}, port: {videoPort}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public void Stop(string playbackId)
        {
            if (_disposed) return;

            try
            {
                // TryRemove lets each session be torn down once. An unknown id, or a second call
                // for the same id, finds nothing and does nothing.
                if (_activePlaybacks.TryRemove(playbackId, out var playbackSession))
                {
                    // Stop playback on device
                    if (!NET_DVR_StopPlayBack(playbackSession.PlaybackHandle))
                    {
                        uint errorCode = NET_DVR_GetLastError();
                        Logger.Log($"Failed to stop playback for {playbackId}, error: {errorCode}", LogType.Warning);
                    }
                    
                    // Clean up handle mapping
                    _playbackHandleMap.TryRemove(playbackId, out _);

                    // Clean up port details
                    if (_portDetailsMap.TryRemove(playbackId, out var portDetails))
                    {
                        // The handle mapping was removed just before this, so a callback still
                        // arriving for this handle finds no id and returns. Stopping the server
                        // then ends delivery to this session's clients.
                        portDetails?.TCPHelper?.StopTcpServer();
                    }

                    Logger.Log($"Playback stopped successfully: {playbackId}", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping playback: {ex.Message}", LogType.Error);
            }
        }

        public bool IsActive(string playbackId)
        {
            // Returns false after disposal for any id.
            return !_disposed && _activePlaybacks.ContainsKey(playbackId);
        }

        public string GetMediaAddress(string playbackId)
        {
            if (_portDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                // The address always points at loopback and the port chosen in Start. An unknown
                // id yields an empty string rather than null.
                return $"tcp://127.0.0.1:{portDetails.TCPPort}";
            }
            return string.Empty;
        }

        /// <summary>
        /// Get port details for the playback session
        /// </summary>
        /// <param name="playbackId">Playback session identifier</param>
        /// <returns>Port details or null if not found</returns>
        public PortDetails GetPortDetails(string playbackId)
        {
            if (_portDetailsMap.TryGetValue(playbackId, out var portDetails))
            {
                return portDetails;
            }
            return null;
        }

        /// <summary>
        /// Callback for playback data from SDK
        /// </summary>
        private void PlayBackCallBack(Int32 lPlayHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, UInt32 dwUser)
        {
            string playbackId = null;
            try
            {
                // Only stream data with a non-empty buffer and a non-null pointer is forwarded;
                // other data types are ignored.
                if (dwDataType == NET_DVR_STREAMDATA && dwBufSize > 0 && pBuffer != IntPtr.Zero)
                {
                    // Linear search of the handle map by value. An empty result means the session
                    // was stopped or never registered, and the chunk is dropped.
                    playbackId = _playbackHandleMap.FirstOrDefault(x => x.Value == lPlayHandle).Key;
                    if (string.IsNullOrEmpty(playbackId))
                    {
                        return;
                    }

                    // The pooled array may be longer than dwBufSize, so the copy and the send both
                    // pass the exact length. The array goes back to the pool in finally, even if
                    // the send throws.
                    byte[] sysHead = ArrayPool<byte>.Shared.Rent((int)dwBufSize);
                    try
                    {
                        Marshal.Copy(pBuffer, sysHead, 0, (int)dwBufSize);

                        if (_portDetailsMap.TryGetValue(playbackId, out var portDetails))
                        {
                            portDetails.TCPHelper.SendFrameToClients(sysHead, 0, (int)dwBufSize, false, playbackId);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(sysHead);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so none propagate back into the native
                // caller of this delegate.
                Logger.Log($"Error in PlayBackCallBack for {playbackId}: {ex}", LogType.Error);
            }
        }

        /// <summary>
        /// Create NET_DVR_TIME structure from DateTime
        /// </summary>
        private static NET_DVR_TIME CreateNetDvrTime(DateTime time)
        {
            // Each component is copied as it is, with no time-zone conversion, and sub-second
            // parts are dropped. For example, 14:05:30.750 becomes hour 14, minute 5, second 30.
            return new NET_DVR_TIME
            {
                dwYear = (uint)time.Year,
                dwMonth = (uint)time.Month,
                dwDay = (uint)time.Day,
                dwHour = (uint)time.Hour,
                dwMinute = (uint)time.Minute,
                dwSecond = (uint)time.Second
            };
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set only after the sessions are stopped, because Stop returns at once
            // when it is set.

            try
            {
                // Stop all active playbacks
                var activePlaybackKeys = new string[_activePlaybacks.Keys.Count];
                // The keys are copied first because Stop removes entries while the loop runs.
                _activePlaybacks.Keys.CopyTo(activePlaybackKeys, 0);
                foreach (var playbackKey in activePlaybackKeys)
                {
                    Stop(playbackKey);
                }
                
                // Clearing afterwards also drops any port or handle entries left without an active
                // session.
                _activePlaybacks.Clear();
                _portDetailsMap.Clear();
                _playbackHandleMap.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during Playback disposal: {ex.Message}", LogType.Error);
            }
            _disposed = true;
        }
    }
}
