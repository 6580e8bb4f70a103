/*
 * Drives recorded-video playback on a device through the SDK. Date, channel and recording queries
 * return the SDK's text results, and StartPlayback opens a stream whose frames arrive on
 * OnPlaybackStreamData and are forwarded over TCP. A frame reaches clients only when two static
 * maps both have entries: StartPlayback maps "device handle:stream handle" to a streaming ID, and
 * RegisterPortDetails maps that ID to the PortDetails holding the TCP helper. The maps and the
 * lock are static, so all instances share them, while each instance owns its own callback
 * delegate. Pause, resume, seek and speed act on a running stream handle and throw on a nonzero
 * SDK result.
 */
using proxyServer.Honeywells35.Interfaces;
using proxyServer.models;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;

namespace proxyServer.Honeywells35.Implementations
{
    public class Honeywells35Playback : IHoneywells35Playback, IDisposable
    {
        /// <summary>
        /// Maps a streaming ID to its port details. RegisterPortDetails fills it, and the callback
        /// reads it to find the TCP helper for a frame.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
        /// <summary>
        /// The key is the unsigned device handle and the SDK stream handle joined by a colon, for
        /// example "7:2". The value is the streaming ID passed to StartPlayback. Dispose parses
        /// these keys back into handles.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _streamingIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds the delegate given to the SDK for each device handle, which keeps it reachable
        /// from managed code while the entry exists.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, Honeywells35SDKImports.SDK_STREAM_CB> _deviceCallbacks = new ConcurrentDictionary<IntPtr, Honeywells35SDKImports.SDK_STREAM_CB>();
        /// <summary>
        /// Created once in the constructor and passed to every sdks_dev_pb_start call made by this
        /// instance.
        /// </summary>
        private Honeywells35SDKImports.SDK_STREAM_CB _streamCallback;
        /// <summary>
        /// Static, so StartPlayback is serialized across all instances.
        /// </summary>
        private static readonly object _lockObject = new object();

        public Honeywells35Playback()
        {
            // Wraps the instance method once, so every start from this instance hands the SDK the
            // same delegate object.
            _streamCallback = (handle, stream_id, p_data, p_obj) => OnPlaybackStreamData(handle, stream_id, p_data, p_obj);
        }

