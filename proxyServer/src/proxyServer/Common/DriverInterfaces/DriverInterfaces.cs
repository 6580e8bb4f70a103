/*
 * Capability contracts a device driver can implement, each concern in its own interface so a
 * driver takes on only what it supports. Streaming and playback sessions are keyed by a
 * caller-chosen string id; that same id is later passed to Stop, IsActive and GetPortDetails to
 * reach the session. Snapshot, event subscription and connection interfaces also extend
 * IDisposable, so their holders are expected to dispose them.
 */
using System;
using System.Collections.Generic;
using proxyServer.models;
using proxyServer.AvigilonIntegration.Models;

namespace proxyServer.Common.DriverInterfaces
{
    using Clip = proxyServer.models.Clip;
    public interface IStreaming
    {
        /// <summary>
        /// The streamId given here becomes the key for every later call on this session.
        /// </summary>
        bool Start(string cameraId, string streamId, bool state);
        void Stop(string streamId);
        bool IsActive(string streamId);
        void RequestIFrame(string streamId);
        /// <summary>
        /// This returns an int result rather than a bool, unlike Start.
        /// </summary>
        int ChangeStreamType(string streamId, int newStreamType);
        PortDetails GetPortDetails(string streamId);
    }

    public interface IPlayback
    {
        /// <summary>
        /// The playbackId passed here is the key for Stop, IsActive, GetMediaAddress and
        /// GetPortDetails.
        /// </summary>
        bool Start(string cameraId, DateTime start, DateTime end, string playbackId);
        void Stop(string playbackId);
        bool IsActive(string playbackId);
        string GetMediaAddress(string playbackId);
        PortDetails GetPortDetails(string playbackId);
    }

    public interface ISnapshot : IDisposable
    {
        byte[] GetLive(string cameraUuid);
        /// <summary>
        /// This takes a UTC time, while GetLive takes no time at all.
        /// </summary>
        byte[] GetAtTime(string cameraUuid, DateTime utcTime);
    }

    public interface IPtz
    {
        bool Move(string cameraId, int direction, int speed);
        bool Stop(string cameraId);
        bool ZoomIn(string cameraId, int speed);
        bool ZoomOut(string cameraId, int speed);
        bool SetPreset(string cameraId, int presetNumber);
        bool GoToPreset(string cameraId, int presetNumber);
    }

    public interface IRecordingSearch
    {
        /// <summary>
        /// Besides the time range, the device id, IP and RTSP port are passed as strings with each
        /// search.
        /// </summary>
        List<Clip> GetRecordings(string cameraId, DateTime start, DateTime end, string deviceId, string deviceIP, string deviceRtspPort);
        string DownloadClip(string cameraId, DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId);
    }

    public interface IAudio
    {
        bool StartTalk(string cameraId, string streamId);
        bool StopTalk(string cameraId);
        bool OpenMic(string cameraId, string streamId);
        void CloseMic(string cameraId);
        bool SendAudio(string cameraId, byte[] data);
    }

    public interface IEventSubscription : IDisposable
    {
        bool Subscribe(EventSubscriptionRequest request);
        void Stop();
    }

    /// <summary>
    /// Connect takes a nullable port, so null means no port was supplied.
    /// </summary>
    public interface IConnectDevice : IDisposable
    {
        bool Initialize();
        bool Connect(string hostNameOrIpAddress, int? port, string userName, string password);
        void Disconnect();
        bool IsConnected();
        bool Login(string userName, string password);
        void Logout();
    }

    public interface IDeviceInfo
    {
        /// <summary>
        /// Both the argument and the result are untyped objects, so callers must cast the result to
        /// whatever the driver returns.
        /// </summary>
        object Discover(object nvr);
    }
}
