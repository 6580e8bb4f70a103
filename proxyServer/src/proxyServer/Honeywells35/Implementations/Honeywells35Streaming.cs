/*
 * Starts and stops live video streams on a device through the SDK and relays their frames to TCP
 * clients. It also handles audio and metadata streams, I-frame requests, stream-type changes and
 * the device media address. StartLiveStream records the streaming ID under "device handle:stream
 * handle", RegisterPortDetails links that ID to the PortDetails holding the TCP helper, and
 * OnStreamData uses both lookups to forward each frame. The maps and the lock are static and
 * shared by all instances, while each instance owns one callback delegate. Start-type calls throw
 * on SDK failure, while stop calls ignore a zero handle and log errors instead of throwing.
 */
using proxyServer.Honeywells35.Interfaces;
using proxyServer.models;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;

namespace proxyServer.Honeywells35.Implementations
{
    public class Honeywells35Streaming : IHoneywells35Streaming, IDisposable
    {
        /// <summary>
        /// Maps a streaming ID to its port details. The callback drops frames for any ID with no
        /// entry here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortDetails> _portDetailsMap = new ConcurrentDictionary<string, PortDetails>();
        /// <summary>
        /// Streaming ID of each SDK stream, keyed by "device handle:stream handle".
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _streamingIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds the delegate given to the SDK for each device handle, which keeps it reachable
        /// while the entry exists.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, Honeywells35SDKImports.SDK_STREAM_CB> _deviceCallbacks = new ConcurrentDictionary<IntPtr, Honeywells35SDKImports.SDK_STREAM_CB>();
        private Honeywells35SDKImports.SDK_STREAM_CB _streamCallback;
        /// <summary>
        /// Static, so StartLiveStream, StartAudioStream, StartMetadataStream, RequestIFrame and
        /// ChangeStreamType are serialized across all instances.
        /// </summary>
        private static readonly object _lockObject = new object();

        public Honeywells35Streaming()
        {
            // A single delegate per instance serves every stream started through it. The callback
            // finds the target stream by the handle and stream id it receives.
            _streamCallback = (handle, stream_id, p_data, p_obj) => OnStreamData(handle, stream_id, p_data, p_obj);
        }

