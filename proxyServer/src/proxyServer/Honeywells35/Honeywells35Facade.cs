/*
 * Gathers the Honeywell S35 device, streaming, playback, PTZ and audio operations behind one
 * class. Every public method forwards its arguments unchanged to one of five subsystem objects and
 * returns whatever that object returns. The constructor gets those objects from
 * Honeywells35Factory once, and the facade keeps no other state. ConnectDevice yields the
 * deviceHandle that the other calls take, and all checks, errors and native calls happen in the
 * subsystem objects.
 */
using System;

namespace proxyServer.Honeywells35
{
    public class Honeywells35Facade
    {
        private readonly Interfaces.IHoneywells35Device _device;
        private readonly Interfaces.IHoneywells35Streaming _streaming;
        private readonly Interfaces.IHoneywells35Playback _playback;
        private readonly Interfaces.IHoneywells35PTZ _ptz;
        private readonly Interfaces.IHoneywells35Audio _audio;

        /// <summary>
        /// Honeywells35Factory.CreateFacade hands out one shared facade built by this constructor.
        /// Calling new directly yields another facade with its own subsystem objects, though the
        /// device object's SDK-initialized flag is static and so shared by all of them.
        /// </summary>
        public Honeywells35Facade()
        {
            _device = Honeywells35Factory.CreateDevice();
            _streaming = Honeywells35Factory.CreateStreaming();
            _playback = Honeywells35Factory.CreatePlayback();
            _ptz = Honeywells35Factory.CreatePTZ();
            _audio = Honeywells35Factory.CreateAudio();
        }

        /// <summary>
        /// The device object returns true at once if the SDK is already started; on a failed native
        /// init it logs and returns false instead of throwing.
        /// </summary>
        public bool Initialize() => _device.Initialize();
        public void Cleanup() => _device.Cleanup();

        /// <summary>
        /// The device object throws ArgumentException for an empty ip, username or password or a
        /// port outside 1 to 65535, and Exception when the SDK returns handle 0.
        /// </summary>
        public IntPtr ConnectDevice(string ip, int port, string username, string password) =>
            _device.ConnectDevice(ip, port, username, password);

        /// <summary>
        /// The device object ignores deviceHandle and quits the SDK as a whole rather than closing
        /// only this connection.
        /// </summary>
        public void DisconnectDevice(IntPtr deviceHandle) => _device.DisconnectDevice(deviceHandle);

        /// <summary>
        /// Both string getters return the SDK's ANSI text copied into a managed string, free the
        /// native result before returning, and turn a non-zero SDK status into an Exception.
        /// </summary>
        public string GetDeviceInfo(IntPtr deviceHandle) => _device.GetDeviceInfo(deviceHandle);

        public string GetMediaAddress(IntPtr deviceHandle) => _device.GetMediaAddress(deviceHandle);

        /// <summary>
        /// Returns a managed copy of the snapshot bytes; unlike the other device calls, the handle
        /// reaches the SDK as an IntPtr rather than cast to uint.
        /// </summary>
        public byte[] GetSnapData(IntPtr deviceHandle, int channel, int timeout, int quality) =>
            _device.GetSnapData(deviceHandle, channel, timeout, quality);

        // Streaming methods
        public int StartLiveStream(IntPtr deviceHandle, int channel,
            int streamType, string streamingId) =>
            _streaming.StartLiveStream(deviceHandle, channel, streamType, streamingId);

        /// <summary>
        /// The stop and control calls name a stream by streamId, whereas StartLiveStream takes a
        /// channel and stream type and returns an int.
        /// </summary>
        public void StopLiveStream(IntPtr deviceHandle, int streamId) =>
            _streaming.StopLiveStream(deviceHandle, streamId);

        public void StartAudioStream(IntPtr deviceHandle, int streamId) =>
            _streaming.StartAudioStream(deviceHandle, streamId);

        public void StopAudioStream(IntPtr deviceHandle, int streamId) =>
            _streaming.StopAudioStream(deviceHandle, streamId);

        public void StartMetadataStream(IntPtr deviceHandle, int streamId) =>
            _streaming.StartMetadataStream(deviceHandle, streamId);

        public void StopMetadataStream(IntPtr deviceHandle, int streamId) =>
            _streaming.StopMetadataStream(deviceHandle, streamId);

        public void RequestIFrame(IntPtr deviceHandle, int streamId) =>
            _streaming.RequestIFrame(deviceHandle, streamId);

        public int ChangeStreamType(IntPtr deviceHandle, int streamId, int newStreamType) =>
            _streaming.ChangeStreamType(deviceHandle, streamId, newStreamType);

