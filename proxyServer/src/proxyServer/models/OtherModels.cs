/*
 * Plain data holders for a buffer string, a recorded clip and a diagnostics report.
 * DiagnosticsDetails creates its two dictionaries in its constructor and fills them through its
 * Add methods, which key devices by device ID and websockets by streaming ID. Each
 * DeviceDiagnostics in turn holds StreamingQueueDiagnostics entries keyed by streaming ID and
 * built by AddStreamingQueueDetails. No type here checks or computes values. Every count, state
 * and time is copied from what callers pass.
 */
using System;
using System.Collections.Generic;

namespace proxyServer.models
{
    public class BufferDetails
    {
        public string Buffer { get; set; }
    }
    public class Clip
    {
        public string identifier { get; set; }
        public string camid { get; set; }
        /// <summary>
        /// Start and end are stored twice, as double here and as string below, under names that
        /// differ only by case. Nothing in this class keeps each pair in sync.
        /// </summary>
        public double starttime { get; set; }
        public double endtime { get; set; }
        public string recordtype { get; set; }
        public string playbackuri { get; set; }   
        public string startTime { get; set; }
        public string endTime { get; set; }
    }
    /// <summary>
    /// Snapshot of device and websocket state for diagnostics output.
    /// </summary>
    public class DiagnosticsDetails
    {
        public int TotalDevices { get; set; }
        /// <summary>
        /// Unlike DeviceDetails, this setter is public. A caller can replace the map or set it to
        /// null, after which AddWebsocketDetails throws NullReferenceException.
        /// </summary>
        public Dictionary<string, WebsocketDiagnostics> WebsocketDetails { get; set; }
        /// <summary>
        /// The private setter keeps the constructor's dictionary in place, though callers can still
        /// add or remove entries on it directly.
        /// </summary>
        public Dictionary<string, DeviceDiagnostics> DeviceDetails { get; private set; }
        public DiagnosticsDetails()
        {
            DeviceDetails = new Dictionary<string, DeviceDiagnostics>();
            WebsocketDetails = new Dictionary<string, WebsocketDiagnostics>();
        }
        public void AddDeviceDiagnostics(string deviceId, DeviceDiagnostics details)
        {
            // Dictionary.Add throws on a duplicate device ID.
            DeviceDetails.Add(deviceId, details);
        }
        public void AddWebsocketDetails(string streamingId, string identifier, string state)
        {
            WebsocketDiagnostics websocket = new WebsocketDiagnostics { Identifier = identifier, StreamingId = streamingId, State = state };
            // Throws if the streaming ID was already added. DeviceId on the websocket entry is
            // left unset.
            WebsocketDetails.Add(streamingId, websocket);
        }
    }

    public class DeviceDiagnostics
    {
        public DeviceDiagnostics(string deviceId)
        {
            DeviceId = deviceId;
            StreamingQueueDetails = new Dictionary<string, StreamingQueueDiagnostics>();
        }
        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceSDKPort { get; set; }
        public string DeviceHttpPort { get; set; }
        /// <summary>
        /// Nullable, so null can mean not known, as distinct from a known false.
        /// </summary>
        public bool? HttpsEnabled { get; set; }
        public bool EventSubscriptions { get; set; }
        /// <summary>
        /// Private, so JSON serialization skips it by default.
        /// </summary>
        DateTime LastAccess { get; set; }
        /// <summary>
        /// Set by callers and not derived from StreamingQueueDetails or StreamingQueues, so it can
        /// differ from their counts.
        /// </summary>
        public int QueueCount { get; set; }
        /// <summary>
        /// Not initialized in the constructor, so it stays null until assigned.
        /// </summary>
        public List<string> StreamingQueues { get; set; }
        public Dictionary<string, StreamingQueueDiagnostics> StreamingQueueDetails { get; private set; }
        public bool DeviceConnectionState { get; set; }
        public string TimeZoneName { get; set; }
        public string TimeZoneOffsetHours { get; set; }
        /// <summary>
        /// Typed as object, so any device-specific payload fits, and its serialized shape follows
        /// its runtime type.
        /// </summary>
        public object CustomDiagnostics { get; set; }
        public void AddStreamingQueueDetails(string streamingId, DateTime lastQueueOverflowTime, int overflowCounter, int currentCount, int overflowLimit, double receivedFPS)
        {
            // Each call builds a new entry from the arguments as given, with no check that
            // currentCount stays within overflowLimit.
            var queueDetails = new StreamingQueueDiagnostics
            {
                LastQueueOverflowTime = lastQueueOverflowTime,
                OverflowCounter = overflowCounter,
                CurrentCount = currentCount,
                OverflowLimit = overflowLimit,
                ReceivedFPS = receivedFPS,
            };

            // Add throws when the same streaming ID is reported twice for one device.
            StreamingQueueDetails.Add(streamingId, queueDetails);
        }
    }

    public class WebsocketDiagnostics
    {
        public string Identifier { get; set; }
        public string StreamingId { get; set; }
        public string DeviceId { get; set; }
        public string State { get; set; }
    }
    public class StreamingQueueDiagnostics
    {
        public DateTime LastQueueOverflowTime { get; set; }
        public int OverflowCounter { get; set; }
        public int CurrentCount { get; set; }
        public int OverflowLimit { get; set; }
        public double ReceivedFPS { get; set; }
    }
}