        /// <summary>
        /// Runs on an SDK thread. Like the live callback, it routes each frame by the device handle
        /// and stream handle it receives.
        /// </summary>
        private unsafe void OnPlaybackStreamData(uint handle, int stream_id, IntPtr p_data, IntPtr p_obj)
        {
            // Every exception is caught and logged, so no failure propagates back into the SDK's
            // thread.
            try
            {
                // Retrieve streaming ID of this stream
                _streamingIds.TryGetValue($"{handle}:{stream_id}", out var streamingId);
                // A frame whose key StartPlayback never recorded is logged and dropped.
                if (string.IsNullOrEmpty(streamingId))
                {
                    Logger.Log("No streaming ID found in playback callback", LogType.Error);
                    return;
                }

                // Get port details for the stream
                if (!_portDetailsMap.TryGetValue(streamingId, out var portDetails))
                {
                    Logger.Log($"No port details found for playback stream {streamingId}", LogType.Error);
                    return;
                }
                
                // Parse frame data from the callback
                tagAVFrameData frameData = Marshal.PtrToStructure<tagAVFrameData>(p_data);

                // Validate data pointer and length
                if (frameData.pszData == null || frameData.nDataLength == 0)
                {
                    Logger.Log("Invalid frame data in playback callback", LogType.Error);
                    return;
                }

                // Copy frame data to managed buffer
                byte[] buffer = null;
                // The bytes are copied into a fresh managed array of exactly nDataLength bytes.
                // The array is zeroed in the finally block even when the send throws.
                try
                {
                    buffer = new byte[frameData.nDataLength];
                    Marshal.Copy(new IntPtr(frameData.pszData), buffer, 0, (int)frameData.nDataLength);

                    // Send frame data to connected TCP clients
                    if (portDetails.TCPHelper != null)
                    {
                        // Offset 0 and the full length send the whole frame, tagged with its
                        // streaming ID. With no TCP helper, the frame is copied and then
                        // discarded.
                        portDetails.TCPHelper.SendFrameToClients(buffer, 0, (int)frameData.nDataLength, false, streamingId);
                    }
                }
                finally
                {
                    // Clear sensitive data
                    if (buffer != null)
                        Array.Clear(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in playback stream callback: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Returns the SDK's text as given, without parsing it. A nonzero result or a null result
        /// pointer throws. On success, the text is copied into a managed string before
        /// sdks_free_result releases the SDK buffer.
        /// </summary>
        public string GetPlaybackDateList(IntPtr deviceHandle, int channel, int mode, string startDate, string endDate)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_date_list(
                (uint)deviceHandle,
                channel,
                mode,
                startDate,
                endDate,
                out IntPtr resultPtr);

            if (result != 0 || resultPtr == IntPtr.Zero)
            {
                throw new Exception($"Failed to get playback date list. Error code: {result}");
            }

            string response = Marshal.PtrToStringAnsi(resultPtr);
            Honeywells35SDKImports.sdks_free_result(resultPtr);
            return response;
        }

        /// <summary>
        /// Same query pattern as GetPlaybackDateList, here for the channels that have recordings on
        /// one date.
        /// </summary>
        public string GetChannelsInDate(IntPtr deviceHandle, string date)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_chns_in_date(
                (uint)deviceHandle,
                date,
                out IntPtr resultPtr);

            if (result != 0 || resultPtr == IntPtr.Zero)
            {
                throw new Exception($"Failed to get channels in date. Error code: {result}");
            }

            string response = Marshal.PtrToStringAnsi(resultPtr);
            Honeywells35SDKImports.sdks_free_result(resultPtr);
            return response;
        }

        /// <summary>
        /// Same query pattern, listing the recordings of one channel on one date in the given mode.
        /// </summary>
        public string GetRecordingList(IntPtr deviceHandle, int channel, int mode, string date)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_get_rec_list(
                (uint)deviceHandle,
                channel,
                mode,
                date,
                out IntPtr resultPtr);
            

            if (result != 0 || resultPtr == IntPtr.Zero)
            {
                throw new Exception($"Failed to get recording list. Error code: {result}");
            }

            string response = Marshal.PtrToStringAnsi(resultPtr);
            Honeywells35SDKImports.sdks_free_result(resultPtr);
            return response;
        }

        /// <summary>
        /// Same query pattern, here for the dates with recordings between startTime and endTime.
        /// </summary>
        public string GetRecordingDateList(IntPtr deviceHandle, int channel, int mode, string startTime, string endTime)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_get_rec_date_list(
                (uint)deviceHandle,
                channel,
                mode,
                startTime,
                endTime,
                out IntPtr resultPtr);

            if (result != 0 || resultPtr == IntPtr.Zero)
            {
                throw new Exception($"Failed to get recording date list. Error code: {result}");
            }

            string response = Marshal.PtrToStringAnsi(resultPtr);
            Honeywells35SDKImports.sdks_free_result(resultPtr);
            return response;
        }

        /// <summary>
        /// Returns the SDK stream handle, which the caller passes to StopPlayback, PausePlayback,
        /// ResumePlayback, SeekPlayback and SetPlaybackSpeed. The lock makes the callback
        /// registration, the SDK start and the key recording one step across instances.
        /// </summary>
        public int StartPlayback(IntPtr deviceHandle, int channel, int streamType, string startTime, string endTime, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                // Store callback in dictionary keyed by device handle
                if (!_deviceCallbacks.ContainsKey(deviceHandle))
                {
                    // Only the first start on a handle stores the delegate; later starts on that
                    // handle keep the existing entry.
                    _deviceCallbacks[deviceHandle] = _streamCallback;
                }

                // Convert streamingId to IntPtr for p_obj parameter
                IntPtr pObj = Marshal.StringToHGlobalAnsi(streamingId);
                // The ANSI copy of the streaming ID passed as p_obj is freed in the finally block
                // as soon as sdks_dev_pb_start returns, on success or failure. The callback does
                // not read p_obj; it finds the stream through the key map.
                try
                {
                    var streamHandle = Honeywells35SDKImports.sdks_dev_pb_start(
                        (uint)deviceHandle,
                        channel,
                        streamType,
                        startTime,
                        endTime,
                        _streamCallback,
                        pObj);

                    // A negative return is an error code; zero or above is the stream handle.
                    if (streamHandle < 0)
                    {
                        throw new Exception($"Failed to start playback. Error code: {streamHandle}");
                    }
                    // The key uses the unsigned form of the handle, matching the uint handle the
                    // SDK passes to the callback.
                    _streamingIds[$"{(uint)deviceHandle}:{streamHandle}"] = streamingId;

                    return streamHandle;
                }
                finally
                {
                    Marshal.FreeHGlobal(pObj);
                }
            }
        }

