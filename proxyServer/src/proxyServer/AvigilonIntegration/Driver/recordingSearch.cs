/*
 * Turns an NVR's timeline events for one camera into Clip records with Unix-millisecond start and
 * end times, sorted by start time. GetRecordings finds an SDK manager, preferably the owner
 * device's, checks that it has a current NVR, and calls QueryTimeline. QueryTimeline maps the
 * camera to its entity, runs a timeline-event query, waits for it to finish, and keeps only linked
 * start/end pairs of motion-category events. GetRecordings turns every failure into an empty list.
 * QueryTimeline itself throws when the query fails on execution or does not finish in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvigilonDotNet;
using proxyServer.Common.DriverInterfaces;
using proxyServer.models;

namespace proxyServer.AvigilonIntegration.Driver
{
    using Clip = proxyServer.models.Clip;
    public class RecordingSearch : IRecordingSearch
    {
        /// <summary>
        /// Null when the parameterless constructor is used. GetSDKInstance then creates a fresh SDK
        /// manager instead of reusing the owner's.
        /// </summary>
        private readonly Device _owner;
        private bool _disposed;

        private const int _waitSeconds = 10;

        public RecordingSearch()
        {
            this._owner = null;
        }

        public RecordingSearch(Device owner) {
            this._owner = owner;
        }

        public List<Clip> GetRecordings(string cameraId, DateTime start, DateTime end, string deviceId, string deviceIP, string deviceRtspPort)
        {
            if (this._disposed)
                throw new ObjectDisposedException("RecordingSearch");

            try
            {
                var sdkManager = GetSDKInstance();
                if (sdkManager == null)
                {
                    Logger.Log("Failed to get Avigilon SDK instance for clips", LogType.Error);
                    return new List<Clip>();
                }

                var nvr = sdkManager.GetCurrentNVR();
                if (nvr == null)
                {
                    Logger.Log("SDK not connected to NVR - cannot query clips", LogType.Error);
                    return new List<Clip>();
                }

                // cameraId serves both as the clip's camera id and as the key for the camera
                // entity lookup. deviceId is passed as null, so every returned clip has a null
                // identifier. Exceptions thrown by QueryTimeline land in the catch below and yield
                // an empty list.
                var clips = this.QueryTimeline(sdkManager, null, cameraId, cameraId, start, end);
                if (clips != null)
                    return clips;

                Logger.Log("RecordingSearch: no clips found", LogType.Default);
                return new List<Clip>();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting clip list: {ex.Message}", LogType.Error);
                return new List<Clip>();
            }
        }

        /// <summary>
        /// Works in three steps. It resolves the camera entity, runs a millisecond-precision event
        /// query over that entity's device id, then polls the query state every 500 ms for up to
        /// ten seconds.
        /// </summary>
        public List<Clip> QueryTimeline(SDKManager sdkManager, string deviceId, string cameraId, string cameraUuid, DateTime startTime, DateTime endTime)
        {
            if (sdkManager == null)
            {
                Logger.Log("SDKManager is null", LogType.Error);
                return new List<Clip>();
            }

            var nvr = sdkManager.GetCurrentNVR();
            if (nvr == null)
            {
                Logger.Log("NVR is null", LogType.Error);
                return new List<Clip>();
            }

            // Only cameraUuid selects the entity. cameraId and deviceId are merely copied into the
            // clips.
            var entityCamera = sdkManager.GetCameraEntity(cameraUuid);
            if (entityCamera == null)
            {
                Logger.Log("Camera entity not found for UUID: " + cameraUuid, LogType.Error);
                return new List<Clip>();
            }

            var deviceIds = new List<string>();
            deviceIds.Add(entityCamera.DeviceId);

            var query = nvr.QueryTimelineEvents(startTime, endTime, deviceIds, TimelineEventPrecision.Milliseconds);
            var qError = query.Execute();
            if (ErrorHelper.IsError(qError))
            {
                sdkManager.SetLastError(qError);
                // The error goes to the manager before the throw, because the caller's catch keeps
                // only the exception message.
                throw new Exception("Timeline events query failed. " + qError.ToString());
            }

            var timeoutTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
            bool querryDone = false;
            // Cancelled and Error also end the wait, and results are then read exactly as for
            // Complete. Only a query still pending or executing after ten seconds causes the throw
            // below.
            while (DateTime.Now < timeoutTime && !querryDone)
            {
                switch (query.State)
                {
                    case QueryState.Pending:
                    case QueryState.Executing:
                    {
                        System.Threading.Thread.Sleep(500);
                        break;
                    }
                    case QueryState.Complete:
                    case QueryState.Cancelled:
                    case QueryState.Error:
                    {
                        querryDone = true;
                        break;
                    }
                }
            }

            if (!querryDone)
                throw new Exception("Timeline events query failed.");

            var results = query.GetQueryResults(false);
            var timelineClips = new List<Clip>();
            foreach (var result in results ?? Enumerable.Empty<IQueryResult>())
            {
                if (result != null && result.Type == QueryResultType.Events)
                {
                    var eventResult = (IQueryResultEvents)result;
                    foreach (var r in eventResult.Results ?? Enumerable.Empty<IQueryResultEvents.Result>())
                    {
                        // Only motion-category events that have both a start and a linked end
                        // count. IetdStart/IetdEnd pairs become "continuous" clips.
                        // MotionStart/MotionEnd and FullTimeContinuousAlarmStart/End pairs become
                        // "event" clips. Any other pair is dropped.
                        if (r.originalEvent != null && r.linkedEvent != null && r.originalEvent.Category == EventCategory.Motion)
                        {
                            if (r.originalEvent.Type == EventType.IetdStart && r.linkedEvent.Type == EventType.IetdEnd)
                            {
                                var timelineClip = new Clip
                                {
                                    identifier = deviceId,
                                    camid = cameraId,
                                    starttime = new DateTimeOffset(r.originalEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    endtime = new DateTimeOffset(r.linkedEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    recordtype = "continuous"
                                };
                                timelineClips.Add(timelineClip);
                            }
                            else if (r.originalEvent.Type == EventType.MotionStart && r.linkedEvent.Type == EventType.MotionEnd)
                            {
                                var timelineClip = new Clip
                                {
                                    identifier = deviceId,
                                    camid = cameraId,
                                    starttime = new DateTimeOffset(r.originalEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    endtime = new DateTimeOffset(r.linkedEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    recordtype = "event"
                                };
                                timelineClips.Add(timelineClip);
                            }
                            else if (r.originalEvent.Type == EventType.FullTimeContinuousAlarmStart && r.linkedEvent.Type == EventType.FullTimeContinuousAlarmEnd)
                            {
                                var timelineClip = new Clip
                                {
                                    identifier = deviceId,
                                    camid = cameraId,
                                    starttime = new DateTimeOffset(r.originalEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    endtime = new DateTimeOffset(r.linkedEvent.TimeStamp).ToUnixTimeMilliseconds(),
                                    recordtype = "event"
                                };
                                timelineClips.Add(timelineClip);
                            }
                        }
                    }
                }
            }

            // Sort by start time ascending
            timelineClips.Sort((a, b) => a.starttime.CompareTo(b.starttime));
            return timelineClips;
        }

        public string DownloadClip(string cameraId, DateTime startTime, DateTime endTime, string eventId, string downloadPath, string deviceId)
        {
            return null;
        }

        /// <summary>
        /// The owner's manager is used only when the owner is an Avigilon device that has one;
        /// otherwise a new manager is created. Exceptions give null, which GetRecordings treats as
        /// no SDK available.
        /// </summary>
        private SDKManager GetSDKInstance()
        {
            try
            {
                var avDevice = this._owner as Avigilon;
                if (avDevice != null) {
                    var sdkManager = avDevice.GetSDKManager();
                    if (sdkManager != null) {
                        return sdkManager;
                    }
                }
                return new SDKManager();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting Avigilon SDK instance: {ex.Message}", LogType.Error);
                return null;
            }
        }
    }
}
