/*
 * Wraps the SDK's two-way audio calls for one device: talk and microphone sessions are opened and
 * closed per device handle, and raw audio is pushed to the open microphone. Every method rejects a
 * zero handle with ArgumentException, and the open calls and the send throw when the SDK returns
 * nonzero. Opening talk or a microphone records the channel for that handle in one shared map. The
 * stop and close calls drop that entry, and SendAudioData reads it to pick its channel.
 */
using proxyServer.Honeywells35.Interfaces;
using System;
using System.Collections.Concurrent;

namespace proxyServer.Honeywells35.Implementations
{
    public class Honeywells35Audio : IHoneywells35Audio
    {
        /// <summary>
        /// Last channel opened by StartTalk or OpenMicrophone for each handle. There is one entry
        /// per handle, so a later open on the same handle overwrites the earlier channel.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, int> _micChannels = new ConcurrentDictionary<IntPtr, int>();

        public void StartTalk(IntPtr deviceHandle, int channel, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            int result = Honeywells35SDKImports.sdks_dev_talk_start(
                (uint)deviceHandle, channel, Honeywells35SDKImports.intercomCallback, IntPtr.Zero);
            
            if (result != 0)
                throw new Exception($"Failed to start talk: {result}");

            // Stored only after the SDK reports success, so a failed start leaves the map
            // unchanged.
            _micChannels[deviceHandle] = channel;
        }

        public void StopTalk(IntPtr deviceHandle, int channel)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            // The SDK result is not checked here, so the entry is removed whatever the stop
            // returns.
            Honeywells35SDKImports.sdks_dev_talk_stop((uint)deviceHandle, channel);
            _micChannels.TryRemove(deviceHandle, out _);
        }

        public void OpenMicrophone(IntPtr deviceHandle, int channel, string streamingId)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            int result = Honeywells35SDKImports.sdks_dev_mic_open(
                (uint)deviceHandle, channel, Honeywells35SDKImports.microphoneCallback, IntPtr.Zero);
            
            if (result != 0)
                throw new Exception($"Failed to open microphone: {result}");

            _micChannels[deviceHandle] = channel;
        }

        public void CloseMicrophone(IntPtr deviceHandle, int channel)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            // As in StopTalk, the entry is removed without looking at the SDK result.
            Honeywells35SDKImports.sdks_dev_mic_close((uint)deviceHandle, channel);
            _micChannels.TryRemove(deviceHandle, out _);
        }

        public void SendAudioData(IntPtr deviceHandle, byte[] data)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            if (data == null || data.Length == 0)
                throw new ArgumentException("Invalid audio data");

            // Falls back to channel 0 when no open is recorded for the handle, for example after
            // CloseMicrophone removed the entry.
            int micChannel = _micChannels.TryGetValue(deviceHandle, out int opened) ? opened : 0;
            int result = Honeywells35SDKImports.sdks_dev_mic_send_data(
                (uint)deviceHandle, micChannel, data, data.Length);

            if (result != 0)
                throw new Exception($"Failed to send audio data: {result}");
        }
    }
}