        /// <summary>
        /// Never throws, so it can be called during cleanup.
        /// </summary>
        public void StopPlayback(IntPtr deviceHandle, int streamId)
        {
            // A zero handle returns silently here, while the other operations throw on it.
            if (deviceHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The SDK result is not checked. Any exception is logged, not rethrown.
                Honeywells35SDKImports.sdks_dev_pb_stop((uint)deviceHandle, streamId);
                
                // Remove callback from dictionary; this instance keeps its delegate for later starts
                _deviceCallbacks.TryRemove(deviceHandle, out _);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping playback: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Pause, resume, seek and speed all follow one pattern: check the handle, call the SDK
        /// once, and throw with the SDK code on any nonzero result.
        /// </summary>
        public void PausePlayback(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_pause((uint)deviceHandle, streamId);
            if (result != 0)
            {
                throw new Exception($"Failed to pause playback. Error code: {result}");
            }
        }

        public void ResumePlayback(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_pb_resume((uint)deviceHandle, streamId);
            if (result != 0)
            {
                throw new Exception($"Failed to resume playback. Error code: {result}");
            }
        }

        public void SeekPlayback(IntPtr deviceHandle, int streamId, string time)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            // The time string is passed to the SDK as given, without parsing it here.
            int result = Honeywells35SDKImports.sdks_dev_pb_seek((uint)deviceHandle, streamId, time);
            if (result != 0)
            {
                throw new Exception($"Failed to seek playback. Error code: {result}");
            }
        }

        public void SetPlaybackSpeed(IntPtr deviceHandle, int streamId, int rate)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            // The rate is passed unchanged; its accepted range is not checked here.
            int result = Honeywells35SDKImports.sdks_dev_pb_video_speed((uint)deviceHandle, streamId, rate);
            if (result != 0)
            {
                throw new Exception($"Failed to set playback speed. Error code: {result}");
            }
        }

        /// <summary>
        /// Registering again under the same ID replaces the earlier details without stopping their
        /// TCP server.
        /// </summary>
        public void RegisterPortDetails(string streamingId, PortDetails portDetails)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");
            if (portDetails == null)
                throw new ArgumentNullException(nameof(portDetails));
                
            _portDetailsMap[streamingId] = portDetails;
        }

        public void UnregisterPortDetails(string streamingId)
        {
            if (string.IsNullOrEmpty(streamingId))
                throw new ArgumentException("Streaming ID cannot be null or empty");
                
            // The TCP server is stopped only when an entry was actually removed, so an unknown ID
            // does nothing.
            if (_portDetailsMap.TryRemove(streamingId, out var portDetails))
            {
                portDetails.TCPHelper?.StopTcpServer();
            }
        }

        /// <summary>
        /// Works on key snapshots. Because the maps are static, this stops playbacks and servers
        /// from every instance, each playback by the device handle and stream handle of its key.
        /// </summary>
        public void Dispose()
        {
            // Stop all active playbacks
            foreach (var key in _streamingIds.Keys.ToList())
            {
                // For example, key "7:2" splits into device handle 7 and stream handle 2.
                // StopPlayback never throws, so one failure does not end the loop.
                var handles = key.Split(':');
                StopPlayback(new IntPtr(long.Parse(handles[0])), int.Parse(handles[1]));
            }

            // Stop TCP servers
            foreach (var streamingId in _portDetailsMap.Keys.ToList())
            {
                // Each call stops that ID's TCP server before the map is cleared below.
                UnregisterPortDetails(streamingId);
            }

            // Clear collections
            _deviceCallbacks.Clear();
            _portDetailsMap.Clear();
            _streamCallback = null;
        }
    }
}