        // Playback methods
        public string GetPlaybackDateList(IntPtr deviceHandle, int channel, int mode,
            string startDate, string endDate) =>
            _playback.GetPlaybackDateList(deviceHandle, channel, mode, startDate, endDate);

        public string GetChannelsInDate(IntPtr deviceHandle, string date) =>
            _playback.GetChannelsInDate(deviceHandle, date);

        public string GetRecordingList(IntPtr deviceHandle, int channel, int mode, string date) =>
            _playback.GetRecordingList(deviceHandle, channel, mode, date);

        public string GetRecordingDateList(IntPtr deviceHandle, int channel, int mode,
            string startTime, string endTime) =>
            _playback.GetRecordingDateList(deviceHandle, channel, mode, startTime, endTime);

        /// <summary>
        /// Takes a time range and a playbackId string and returns an int; the stop, pause, resume,
        /// seek and speed calls below name a stream by streamId instead.
        /// </summary>
        public int StartPlayback(IntPtr deviceHandle, int channel, int streamType,
            string startTime, string endTime, string playbackId) =>
            _playback.StartPlayback(deviceHandle, channel, streamType, startTime, endTime, playbackId);

        public void StopPlayback(IntPtr deviceHandle, int streamId) =>
            _playback.StopPlayback(deviceHandle, streamId);

        public void PausePlayback(IntPtr deviceHandle, int streamId) =>
            _playback.PausePlayback(deviceHandle, streamId);

        public void ResumePlayback(IntPtr deviceHandle, int streamId) =>
            _playback.ResumePlayback(deviceHandle, streamId);

        public void SeekPlayback(IntPtr deviceHandle, int streamId, string time) =>
            _playback.SeekPlayback(deviceHandle, streamId, time);

        public void SetPlaybackSpeed(IntPtr deviceHandle, int streamId, int rate) =>
            _playback.SetPlaybackSpeed(deviceHandle, streamId, rate);

        // PTZ methods
        public void OpenPTZ(IntPtr deviceHandle) => _ptz.OpenPTZ(deviceHandle);
        public void ClosePTZ(IntPtr deviceHandle) => _ptz.ClosePTZ(deviceHandle);
        public void StopPTZ(IntPtr deviceHandle, int channel) => _ptz.StopPTZ(deviceHandle, channel);

        /// <summary>
        /// The facade passes flag, speed and presetId values through unchecked, so their meaning
        /// and limits are set by the PTZ object and the SDK.
        /// </summary>
        public void RotatePTZ(IntPtr deviceHandle, int channel, int flag, int speed) =>
            _ptz.RotatePTZ(deviceHandle, channel, flag, speed);

        public void ZoomPTZ(IntPtr deviceHandle, int channel, int flag, int speed) =>
            _ptz.ZoomPTZ(deviceHandle, channel, flag, speed);

        public void FocusPTZ(IntPtr deviceHandle, int channel, int flag) =>
            _ptz.FocusPTZ(deviceHandle, channel, flag);

        public void IrisPTZ(IntPtr deviceHandle, int channel, int flag) =>
            _ptz.IrisPTZ(deviceHandle, channel, flag);

        public void PresetPTZ(IntPtr deviceHandle, int channel, int presetId, int flag) =>
            _ptz.PresetPTZ(deviceHandle, channel, presetId, flag);

        public string GetPTZPosition(IntPtr deviceHandle, int channel) =>
            _ptz.GetPTZPosition(deviceHandle, channel);

        public void SetPTZSpeed(IntPtr deviceHandle, int channel, int speed) =>
            _ptz.SetPTZSpeed(deviceHandle, channel, speed);

        // Audio methods
        public void StartTalk(IntPtr deviceHandle, int channel, string streamingId) =>
            _audio.StartTalk(deviceHandle, channel, streamingId);

        /// <summary>
        /// StartTalk and OpenMicrophone take a streamingId string, while their stop counterparts
        /// need only handle and channel.
        /// </summary>
        public void StopTalk(IntPtr deviceHandle, int channel) =>
            _audio.StopTalk(deviceHandle, channel);

        public void OpenMicrophone(IntPtr deviceHandle, int channel, string streamingId) =>
            _audio.OpenMicrophone(deviceHandle, channel, streamingId);

        public void CloseMicrophone(IntPtr deviceHandle, int channel) =>
            _audio.CloseMicrophone(deviceHandle, channel);

        /// <summary>
        /// Takes no channel, unlike the other audio calls; the array is passed on as is.
        /// </summary>
        public void SendAudioData(IntPtr deviceHandle, byte[] data) =>
            _audio.SendAudioData(deviceHandle, data);
    }
}