        /// <summary>
        /// Returns the SDK stream handle that the stop, audio, metadata, I-frame and stream-type
        /// calls expect. Failures, including a negative SDK return, are logged and then rethrown to
        /// the caller.
        /// </summary>
        public int StartLiveStream(IntPtr deviceHandle, int channel, int streamType, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                try
                {
                    // Store callback in dictionary keyed by device handle
                    if (!_deviceCallbacks.ContainsKey(deviceHandle))
                    {
                        // Only the first start on a handle stores the delegate.
                        _deviceCallbacks[deviceHandle] = _streamCallback;
                    }

                    // p_obj is zero; frames are matched by the handle and stream id the SDK passes
                    // back to the callback.
                    var streamHandle = Honeywells35SDKImports.sdks_dev_live_start(
                        (uint)deviceHandle, 
                        channel, 
                        streamType, 
                        _streamCallback, 
                        IntPtr.Zero);

                    // Negative values are error codes; zero or above is the stream handle.
                    if (streamHandle < 0)
                    {
                        throw new Exception($"Failed to start live stream. Error code: {streamHandle}");
                    }

                    // The unsigned handle in the key matches the uint handle the callback
                    // receives, for example "7:2".
                    _streamingIds[$"{(uint)deviceHandle}:{streamHandle}"] = streamingId;
                    Logger.Log($"Started live stream - Streaming ID: {streamingId}, Stream Handle: {streamHandle}");
                    return streamHandle;
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error starting live stream: {ex.Message}", LogType.Error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Never throws: a zero handle returns at once and SDK exceptions are logged, so Dispose
        /// can call it for every key.
        /// </summary>
        public void StopLiveStream(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The SDK result is not checked.
                Honeywells35SDKImports.sdks_dev_live_stop((uint)deviceHandle, streamId);
                
                // Remove callback from dictionary; this instance keeps its delegate for later starts
                _deviceCallbacks.TryRemove(deviceHandle, out _);
                
                Logger.Log($"Stopped live stream - Stream Handle: {streamId}");
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping live stream: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Acts on a stream handle from StartLiveStream and throws with the SDK code on a nonzero
        /// result.
        /// </summary>
        public void StartAudioStream(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                int result = Honeywells35SDKImports.sdks_dev_audio_start((uint)deviceHandle, streamId);
                if (result != 0)
                {
                    throw new Exception($"Failed to start audio stream. Error code: {result}");
                }
            }
        }

        /// <summary>
        /// Follows the same non-throwing pattern as StopLiveStream, so it is usable during cleanup.
        /// </summary>
        public void StopAudioStream(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                Honeywells35SDKImports.sdks_dev_audio_stop((uint)deviceHandle, streamId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping audio stream: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Same as StartAudioStream, for the metadata stream of the given stream handle.
        /// </summary>
        public void StartMetadataStream(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                int result = Honeywells35SDKImports.sdks_dev_metadata_start((uint)deviceHandle, streamId);
                if (result != 0)
                {
                    throw new Exception($"Failed to start metadata stream. Error code: {result}");
                }
            }
        }

        /// <summary>
        /// Does not throw: a zero handle returns at once and SDK exceptions are only logged.
        /// </summary>
        public void StopMetadataStream(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                Honeywells35SDKImports.sdks_dev_metadata_stop((uint)deviceHandle, streamId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping metadata stream: {ex.Message}", LogType.Error);
            }
        }

        public void RequestIFrame(IntPtr deviceHandle, int streamId)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                // Asks the SDK to send an I-frame on the given stream; a nonzero result throws.
                int result = Honeywells35SDKImports.sdks_set_iframe_video((uint)deviceHandle, streamId);
                if (result != 0)
                {
                    throw new Exception($"Failed to request I-frame. Error code: {result}");
                }
            }
        }

        /// <summary>
        /// Unlike the other calls, any non-negative SDK result counts as success and is returned to
        /// the caller. Only negative values throw.
        /// </summary>
        public int ChangeStreamType(IntPtr deviceHandle, int streamId, int newStreamType)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            lock (_lockObject)
            {
                int result = Honeywells35SDKImports.sdks_dev_chg_stream((uint)deviceHandle, streamId, newStreamType);
                if (result < 0)
                {
                    throw new Exception($"Failed to change stream type. Error code: {result}");
                }
                return result;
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
        /// The SDK writes a pointer to an ANSI string into addressPtr. The string is copied into
        /// managed memory before the finally block frees the buffer. The finally block also frees
        /// it when a nonzero result throws after the pointer was set.
        /// </summary>
        public string GetMediaAddress(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Invalid device handle");
            }

            IntPtr addressPtr = IntPtr.Zero;
            try
            {
                int result = Honeywells35SDKImports.S35_GetMediaAddress(deviceHandle, ref addressPtr);
                if (result != 0)
                {
                    throw new Exception($"Failed to get media address. Error code: {result}");
                }

                if (addressPtr == IntPtr.Zero)
                {
                    throw new Exception("Invalid media address received");
                }

                return Marshal.PtrToStringAnsi(addressPtr);
            }
            finally
            {
                if (addressPtr != IntPtr.Zero)
                {
                    Honeywells35SDKImports.S35_FreeBuffer(addressPtr);
                }
            }
        }

        /// <summary>
        /// Runs on an SDK thread for each frame of the streams started with this delegate. All
        /// exceptions are caught and logged with their stack trace.
        /// </summary>
        private unsafe void OnStreamData(uint handle, int stream_id, IntPtr p_data, IntPtr p_obj)
        {
            try
            {
                // The stream this frame belongs to, found by device handle and stream handle.
                _streamingIds.TryGetValue($"{handle}:{stream_id}", out var streamingId);
                // An unknown stream yields null here, and the frame is dropped.
                if (string.IsNullOrEmpty(streamingId))
                {
                    Logger.Log($"No streaming ID found for handle: {handle}", LogType.Error);
                    return;
                }

                // Frames for a known stream whose port details were never registered, or have been
                // unregistered, are dropped.
                if (!_portDetailsMap.TryGetValue(streamingId, out var portDetails))
                {
                    Logger.Log($"No port details found for streaming ID: {streamingId}", LogType.Error);
                    return;
                }

                // Process frame data
                var frameData = new tagAVFrameData();
                // Reads the frame header from p_data. Its pszData field points at the frame bytes
                // in SDK memory.
                frameData = (tagAVFrameData)Marshal.PtrToStructure(p_data, typeof(tagAVFrameData));

                // Check frame type directly from tagAVFrameData.nFrameType
                if (frameData.nFrameType == 1 || 
                    frameData.nFrameType == 2)
                {
                    // Reached only for frame types 1 and 2. The frame is copied into a fresh array
                    // of nDataLength bytes, sent whole to the TCP clients tagged with its
                    // streaming ID, then zeroed in the finally block even if the send throws.
                    byte[] buffer = null;
                    try
                    {
                        int length = (int)frameData.nDataLength;
                        buffer = new byte[length];
                        Marshal.Copy(new IntPtr(frameData.pszData), buffer, 0, length);
                        portDetails.TCPHelper.SendFrameToClients(buffer, 0, buffer.Length, false, streamingId);
                    }
                    finally
                    {
                        if (buffer != null)
                            Array.Clear(buffer, 0, buffer.Length);
                    }
                }
                else
                {
                    // Any other frame type is logged and not forwarded.
                    Logger.Log($"Unhandled frame type: {frameData.nFrameType}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in stream callback: {ex.Message}\nStack trace: {ex.StackTrace}", LogType.Error);
            }
        }

        /// <summary>
        /// Because the maps are static, this stops the recorded streams and TCP servers of every
        /// instance. It loops over key snapshots, so entries removed during the loops do not
        /// disturb them.
        /// </summary>
        public void Dispose()
        {
            // Stop all active streams, each by the device handle and stream handle of its key
            foreach (var key in _streamingIds.Keys.ToList())
            {
                var handles = key.Split(':');
                // Key "7:2" becomes device handle 7 and stream handle 2. StopLiveStream never
                // throws, so one failure does not end the loop.
                StopLiveStream(new IntPtr(long.Parse(handles[0])), int.Parse(handles[1]));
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
