/*
 * Supplies do-nothing implementations of each device capability interface, built through
 * UnsupportedFactory, so a driver without a capability can still hand callers a non-null object.
 * Each adapter stores one reason string and replaces a null reason with a default for its
 * capability. Most methods log that reason as a warning and return a failure value: false, -1,
 * null, an empty string, an empty array or list, or an object whose Result.Success is false. The
 * IsActive methods and the Dispose methods log nothing; IsActive just returns false.
 */
using System;
using System.Collections.Generic;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.Common.DriverInterfaces;
using proxyServer.models;

namespace proxyServer.Common.Unsupported
{
    using Clip = proxyServer.models.Clip;
    /// <summary>
    /// Null-object factories for capability interfaces. Used by drivers that don't
    /// natively implement a capability so callers don't need to null-check. Every
    /// invocation logs a warning so the server logs explicitly identify calls into
    /// unsupported paths.
    ///
    /// Each adapter holds a single reason string passed at construction time so the
    /// log message is concrete ("API not native for this device" vs "No C# driver
    /// available") rather than a generic "not supported".
    /// </summary>
    public static class UnsupportedFactory
    {
        /// <summary>
        /// Each call builds a new adapter. Omitting the reason passes null, which the adapter's
        /// constructor replaces with its default message.
        /// </summary>
        public static IPtz Ptz(string reason = null)                                       => new UnsupportedPtz(reason);
        public static IAudio Audio(string reason = null)                                   => new UnsupportedAudio(reason);
        public static IStreaming Streaming(string reason = null)                           => new UnsupportedStreaming(reason);
        public static IPlayback Playback(string reason = null)                             => new UnsupportedPlayback(reason);
        public static ISnapshot Snapshot(string reason = null)                             => new UnsupportedSnapshot(reason);
        public static IRecordingSearch RecordingSearch(string reason = null)               => new UnsupportedRecordingSearch(reason);
        public static IEventSubscription Events(string reason = null)                      => new UnsupportedEvents(reason);
        public static IDeviceInfo DeviceInfo(string reason = null)                         => new UnsupportedDeviceInfo(reason);
    }

    internal sealed class UnsupportedPtz : IPtz
    {
        private readonly string _reason;
        /// <summary>
        /// Only null is replaced by the default, and any other string passed in is logged as it is.
        /// </summary>
        public UnsupportedPtz(string reason) { _reason = reason ?? "PTZ not supported by this device"; }

        /// <summary>
        /// Every PTZ operation reports failure with false and changes nothing.
        /// </summary>
        public bool Move(string cameraId, int direction, int speed)        { Logger.Log(_reason, LogType.Warning); return false; }
        public bool Stop(string cameraId)                                  { Logger.Log(_reason, LogType.Warning); return false; }
        public bool ZoomIn(string cameraId, int speed)                     { Logger.Log(_reason, LogType.Warning); return false; }
        public bool ZoomOut(string cameraId, int speed)                    { Logger.Log(_reason, LogType.Warning); return false; }
        public bool SetPreset(string cameraId, int presetNumber)           { Logger.Log(_reason, LogType.Warning); return false; }
        public bool GoToPreset(string cameraId, int presetNumber)          { Logger.Log(_reason, LogType.Warning); return false; }
    }

    internal sealed class UnsupportedAudio : IAudio
    {
        private readonly string _reason;
        public UnsupportedAudio(string reason) { _reason = reason ?? "Audio not supported by this device"; }

        public bool StartTalk(string cameraId, string streamId) { Logger.Log(_reason, LogType.Warning); return false; }
        public bool StopTalk(string cameraId)                   { Logger.Log(_reason, LogType.Warning); return false; }
        public bool OpenMic(string cameraId, string streamId)   { Logger.Log(_reason, LogType.Warning); return false; }
        /// <summary>
        /// CloseMic has no return value, so the logged warning is its only effect.
        /// </summary>
        public void CloseMic(string cameraId)                   { Logger.Log(_reason, LogType.Warning); }
        public bool SendAudio(string cameraId, byte[] data)     { Logger.Log(_reason, LogType.Warning); return false; }
    }

    internal sealed class UnsupportedStreaming : IStreaming
    {
        private readonly string _reason;
        public UnsupportedStreaming(string reason) { _reason = reason ?? "Live streaming not supported by this device"; }

