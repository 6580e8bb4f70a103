/*
 * Driver contracts for this integration, split into device, streaming, playback, PTZ and audio
 * parts. ConnectDevice returns an IntPtr handle that nearly every other call takes, so a
 * connection must come first; only the port registration methods and Initialize and Cleanup take
 * no handle. Live and playback starts return an int stream id, and the stop, control and
 * companion-stream calls are addressed by that int. Meanwhile, port details are keyed by the
 * string id given at start.
 */
using System;
using proxyServer.models;
namespace proxyServer.Honeywells35.Interfaces
{
    public interface IHoneywells35Device
    {
        // Device management
        bool Initialize();
        void Cleanup();
        /// <summary>
        /// The returned handle is the deviceHandle that every other handle-taking method expects.
        /// </summary>
        IntPtr ConnectDevice(string ip, int port, string username, string password);
        void DisconnectDevice(IntPtr deviceHandle);
        string GetDeviceInfo(IntPtr deviceHandle);
        string GetMediaAddress(IntPtr deviceHandle);
        /// <summary>
        /// The timeout and quality settings are passed with each snapshot request, which returns
        /// the image as a byte array.
        /// </summary>
        byte[] GetSnapData(IntPtr deviceHandle, int channel, int timeout, int quality);
    }

    public interface IHoneywells35Streaming
    {
        // Streaming
        int StartLiveStream(IntPtr deviceHandle, int channel, int streamType, string streamingId);
        /// <summary>
        /// The int here is the value returned by StartLiveStream, not the string streamingId.
        /// </summary>
        void StopLiveStream(IntPtr deviceHandle, int streamId);
        /// <summary>
        /// Audio and metadata are started and stopped against an existing live stream's int id.
        /// </summary>
        void StartAudioStream(IntPtr deviceHandle, int streamId);
        void StopAudioStream(IntPtr deviceHandle, int streamId);
        void StartMetadataStream(IntPtr deviceHandle, int streamId);
        void StopMetadataStream(IntPtr deviceHandle, int streamId);
        void RequestIFrame(IntPtr deviceHandle, int streamId);
        /// <summary>
        /// This returns an int result for the stream type switch.
        /// </summary>
        int ChangeStreamType(IntPtr deviceHandle, int streamId, int newStreamType);
        string GetMediaAddress(IntPtr deviceHandle);

        // Port management
        void RegisterPortDetails(string streamingId, PortDetails portDetails);
        void UnregisterPortDetails(string streamingId);
    }

    public interface IHoneywells35Playback
    {
        // Playback
        string GetPlaybackDateList(IntPtr deviceHandle, int channel, int mode, string startDate, string endDate);
        /// <summary>
        /// This uses only a date and a handle and takes no channel, unlike the other listing calls.
        /// </summary>
        string GetChannelsInDate(IntPtr deviceHandle, string date);
        string GetRecordingList(IntPtr deviceHandle, int channel, int mode, string date);
        string GetRecordingDateList(IntPtr deviceHandle, int channel, int mode, string startTime, string endTime);
        /// <summary>
        /// The returned int identifies the playback for stop, pause, resume, seek and speed calls.
        /// </summary>
        int StartPlayback(IntPtr deviceHandle, int channel, int streamType, string startTime, string endTime, string playbackId);
        void StopPlayback(IntPtr deviceHandle, int streamId);
        void PausePlayback(IntPtr deviceHandle, int streamId);
        void ResumePlayback(IntPtr deviceHandle, int streamId);
        /// <summary>
        /// The seek target is passed as a string time rather than an offset.
        /// </summary>
        void SeekPlayback(IntPtr deviceHandle, int streamId, string seekTime);
        void SetPlaybackSpeed(IntPtr deviceHandle, int streamId, int playRate);

        // Port management
        void RegisterPortDetails(string streamingId, PortDetails portDetails);
        void UnregisterPortDetails(string streamingId);
    }

    public interface IHoneywells35PTZ
    {
        // PTZ Control
        void OpenPTZ(IntPtr deviceHandle);
        /// <summary>
        /// ClosePTZ pairs with OpenPTZ, and both act on the whole device handle, with no channel.
        /// </summary>
        void ClosePTZ(IntPtr deviceHandle);
        void StopPTZ(IntPtr deviceHandle, int channel);
        void RotatePTZ(IntPtr deviceHandle, int channel, int operation, int speed);
        void ZoomPTZ(IntPtr deviceHandle, int channel, int operation, int speed);
        void FocusPTZ(IntPtr deviceHandle, int channel, int operation);
        void IrisPTZ(IntPtr deviceHandle, int channel, int operation);
        /// <summary>
        /// A single method covers presets; the operation argument selects what is done with
        /// presetId.
        /// </summary>
        void PresetPTZ(IntPtr deviceHandle, int channel, int presetId, int operation);
        string GetPTZPosition(IntPtr deviceHandle, int channel);
        void SetPTZSpeed(IntPtr deviceHandle, int channel, int speed);
    }

    public interface IHoneywells35Audio
    {
        // Audio Control
        void StartTalk(IntPtr deviceHandle, int channel, string streamingId);
        void StopTalk(IntPtr deviceHandle, int channel);
        void OpenMicrophone(IntPtr deviceHandle, int channel, string streamingId);
        void CloseMicrophone(IntPtr deviceHandle, int channel);
        /// <summary>
        /// This takes no channel, unlike StartTalk and OpenMicrophone, so the target is determined
        /// by the handle alone.
        /// </summary>
        void SendAudioData(IntPtr deviceHandle, byte[] audioData);
    }

}
