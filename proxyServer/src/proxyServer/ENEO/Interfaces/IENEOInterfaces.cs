/*
 * Driver contracts for this integration. ConnectDevice returns an IntPtr device handle that the
 * streaming, playback, PTZ and snapshot calls take as their first argument, so a connection must
 * exist before they are used, and DisconnectDevice releases it. Start calls for streaming and
 * playback return an int that the matching stop call takes. Port details are registered and
 * unregistered per string session id.
 */
using System;
using proxyServer.models;

namespace proxyServer.ENEO.Interfaces
{
    public interface IENEODevice
    {
        bool Initialize();
        IntPtr ConnectDevice(string ip, string port, string username, string password, bool eventsubscriptions);
        void DisconnectDevice(IntPtr deviceHandle);
        string GetDeviceInfo(IntPtr deviceHandle, string id);
    }

    internal interface IENEOStreaming
    {
        int StartLiveStream(IntPtr deviceHandle, int channel, int streamType, string streamingId);
        void StopLiveStream(IntPtr deviceHandle, int streamId);
        void ImageCapture(string streamId);
        void RegisterPortDetails(string streamingId, PortDetails portDetails);
        void UnregisterPortDetails(string streamingId);
    }

    internal interface IENEOPlayback
    {
        string SearchRecordByDay(IntPtr deviceHandle, string identifier, int channel, int mode, string startTime, string endTime);
        int StartPlayback(IntPtr deviceHandle, int channel, int streamType, string startTime, string endTime, string playbackId);
        void StopPlayback(IntPtr deviceHandle, int streamId);
        void RegisterPortDetails(string streamingId, PortDetails portDetails);
        void UnregisterPortDetails(string streamingId);
    }

    internal interface IENEOPTZ
    {
        /// <summary>
        /// Callers can check this before actionPTZ, which returns nothing to signal failure.
        /// </summary>
        bool hasAbilityPTZ(IntPtr deviceHandle, int channel);
        void actionPTZ(IntPtr deviceHandle, int channel, string operation, int speed);
    }

    internal interface IENEOSnapshort
    {
        /// <summary>
        /// Channel 0, stream type 0, an empty identifier and a null time are the defaults when
        /// arguments are omitted.
        /// </summary>
        string GetSnapshot(IntPtr deviceHandle, int channel = 0, int streamType = 0, string identifier = "", string time = null);
        void PerformMaintenance();
    }
}