        public bool Start(string cameraId, string streamId, bool state)         { Logger.Log(_reason, LogType.Warning); return false; }
        public void Stop(string streamId)                                       { Logger.Log(_reason, LogType.Warning); }
        /// <summary>
        /// This does not log, so checking whether a stream is active just reports that it is not.
        /// </summary>
        public bool IsActive(string streamId)                                   { return false; }
        public void RequestIFrame(string streamId)                              { Logger.Log(_reason, LogType.Warning); }
        /// <summary>
        /// Returns -1 as its failure value, and GetPortDetails returns null, so callers must handle
        /// a null result.
        /// </summary>
        public int ChangeStreamType(string streamId, int newStreamType)         { Logger.Log(_reason, LogType.Warning); return -1; }
        public PortDetails GetPortDetails(string streamId)                      { Logger.Log(_reason, LogType.Warning); return null; }
    }

    internal sealed class UnsupportedPlayback : IPlayback
    {
        private readonly string _reason;
        public UnsupportedPlayback(string reason) { _reason = reason ?? "Playback not supported by this device"; }

        public bool Start(string cameraId, DateTime start, DateTime end, string playbackId) { Logger.Log(_reason, LogType.Warning); return false; }
        public void Stop(string playbackId)                                                  { Logger.Log(_reason, LogType.Warning); }
        public bool IsActive(string playbackId)                                              { return false; }
        /// <summary>
        /// Returns an empty string rather than null, unlike GetPortDetails below it.
        /// </summary>
        public string GetMediaAddress(string playbackId)                                     { Logger.Log(_reason, LogType.Warning); return string.Empty; }
        public PortDetails GetPortDetails(string playbackId)                                 { Logger.Log(_reason, LogType.Warning); return null; }
    }

    internal sealed class UnsupportedSnapshot : ISnapshot
    {
        private readonly string _reason;
        public UnsupportedSnapshot(string reason) { _reason = reason ?? "Snapshot not supported by this device"; }

        /// <summary>
        /// Both snapshot methods return an empty byte array rather than null, so a caller can test
        /// for Length 0.
        /// </summary>
        public byte[] GetLive(string cameraUuid)             { Logger.Log(_reason, LogType.Warning); return Array.Empty<byte>(); }
        public byte[] GetAtTime(string cameraUuid, DateTime utcTime) { Logger.Log(_reason, LogType.Warning); return Array.Empty<byte>(); }
        /// <summary>
        /// The adapter holds no resources, so Dispose does nothing and does not log.
        /// </summary>
        public void Dispose() { }
    }

    internal sealed class UnsupportedRecordingSearch : IRecordingSearch
    {
        private readonly string _reason;
        public UnsupportedRecordingSearch(string reason) { _reason = reason ?? "Recording search not supported by this device"; }

        /// <summary>
        /// Ignores every argument and returns a new empty list on each call, so callers can iterate
        /// over it without a null check.
        /// </summary>
        public List<Clip> GetRecordings(string cameraId, DateTime start, DateTime end, string deviceId, string deviceIP, string deviceRtspPort)
        {
            Logger.Log(_reason, LogType.Warning);
            return new List<Clip>();
        }
        /// <summary>
        /// Returns null in place of a downloaded clip's path.
        /// </summary>
        public string DownloadClip(string cameraId, DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId)
        {
            Logger.Log(_reason, LogType.Warning);
            return null;
        }
    }

    internal sealed class UnsupportedEvents : IEventSubscription
    {
        private readonly string _reason;
        public UnsupportedEvents(string reason) { _reason = reason ?? "Events not supported by this device"; }

        /// <summary>
        /// Subscribe reports failure with false, and Stop only logs because there is no
        /// subscription to end.
        /// </summary>
        public bool Subscribe(EventSubscriptionRequest request) { Logger.Log(_reason, LogType.Warning); return false; }
        public void Stop()                                       { Logger.Log(_reason, LogType.Warning); }
        public void Dispose()                                    { }
    }

    internal sealed class UnsupportedDeviceInfo : IDeviceInfo
    {
        private readonly string _reason;
        public UnsupportedDeviceInfo(string reason) { _reason = reason ?? "Device info not supported by this device"; }

        /// <summary>
        /// The nvr argument is ignored. The result is an anonymous object with an empty Devices
        /// list and Result.Success set to false.
        /// </summary>
        public object Discover(object nvr)
        {
            Logger.Log(_reason, LogType.Warning);
            return new { Devices = new List<object>(), Result = new { Success = false } };
        }
    }
}
