/*
 * Plays back recorded video from a device through a native SDK and relays the bytes to a local TCP
 * client. Start resolves the camera to a channel, asks the SDK for playback with
 * PlaybackCallBackEx as the data callback, opens a TCP server on a free port and records the
 * session in three maps keyed by stream id. The SDK then calls the callback with packets. A header
 * packet gets a decoder port, stored in the static map under the playback handle. Later packets go
 * to the stream's TCP clients and into that decoder. Stop undoes all of this, a client disconnect
 * triggers Stop, and Dispose stops every session and makes later Start calls throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using proxyServer.DorderixProConnect.Models;
using proxyServer.Common.DriverInterfaces;
using proxyServer.models;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// Handles playback operations through the DorderixProConnect SDK
    /// </summary>
    public class Playback : IPlayback
    {
        /// <summary>
        /// Stream id to session. Whether a key is present is what IsActive and the duplicate check
        /// in Start rely on.
        /// </summary>
        private readonly ConcurrentDictionary<string, PlaybackSession> _activePlaybacks;
        /// <summary>
        /// Stream id to the TCP server and port. The callback looks here to find where to forward
        /// frames, and GetMediaAddress builds its URL from it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap;
        /// <summary>
        /// Stream id to SDK playback handle. The callback searches it by value to find which
        /// streams a handle's packets belong to.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _playbackHandleMap;
        /// <summary>
        /// SDK playback handle to decoder port from PlayM4_GetPort. Because it is static, every
        /// instance reads and writes the same entries. The callback fills it, and Stop and Dispose
        /// remove entries.
        /// </summary>
        public static ConcurrentDictionary<Int32, Int32> plyBckPlayIdsMap;

        /// <summary>
        /// Held in an instance field so the delegate stays referenced while native code keeps a
        /// pointer to it; a collected delegate would crash the SDK's next callback.
        /// </summary>
        private PlayBackCallBack _playbackCallback;
        /// <summary>
        /// Supplies the SDK manager, device serial and encryption key used by Start.
        /// </summary>
        private readonly DorderixProConnectReceiver _owner;
        /// <summary>
        /// Set by Dispose only after every session is stopped, because Stop returns early once it
        /// is true.
        /// </summary>
        private bool _disposed;

        public Playback(DorderixProConnectReceiver owner)
        {
            _owner = owner;
            _activePlaybacks = new ConcurrentDictionary<string, PlaybackSession>();
            _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
            _playbackHandleMap = new ConcurrentDictionary<string, int>();
            // This map is static and shared, so it is created only once for every instance.
            if (plyBckPlayIdsMap == null)
                plyBckPlayIdsMap = new ConcurrentDictionary<Int32, Int32>();

            // Assigned once here, so every Start passes this same delegate instance in its
            // parameter struct.
            _playbackCallback = PlaybackCallBackEx;
        }

        /// <summary>
        /// Starts playback for specified camera and time range
        /// </summary>
        /// <param name="cameraId">Camera ID</param>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <param name="streamId">Stream ID</param>
        /// <returns>True if successful</returns>
        public bool Start(string cameraId, DateTime startTime, DateTime endTime, string streamId)
        {
            // Start throws after disposal, while Stop only returns quietly.
            if (_disposed)
                throw new ObjectDisposedException(nameof(Playback));

            try
            {
                // A repeated stream id returns true without a second SDK call. The existing
                // session keeps its original time range.
                if (_activePlaybacks.ContainsKey(streamId))
                {
                    Logger.Log($"Playback already active: {streamId}", LogType.Default);
                    return true;
                }

                // Get connection manager
                var connectionManager = _owner.GetSDKManager();
                if (connectionManager == null || !connectionManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                // Get channel ID
                int cameraIndex = int.Parse(cameraId);
                // A non-numeric cameraId makes int.Parse throw just above, and the outer catch
                // turns that into false. A negative result here means the index maps to no
                // channel.
                int channelId = connectionManager.ResolveChannel(cameraIndex);

                if (channelId < 0)
                {
                    Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Error);
                    return false;
                }

                // Format times
                string startTimeStr = $"{startTime.Year:D4}-{startTime.Month:D2}-{startTime.Day:D2} {startTime.Hour:D2}:{startTime.Minute:D2}:{startTime.Second:D2}";
                // Both times are built from the DateTime fields as-is, with no time-zone
                // conversion, in "yyyy-MM-dd HH:mm:ss" form. For example, hour 7, minute 5, second
                // 3 becomes "07:05:03".
                string endTimeStr = $"{endTime.Year:D4}-{endTime.Month:D2}-{endTime.Day:D2} {endTime.Hour:D2}:{endTime.Minute:D2}:{endTime.Second:D2}";

                // Prepare playback parameters
                var playbackParam = new ZaldaVo_PLAYBACK_PARAM
                {
                    hPlayWnd = IntPtr.Zero,
                    iChannelNo = channelId,
                    pDataCallBack = _playbackCallback,
                    szSafeKey = _owner.EncryptionKey,
                    szStartTime = startTimeStr,
                    szStopTime = endTimeStr
                };

                // Start playback
                int playbackHandle = GarleTia.ZaldaVo_StartPlayBack(_owner.DeviceSerial, ref playbackParam, IntPtr.Zero);

                // A negative handle means the SDK refused. Nothing has been allocated yet, so
                // returning false needs no cleanup.
                if (playbackHandle < 0)
                {
                    int errorCode = GarleTia.ZaldaVo_GetLastError();
                    Logger.Log($"DorderixProConnect PlayBack failed. Error code: {errorCode}",LogType.Error);
                    return false;
                }

                // Create port and TCP server
                int port = PortHelper.GetAvailablePort();
                var tcpHelper = new TCPHelper(false, true, 60000);
                // The handler ignores disconnects for other stream ids. For this one it calls
                // Stop, which ends the SDK session and stops this server.
                tcpHelper.OnClientDisconnected += (disconnectedStreamId) =>
                {
                    if (disconnectedStreamId == streamId)
                    {
                        Stop(streamId);
                        Logger.Log("Stopped playback stream " + streamId + " due to client disconnect.", LogType.Default);
                    }
                };
                tcpHelper.StartTcpServer(port);

                // The endpoint uses the same loopback port as the TCP server, and startTime is
                // stored as the packet timestamp.
                var portDetails = new PortDetails(
                    false,
                    null,
                    cameraId,
                    StreamingMediaType.RAW,
                    false,
                    tcpHelper,
                    new IPEndPoint(IPAddress.Parse("127.0.0.1"), port),  // UdpEndPoint
                    startTime, // UDPDateTime
                    port // MainStreamPort
                );


                // Create playback session
                var session = new PlaybackSession
                {
                    StreamId = streamId,
                    CameraId = cameraId,
                    PlaybackHandle = playbackHandle,
                    Port = port,
                    StartTime = startTime,
                    EndTime = endTime,
                    IsActive = true
                };

                // Until these entries exist, the callback finds no stream for this handle and
                // forwards nothing, although packets may already be arriving.
                _activePlaybacks[streamId] = session;
                _portDetailsMap[streamId] = portDetails;
                // FirstOrDefault returns a default pair whose Key is null when no entry matches,
                // hence the null check. Dropping a stale stream still mapped to a reused handle
                // keeps the callback from sending this handle's packets to the old stream's server
                // as well.
                var oldKey = _playbackHandleMap.FirstOrDefault(x => x.Value == playbackHandle).Key;
                if (oldKey != null)
                    _playbackHandleMap.TryRemove(oldKey, out _);
                _playbackHandleMap[streamId] = playbackHandle;

                Logger.Log($"Playback started successfully: {streamId}, handle: {playbackHandle}, port: {port}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting playback: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stops playback for specified stream
        /// </summary>
        /// <param name="streamId">Stream ID</param>
        public void Stop(string streamId)
        {
            // Dispose calls Stop for each session before setting the flag, so this early return
            // only affects calls made afterwards.
            if (_disposed)
                return;

            try
            {
                // Because the session is removed first, a second or concurrent Stop for the same
                // id, for example from the disconnect handler, finds nothing and does nothing.
                if (_activePlaybacks.TryRemove(streamId, out var session))
                {
                    // Stop DorderixProConnect playback
                    if (!GarleTia.ZaldaVo_StopPlayBack(session.PlaybackHandle))
                    {
                        // A failed SDK stop is only logged. Decoder, map and TCP cleanup still
                        // run.
                        int errorCode = GarleTia.ZaldaVo_GetLastError();
                        Logger.Log($"Failed to stop PlayBack for {streamId}, error: {errorCode}", LogType.Warning);
                    }

                    // Only the key equal to streamId can match, so this runs at most once. A
                    // decoder port is released only if a header packet already stored one for this
                    // handle.
                    foreach (var key in _playbackHandleMap.Keys.Where(k => k == streamId).ToList())
                    {
                        if (_playbackHandleMap.TryGetValue(key, out var playHandle) && plyBckPlayIdsMap.TryGetValue(playHandle, out var playPort))
                        {
                            PlayCtrl.PlayM4_Stop(playPort);
                            PlayCtrl.PlayM4_CloseStream(playPort);
                            PlayCtrl.PlayM4_CloseFile(playPort);
                            PlayCtrl.PlayM4_FreePort(playPort);
                            PlayCtrl.PlayM4_ResetBuffer(playPort, 0x000001);
                        }
                    }

                    _playbackHandleMap.TryRemove(streamId, out _);
                    // The key here is the session's own handle, so the static entry goes even if
                    // _playbackHandleMap no longer held this stream.
                    plyBckPlayIdsMap.TryRemove(session.PlaybackHandle, out _);

                    // Clean up port details
                    if (_portDetailsMap.TryRemove(streamId, out var portDetails))
                    {
                        // Stopping the server ends this stream's client connection.
                        portDetails?.TCPHelper?.StopTcpServer();
                    }

                    Logger.Log($"Playback stopped successfully: {streamId}", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping playback: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Checks if playback is active
        /// </summary>
        /// <param name="streamId">Stream ID</param>
        /// <returns>True if active</returns>
        public bool IsActive(string streamId)
        {
            // After Dispose this reports false for every id, even though the maps may be read
            // before clearing.
            return !_disposed && _activePlaybacks.ContainsKey(streamId);
        }

        /// <summary>
        /// Gets playback media address for streaming
        /// </summary>
        /// <param name="playbackId">Playback ID</param>
        /// <returns>Media address URL</returns>
        public string GetMediaAddress(string playbackId)
        {
            if(_portDetailsMap.TryGetValue(playbackId, out var portDetails))
                return $"tcp://127.0.0.1:" + portDetails.TCPPort;

            return String.Empty;
        }

        /// <summary>
        /// An unknown stream id does nothing. An SDK failure is logged and the success message is
        /// skipped.
        /// </summary>
        public void Pause(string streamId)
        {
            if (_activePlaybacks.TryGetValue(streamId, out var session))
            {
                if (!GarleTia.ZaldaVo_PlayBackPause(session.PlaybackHandle))
                {
                    int errorCode = GarleTia.ZaldaVo_GetLastError();
                    Logger.Log($"Failed to pause PlayBack for {streamId}, error: {errorCode}", LogType.Warning);
                    return;
                }

                Logger.Log($"Playback paused: {streamId}", LogType.Default);
            }
        }

        /// <summary>
        /// Resume follows the same rules as Pause: it is silent for unknown ids and only logs on
        /// SDK failure.
        /// </summary>
        public void Resume(string streamId)
        {
            if (_activePlaybacks.TryGetValue(streamId, out var session))
            {
                if (!GarleTia.ZaldaVo_PlayBackResume(session.PlaybackHandle))
                {
                    int errorCode = GarleTia.ZaldaVo_GetLastError();
                    Logger.Log($"Failed to resume PlayBack for {streamId}, error: {errorCode}", LogType.Warning);
                    return;
                }

                Logger.Log($"Playback resumed: {streamId}", LogType.Default);
            }
        }

        public void SetSpeed(string streamId, float speed)
        {
            if (_activePlaybacks.TryGetValue(streamId, out var session))
            {
                // The speed factor is scaled by 100 and truncated, so 1.5 becomes 150, 0.25
                // becomes 25 and 0.333 becomes 33.
                int speedValue = (int)(speed * 100); // Convert to percentage

                if (!GarleTia.ZaldaVo_SetPlayBackScale(session.PlaybackHandle, speedValue))
                {
                    int errorCode = GarleTia.ZaldaVo_GetLastError();
                    Logger.Log($"Failed to set PlayBack speed for {streamId}, error: {errorCode}", LogType.Warning);
                    return;
                }

                Logger.Log($"Playback speed set to {speed}x for {streamId}", LogType.Default);
            }
        }

        /// <summary>
        /// Returns null for an unknown stream id.
        /// </summary>
        public PortDetails GetPortDetails(string streamId)
        {
            if (_portDetailsMap.TryGetValue(streamId, out var portDetails))
                return portDetails;

            return null;
        }

        /// <summary>
        /// Returns the active session for the id, or null. Each id holds at most one session.
        /// </summary>
        public PlaybackSession GetPlaybackSessions(string streamId)
        {
            if (_activePlaybacks.TryGetValue(streamId, out var portDetails))
                return portDetails;

            return null;
        }

        /// <summary>
        /// Native code calls this for each packet. Type 0 with subtype 1 is treated as a stream
        /// header and subtype 2 as stream data. Other types are ignored, as are empty packets.
        /// Exceptions are logged, never rethrown into the native caller.
        /// </summary>
        private void PlaybackCallBackEx(Int32 iPlayBackHandle, Int32 iType, Int32 iSubType, IntPtr pData, Int32 iLen,
                                         IntPtr pUser)
        {

            String key = null;
            try
            {
                if (iLen <= 0)
                    return;

                Int32 iPlayPort = -1;

                if (iType == 0 && iSubType == 1)
                {
                    // This blocks the calling thread for 1.5 s before a decoder port is requested.
                    Thread.Sleep(1500);
                    if (!PlayCtrl.PlayM4_GetPort(ref iPlayPort))
                        return;

                    // The lock keeps the remove-then-add pair together against other header
                    // callbacks. A repeated header replaces the handle's earlier port entry.
                    lock (plyBckPlayIdsMap)
                    {
                        plyBckPlayIdsMap.TryRemove(iPlayBackHandle, out _);
                        plyBckPlayIdsMap.TryAdd(iPlayBackHandle, iPlayPort);

                        Logger.Log($"Playback m_handleMap added : iret: {iPlayBackHandle}, iPlayPort: {iPlayPort}", LogType.Default);

                        foreach(var portKey in _playbackHandleMap.Where(x => x.Value == iPlayBackHandle).Select(x => x.Key).ToList())
                        {
                            if (_portDetailsMap.TryGetValue(portKey, out var portDetails))
                            {
                                // A fresh managed copy is made for each matching stream, because
                                // SendFrameToClients takes a byte array rather than the native
                                // pointer.
                                byte[] data = new byte[iLen];
                                Marshal.Copy(pData, data, 0, iLen);
                                portDetails.TCPHelper.SendFrameToClients(data, 0, data.Length, false, portKey);
                            }

                            Logger.Log($"Playback portList added : {portKey}, iPlayPort: {iPlayPort}", LogType.Default);
                        }

                    }

                    // If any decoder setup step fails, the method returns. The port stays
                    // recorded, so later data packets are still forwarded and fed to it.
                    if (!PlayCtrl.PlayM4_SetStreamOpenMode(iPlayPort, 0))
                        return;
                    // The header bytes open the decoder stream, with a 1024 * 1024 = 1 MiB buffer
                    // size argument.
                    if (!PlayCtrl.PlayM4_OpenStream(iPlayPort, pData, (uint)iLen, 1024 * 1024))
                        return;
                    if (!PlayCtrl.PlayM4_Play(iPlayPort, pUser))
                        return;
                }
                else
                {
                    if (iType == 0 && iSubType == 2)
                    {
                        // Data packets that arrive before a header has stored a port for this
                        // handle are dropped: they are neither forwarded nor decoded.
                        if (plyBckPlayIdsMap.TryGetValue(iPlayBackHandle, out iPlayPort))
                        {
                            if (iPlayPort != -1)
                            {

                                foreach (var portKey in _playbackHandleMap.Where(x => x.Value == iPlayBackHandle).Select(x => x.Key).ToList())
                                {
                                    if (_portDetailsMap.TryGetValue(portKey, out var portDetails))
                                    {
                                        byte[] data = new byte[iLen];
                                        Marshal.Copy(pData, data, 0, iLen);
                                        portDetails.TCPHelper.SendFrameToClients(data, 0, data.Length, false, portKey);
                                    }
                                }

                                PlayCtrl.PlayM4_InputData(iPlayPort, pData, (UInt32)iLen);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in PlaybackCallBack for {key}: {ex}", LogType.Error);
            }
        }
        /// <summary>
        /// Stops active playbacks first, then sets the flag so that Start rejects new work.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                // The keys are copied into an array first because Stop removes entries from
                // _activePlaybacks while the loop runs.
                var streamIds = new string[_activePlaybacks.Keys.Count];
                _activePlaybacks.Keys.CopyTo(streamIds, 0);

                foreach (var key in streamIds)
                {
                    Stop(key);
                }

                // The flag is set only after the loop, because Stop returns immediately once it is
                // set.
                _disposed = true;

                // Only handles this instance still maps are removed from the shared static map.
                // Entries belonging to other instances stay.
                foreach (var handle in _playbackHandleMap.Values)
                    plyBckPlayIdsMap.TryRemove(handle, out _);
                _activePlaybacks.Clear();
                _portDetailsMap.Clear();
                _playbackHandleMap.Clear();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown. If one happens before the flag is set,
                // _disposed stays false and Dispose can run again.
                Logger.Log($"Error during Playback disposal: {ex.Message}", LogType.Error);
            }
        }
    }
}
