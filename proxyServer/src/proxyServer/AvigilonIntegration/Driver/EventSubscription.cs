/*
 * Polls an Avigilon NVR for events over successive time windows and forwards each matching event
 * as JSON through the postJson callback. Subscribe validates the request, stops any running
 * subscription, connects to the NVR and builds a filter config. It then starts an async polling
 * task controlled by a CancellationTokenSource, which Stop cancels. Each cycle picks a time
 * window, runs an event query, waits for its callback-delivered results, filters and posts each
 * event, and moves the window start past the newest event seen. Events are tied to a camera
 * through a map from camera DeviceId to display name, built on connect and rebuilt when polling
 * starts; public members take _lock, while the polling task sets _isSubscribed and _eventFilters
 * without it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AvigilonDotNet;
using Newtonsoft.Json;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.Common.DriverInterfaces;

namespace proxyServer.AvigilonIntegration.Driver
{
    /// <summary>
    /// Implements IEventSubscription; Subscribe cancels any previous polling task before starting
    /// another, and Dispose simply stops polling.
    /// </summary>
    public class EventSubscription : IEventSubscription, IDisposable
    {
        /// <summary>
        /// Copied into every posted payload as its identifier field.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// Receives each serialized event; a false return or an exception is only logged, and the
        /// event is not retried.
        /// </summary>
        private readonly Func<string, bool> _postJson;
        /// <summary>
        /// Optional; invoked just before each event query, not on idle cycles where the window is
        /// too short to query.
        /// </summary>
        private readonly Action _updateLastAccess;
        /// <summary>
        /// Guards subscription state in Subscribe, Stop, IsSubscribed and GetSubscriptionId; C#
        /// locks are reentrant, so Subscribe can call Stop while already holding it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly SDKManager _sdkManager;
        /// <summary>
        /// Keys are camera DeviceId values compared case-sensitively; values are camera DisplayName
        /// strings, which ResolveEventSource matches against alarm names and message text.
        /// </summary>
        private readonly Dictionary<string, string> _deviceIdToCameraUuid = new Dictionary<string, string>(StringComparer.Ordinal);
        private CancellationTokenSource _cancellationTokenSource;
        private Task _pollingTask;
        private INvr _nvr;
        /// <summary>
        /// Set when polling starts; while it is null, ProcessEvent lets every event through.
        /// </summary>
        private EventFilterConfig _eventFilters;
        private bool _isSubscribed;
        private string _subscriptionId;
        private DateTime _subscriptionStartUtc = DateTime.MinValue;
        private readonly Dictionary<string, int> _cameraUuidToChannelId = new Dictionary<string, int>(StringComparer.Ordinal);

        public EventSubscription(string deviceId, Func<string, bool> postJson, Action updateLastAccess = null)
        {
            _deviceId = deviceId;
            _postJson = postJson;
            _updateLastAccess = updateLastAccess;
            // Each instance creates its own SDKManager, from which EnsureNvrConnection takes the
            // current NVR.
            _sdkManager = new SDKManager();
        }

        /// <summary>
        /// Returns true when a usable NVR is available, reusing the cached one if it still reports
        /// devices; otherwise it fetches the NVR again and rebuilds the camera map. Any exception
        /// is logged and reported as false.
        /// </summary>
        private bool EnsureNvrConnection()
        {
            if (_nvr != null && _nvr.HasDevices)
            {
                return true; // already connected
            }

            try
            {
                _nvr = _sdkManager.GetCurrentNVR();
                if (_nvr == null || !_nvr.HasDevices)
                {
                    Logger.Log("EventSubscription: Failed to connect to NVR", LogType.Error);
                    return false;
                }

                // Build device-id -> camera name mapping
                _deviceIdToCameraUuid.Clear();
                // Clears then refills the map; a camera with a duplicate DeviceId overwrites the
                // earlier entry, so the last one enumerated keeps its display name. Null device or
                // entity lists are treated as empty.
                foreach (var device in _nvr.Devices ?? new List<AvigilonDotNet.IDevice>())
                {
                    foreach (var entity in device.Entities ?? new List<IEntity>())
                    {
                        if (entity.Type == EntityType.Camera)
                        {
                            var cameraEntity = entity as IEntityCamera;
                            if (cameraEntity != null && !string.IsNullOrEmpty(cameraEntity.DeviceId))
                            {
                                string devId = cameraEntity.DeviceId;
                                if (!string.IsNullOrEmpty(devId))
                                {
                                    _deviceIdToCameraUuid[devId] = cameraEntity.DisplayName;
                                }
                            }
                        }
                    }
                }

                Logger.Log($"EventSubscription: Connected to NVR. Mapped {_deviceIdToCameraUuid.Count} cameras",
                    LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Connection error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Runs the whole setup under _lock in a fixed order: validate, stop any running
        /// subscription, connect, build filters, start polling. A failure at any step returns
        /// false, and a subscription stopped in the second step stays stopped.
        /// </summary>
        public bool Subscribe(EventSubscriptionRequest request)
        {
            try
            {
                lock (_lock)
                {
                    if (!ValidateSubscriptionRequest(request))
                    {
                        return false;
                    }

                    // Must come before StartSubscriptionWithConfig replaces
                    // _cancellationTokenSource, so the old source is still reachable and its loop
                    // gets cancelled.
                    StopExistingSubscription();

                    // Ensure NVR/SDK connection is valid BEFORE starting polling
                    if (!EnsureNvrConnection())
                    {
                        Logger.Log("EventSubscription: Failed to connect to NVR; cannot start subscription.", LogType.Error);
                        return false;
                    }

                    var filterConfig = BuildFilterConfiguration(request);
                    // StartEventPolling runs synchronously up to its first await that does not
                    // complete at once, so the map refresh and possibly the start of the first
                    // query can run on this thread while _lock is held.
                    return StartSubscriptionWithConfig(filterConfig, request);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Failed to subscribe - {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// True only while a subscription was started and its token source exists and is not
        /// cancelled; after Stop the source is null, so this returns false.
        /// </summary>
        public bool IsSubscribed()
        {
            lock (_lock)
            {
                return _isSubscribed && _cancellationTokenSource != null &&
                       !_cancellationTokenSource.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Returns the GUID string assigned in StartSubscriptionWithConfig, or null before the
        /// first subscription and after Stop.
        /// </summary>
        public string GetSubscriptionId()
        {
            lock (_lock)
            {
                return _subscriptionId;
            }
        }

        /// <summary>
        /// Cancels the token so the polling loop ends at its next token check or cancelable wait,
        /// then drops the token source and task reference without waiting for the task to finish.
        /// Flags are cleared even if cancelling throws; a second call with no source only clears
        /// flags and logs.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;
                    }

                    _pollingTask = null;
                }
                catch (Exception ex)
                {
                    Logger.Log($"EventSubscription: Error during cleanup - {ex.Message}", LogType.Error);
                }

                _isSubscribed = false;
                _subscriptionId = null;

                Logger.Log("EventSubscription: Stopped successfully", LogType.Default);
            }
        }

        /// <summary>
        /// Body of the background task: refreshes the camera map, installs the filters, builds the
        /// PollingState and runs the loop. Exceptions are logged instead of faulting the task, and
        /// _isSubscribed is cleared however the loop ends, including when the state reports it
        /// should stop.
        /// </summary>
        private async Task StartEventPolling(CancellationToken cancellationToken, EventFilterConfig config)
        {
            try
            {
                Logger.Log($"EventSubscription: Starting polling - Mode: {(config.ContinuousPolling ? "Continuous" : "Fixed Interval")}",
                    LogType.Default);

                InitializeDeviceMapping();

                InitializePollingConfiguration(config);

                var pollingState = CreatePollingState(config);

                await ExecutePollingLoop(cancellationToken, config, pollingState);
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Polling error - {ex.Message}", LogType.Error);
            }
            finally
            {
                _isSubscribed = false;
                Logger.Log("EventSubscription: Polling stopped", LogType.Default);
            }
        }

        /// <summary>
        /// Posts every event in one result: for each entry the original event first, then its
        /// linked event when present. Results that are not event results, or that have no entry
        /// list, are ignored.
        /// </summary>
        private void ProcessQueryResult(IQueryResult result)
        {
            try
            {
                if (result is not IQueryResultEvents res || res.Results == null)
                {
                    return;
                }

                #pragma warning disable AWSDK000 // Public API type not claimed for monitoring
                // iterate over a copy to avoid collection-modified-while-enumerating exceptions
                foreach (var r in new List<IQueryResultEvents.Result>(res.Results))
                {
                    // original event
                    ProcessEvent(r.originalEvent);

                    // linked/related event (if present)
                    if (r.linkedEvent != null)
                    {
                        ProcessEvent(r.linkedEvent);
                    }
                }
                #pragma warning restore AWSDK000
            }
            catch (Exception ex)
            {
                Logger.Log("EventSubscription: ProcessQueryResult error: " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// Finds the latest timestamp among original and linked events in one result, or null if it
        /// has none or reading fails. It runs before filtering, so events the filters drop still
        /// push the next window start forward.
        /// </summary>
        private DateTime? GetMaxEventTime(IQueryResult result)
        {
            try
            {
                if (result is not IQueryResultEvents res || res.Results == null)
                {
                    return null;
                }

                DateTime? max = null;
                foreach (var r in res.Results)
                {
                    if (r.originalEvent != null)
                    {
                        var t = r.originalEvent.TimeStamp;
                        if (!max.HasValue || t > max.Value)
                        {
                            max = t;
                        }
                    }

                    if (r.linkedEvent != null)
                    {
                        var t2 = r.linkedEvent.TimeStamp;
                        if (!max.HasValue || t2 > max.Value)
                        {
                            max = t2;
                        }
                    }
                }

                return max;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Filters one event, resolves its camera, builds and serializes the payload and posts it.
        /// Each stage logs and returns on failure, so one bad event does not stop the rest of the
        /// batch.
        /// </summary>
        private void ProcessEvent(IEvent evt)
        {
            if (evt == null)
            {
                Logger.Log("EventSubscription: Received null event", LogType.Warning);
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(evt.Type.ToString()))
                {
                    Logger.Log("EventSubscription: Event has invalid type", LogType.Warning);
                    return;
                }

                // Events rejected by the configured type and category filters are dropped without
                // logging.
                if (_eventFilters != null && !_eventFilters.ShouldProcessEvent(evt.Type, evt.Category))
                {
                    return;
                }

                // Prepare event json
                string eventName = evt.Type.ToString();
                DateTime when = evt.TimeStamp;
                long unixMs = new DateTimeOffset(when).ToUnixTimeMilliseconds();

                // Resolve event source
                ResolveEventSource(evt, out string evDeviceId, out string cameraUuid);

                // An unresolved source is only logged; the event is still posted with a null
                // deviceId.
                if (string.IsNullOrEmpty(evDeviceId) && string.IsNullOrEmpty(cameraUuid))
                {
                    Logger.Log("EventSubscription: Could not resolve event source", LogType.Warning);
                }

                // Build event data and post
                try
                {
                    var eventData = CreateEventData(eventName, when, evDeviceId);
                    if (eventData == null)
                    {
                        Logger.Log("EventSubscription: Failed to create event data", LogType.Error);
                        return;
                    }

                    string eventDataJson = null;
                    try
                    { 
                        eventDataJson = JsonConvert.SerializeObject(eventData);
                        Logger.Log("[Event]: json converted event " + eventDataJson, LogType.Default);
                    }
                    catch (Exception jsonEx)
                    {
                        Logger.Log("EventSubscription: Failed to serialize event data: " + jsonEx.Message, LogType.Error);
                    }
                    if (!string.IsNullOrEmpty(eventDataJson))
                    {
                        Logger.Log("[Event]: event post " + eventDataJson, LogType.Default);
                        PostEventData(eventDataJson);
                    }
                }
                catch (Exception ex2)
                {
                    Logger.Log("EventSubscription: Failed to process or post event: " + ex2.Message, LogType.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("EventSubscription: ProcessEvent error: " + ex.Message, LogType.Error);
            }
        }

#nullable enable
        /// <summary>
        /// Builds an ExpandoObject so JSON.NET serializes exactly these members: deviceId (the
        /// resolved camera DeviceId, possibly null), identifier (the id given to the constructor),
        /// deviceType, TimeStamp and msgType (the event type name).
        /// </summary>
        private dynamic? CreateEventData(string eventName, DateTime timestamp, string? deviceId)
        {
            try
            {
                dynamic eventData = new System.Dynamic.ExpandoObject();
                eventData.deviceId = deviceId;
                eventData.identifier = _deviceId;
                eventData.deviceType = "Avigilon";
                eventData.TimeStamp = timestamp;
                eventData.msgType = eventName;

                return eventData;
            }
            catch (Exception ex)
            {
                Logger.Log("EventSubscription: Failed to create event data: " + ex.Message, LogType.Error);
                return null;
            }
        }
#nullable disable

        /// <summary>
        /// Hands the JSON to the callback; a missing callback, a false return or an exception is
        /// logged and the event is dropped.
        /// </summary>
        private void PostEventData(string json)
        {
            try
            {
                if (_postJson == null)
                {
                    Logger.Log("EventSubscription: No event callback configured", LogType.Warning);
                    return;
                }

                if (!_postJson(json))
                {
                    Logger.Log("EventSubscription: Event callback returned false", LogType.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Failed to post event data: {ex.Message}", LogType.Error);
            }
        }

#nullable enable
        /// <summary>
        /// Checks the named public instance properties in order, matched case-insensitively by
        /// reflection, and returns the ToString of the first non-null value. A getter that throws
        /// counts as null and the next name is tried; no match returns null.
        /// </summary>
        private static string? TryGetStringPropertyValue(object? obj, params string[] propNames)
        {
            if (obj == null)
            {
                return null;
            }

            var type = obj.GetType();
            foreach (var name in propNames)
            {
                var prop = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    object? v = null;
                    try { v = prop.GetValue(obj, null); } catch { }
                    if (v != null)
                    {
                        return v.ToString();
                    }
                }
            }

            return null;
        }
#nullable disable

        /// <summary>
        /// Finds which mapped camera an event belongs to and returns its DeviceId and display name
        /// through the out parameters, both null when nothing matches.
        /// </summary>
        private void ResolveEventSource(IEvent evt, out string evDeviceId, out string cameraUuid)
        {
            evDeviceId = null;
            cameraUuid = null;

            if (evt == null)
            {
                return;
            }

            // Alarm events are matched by text from the AlarmName property and the message; all
            // other categories are matched by their DeviceId property.
            if (evt.Category == EventCategory.Alarm)
            {
                // Prefer the Alarm entity's name
                string alarmName = TryGetStringPropertyValue(evt, "AlarmName") ?? "";
                if (alarmName == null) alarmName = "";
                // Normalizes the alarm name by lowercasing it, removing every "alarm" substring
                // and trimming, so "Lobby Alarm" becomes "lobby alarm", then "lobby ", then
                // "lobby".
                string a = alarmName.ToLowerInvariant().Replace("alarm", "").Trim();

                // A camera matches when its lowercased name equals, contains or is contained in
                // the normalized alarm name; the first such entry the dictionary yields wins. With
                // "lobby", a camera named "Lobby East" matches. An empty normalized name skips
                // this loop.
                foreach (var kv in _deviceIdToCameraUuid)
                {
                    string cameraNameLower = kv.Value.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(a) && (string.Equals(a, cameraNameLower, StringComparison.OrdinalIgnoreCase) ||
                        cameraNameLower.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        a.IndexOf(cameraNameLower, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        evDeviceId = kv.Key;
                        cameraUuid = kv.Value;
                        break;
                    }
                }

                // Fallback: check message for camera name
                if (string.IsNullOrEmpty(evDeviceId))
                {
                    // Fallback for alarms: takes the first camera whose lowercased name appears
                    // anywhere in the lowercased event message.
                    string msg = (evt.Message ?? "").ToLowerInvariant();
                    foreach (var kv in _deviceIdToCameraUuid)
                    {
                        string cameraNameLower = kv.Value.ToLowerInvariant();
                        if (msg.IndexOf(cameraNameLower, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            evDeviceId = kv.Key;
                            cameraUuid = kv.Value;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Use DeviceId property for events linked to entities
                string eventDeviceId = TryGetStringPropertyValue(evt, "DeviceId") ?? "";
                // Only DeviceIds already present in the map resolve; an unknown id leaves both
                // outputs null.
                if (!string.IsNullOrEmpty(eventDeviceId) && _deviceIdToCameraUuid.ContainsKey(eventDeviceId))
                {
                    evDeviceId = eventDeviceId;
                    cameraUuid = _deviceIdToCameraUuid[eventDeviceId];
                }
            }
        }

        /// <summary>
        /// Rejects a null request or one whose own Validate reports an error, logging the reason.
        /// </summary>
        private bool ValidateSubscriptionRequest(EventSubscriptionRequest request)
        {
            if (request == null)
            {
                Logger.Log("EventSubscription: Request is null", LogType.Error);
                return false;
            }

            var (isValid, error) = request.Validate();
            if (!isValid)
            {
                Logger.Log($"EventSubscription: Validation failed - {error}", LogType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called inside Subscribe's lock, and Stop takes the same lock reentrantly. The 500 ms
        /// sleep happens while the lock is held, so callers of the other public methods wait as
        /// well.
        /// </summary>
        private void StopExistingSubscription()
        {
            if (_cancellationTokenSource != null)
            {
                Logger.Log("EventSubscription: Stopping existing subscription", LogType.Warning);
                Stop();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Copies polling mode, interval and type/category filters from the request. Continuous
        /// mode always gets times, defaulting to now and now plus one minute; fixed mode sets times
        /// only when the request has intervals, otherwise CreatePollingState fills them in.
        /// </summary>
        private EventFilterConfig BuildFilterConfiguration(EventSubscriptionRequest request)
        {
            var config = new EventFilterConfig
            {
                ContinuousPolling = request.ContinuousPolling,
                PollingIntervalSeconds = request.PollingInterval
            };

            if (request.EventFilters != null) // eventTypes
            {
                config.EventTypes = request.EventFilters.ToEventTypeDictionary();
                config.EventCategories = request.EventFilters.ToEventCategoryDictionary();
            }

            if (request.ContinuousPolling)
            {
                config.StartTime = request.EventIntervals?.GetStartDateTime() ?? DateTime.UtcNow;
                config.EndTime = request.EventIntervals?.GetEndDateTime() ?? (DateTime.UtcNow.AddMinutes(1));
            }
            else if (request.EventIntervals != null)
            {
                config.StartTime = request.EventIntervals.GetStartDateTime();
                config.EndTime = request.EventIntervals.GetEndDateTime();
            }

            return config;
        }

        /// <summary>
        /// Creates the token source, starts the polling task with its token, then marks the
        /// subscription active and assigns a fresh GUID as its id.
        /// </summary>
        private bool StartSubscriptionWithConfig(EventFilterConfig config, EventSubscriptionRequest request)
        {
            try
            {
                Logger.Log($"EventSubscription: Starting subscription - Continuous: {request.ContinuousPolling}, Interval: {request.PollingInterval}s",
                    LogType.Default);

                _cancellationTokenSource = new CancellationTokenSource();
                _pollingTask = StartEventPolling(_cancellationTokenSource.Token, config);
                _isSubscribed = true;
                _subscriptionId = Guid.NewGuid().ToString();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Failed to start subscription - {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the camera map from the current NVR when polling starts; a null NVR yields an
        /// empty map. An exception stops the rebuild and leaves whatever entries were added so far.
        /// </summary>
        private void InitializeDeviceMapping()
        {
            try
            {
                _deviceIdToCameraUuid.Clear();

                foreach (var device in _nvr?.Devices ?? new List<AvigilonDotNet.IDevice>())
                {
                    foreach (var entity in device.Entities ?? new List<IEntity>())
                    {
                        if (IsValidCameraEntity(entity))
                        {
                            var cameraEntity = (IEntityCamera)entity;
                            if (!string.IsNullOrEmpty(cameraEntity.DeviceId))
                            {
                                _deviceIdToCameraUuid[cameraEntity.DeviceId] = cameraEntity.DisplayName;
                            }
                        }
                    }
                }

                Logger.Log($"EventSubscription: Mapped {_deviceIdToCameraUuid.Count} cameras", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"EventSubscription: Error initializing device mapping - {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// True only for non-null camera entities that are IEntityCamera with a non-empty DeviceId,
        /// which makes the cast in InitializeDeviceMapping succeed.
        /// </summary>
        private static bool IsValidCameraEntity(IEntity entity)
        {
            return entity != null &&
                   entity.Type == EntityType.Camera &&
                   entity is IEntityCamera cameraEntity &&
                   !string.IsNullOrEmpty(cameraEntity.DeviceId);
        }

        /// <summary>
        /// Installs the filters that ProcessEvent reads and records when polling began.
        /// </summary>
        private void InitializePollingConfiguration(EventFilterConfig config)
        {
            _eventFilters = config;
            _subscriptionStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Start defaults to now. Continuous state gets only start and interval; fixed state also
        /// gets an end, defaulting to start plus the interval, so a fixed request with no times and
        /// a 30 s interval covers now to now plus 30 s.
        /// </summary>
        private PollingState CreatePollingState(EventFilterConfig config)
        {
            var startTime = config.StartTime ?? DateTime.UtcNow;
            PollingState pollingState;

            if (config.ContinuousPolling)
            {
                pollingState = PollingState.CreateContinuous(startTime, config.PollingIntervalSeconds);
                Logger.Log($"Starting continuous polling from {startTime:o} with {config.PollingIntervalSeconds}s interval",
                    LogType.Default);
            }
            else
            {
                var endTime = config.EndTime ?? startTime.AddSeconds(config.PollingIntervalSeconds);
                pollingState = PollingState.CreateFixed(startTime, endTime, config.PollingIntervalSeconds);
                Logger.Log($"Starting fixed interval polling from {startTime:o} to {endTime:o}",
                    LogType.Default);
            }

            return pollingState;
        }

        /// <summary>
        /// Runs cycles until the token is cancelled or a cycle reports that polling should stop. A
        /// cancellation exception ends the loop; any other error is logged and the cycle is retried
        /// after one second.
        /// </summary>
        private async Task ExecutePollingLoop(CancellationToken cancellationToken, EventFilterConfig config,
            PollingState state)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (await ProcessPollingCycle(cancellationToken, config, state))
                    {
                        Logger.Log("EventSubscription: Fixed interval completed, stopping poll", LogType.Default);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("EventSubscription: Polling cancelled", LogType.Default);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log($"EventSubscription: Polling cycle error - {ex.Message}", LogType.Error);
                    // If the token is cancelled during this delay, its exception escapes the loop
                    // and is logged by StartEventPolling.
                    await Task.Delay(1000, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Handles one cycle: choose the window end, skip the cycle if the window is under 50 ms,
        /// otherwise query, post events, advance the window start and ask the state whether to
        /// continue. Returns true to end the loop.
        /// </summary>
        private async Task<bool> ProcessPollingCycle(CancellationToken cancellationToken,
            EventFilterConfig config, PollingState state)
        {
            DateTime endTime = DetermineQueryEndTime(config, state);

            if (!IsValidTimeRange(state.LastQueryTime, endTime))
            {
                // Short windows are not queried; the 200 ms pause keeps the loop from spinning
                // while time catches up.
                await Task.Delay(200, cancellationToken);
                return false;
            }

            // Signals activity to the owner only when a query is actually about to run.
            _updateLastAccess?.Invoke();

            var latestEventTime = await QueryAndProcessEvents(cancellationToken, state.LastQueryTime, endTime);

            // Advance so the window always sees new data
            UpdateLastQueryTime(state, latestEventTime, endTime);

            return ShouldStopPolling(config, state);
        }

        /// <summary>
        /// Continuous mode caps each window at the polling interval, or at five minutes if the
        /// interval is zero, and never goes past now. With last query T and a 10 s interval, now
        /// T+4 s gives end T+4 s, while now T+30 s gives end T+10 s, so a backlog is read in 10 s
        /// steps. Because cycles repeat once 50 ms of new time exists, the interval limits window
        /// width, not pacing.
        /// </summary>
        private DateTime DetermineQueryEndTime(EventFilterConfig config, PollingState state)
        {
            if (config.ContinuousPolling)
            {
                var now = DateTime.UtcNow;
                var candidate = state.PollingIntervalSeconds != 0 ? state.LastQueryTime.AddSeconds(state.PollingIntervalSeconds) : state.LastQueryTime.AddMinutes(5);
                return (candidate > now) ? now : candidate;
            }

            // Fixed mode queries from the last position up to the fixed end, or up to now if
            // that is earlier.
            var fixedEnd = state.FixedEndTime ?? DateTime.UtcNow;
            var nowUtc = DateTime.UtcNow;
            return (fixedEnd > nowUtc) ? nowUtc : fixedEnd;
        }

        /// <summary>
        /// Negative windows and windows shorter than 50 ms count as invalid.
        /// </summary>
        private static bool IsValidTimeRange(DateTime startTime, DateTime endTime)
        {
            // Need at least enough difference to be a valid query
            return (endTime - startTime).TotalMilliseconds >= 50;
        }

        /// <summary>
        /// Runs one event query from startTime to endTime and returns the latest event time seen.
        /// It returns null when there were no events, the query was null or an exception occurred,
        /// and a null return makes the caller move the next start to endTime.
        /// </summary>
        private async Task<DateTime?> QueryAndProcessEvents(CancellationToken cancellationToken, DateTime startTime, DateTime endTime)
        {
            try
            {
                #pragma warning disable AWSDK002 // Disposable object should be disposed
                #pragma warning disable AWSDK000 // Public API type not claimed for monitoring
                var query = _nvr.QueryEventsTimeStamp(
                    startTimeUtc: startTime,
                    endTimeUtc: endTime,
                    eventFilter: EventLinkMode.OnlyOnce | EventLinkMode.Before,
                    indexFilter: false
                );
                #pragma warning restore AWSDK000
                #pragma warning restore AWSDK002

                if (query != null)
                {
                    List<IQueryResult> results = null;

                    var avQuery = query;
                    if (avQuery != null)
                    {
                        // Subscribe and wait
                        var queryDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Filled from the SDK's result callback and read after the wait below
                        // completes. RunContinuationsAsynchronously keeps the code after the await
                        // from running inline on whichever thread completes queryDone.
                        results = new List<IQueryResult>();
                        // Collects each non-null result; any state other than InProcess means the
                        // query has finished and releases the wait. TrySetResult tolerates being
                        // called more than once.
                        QueryResultHandler onResult = (r, state) =>
                        {
                            try
                            {
                                if (r != null)
                                {
                                    results.Add(r);
                                }

                                if (state != QueryState.InProcess)
                                {
                                    try { queryDone.TrySetResult(true); } catch { }
                                }
                            }
                            catch
                            {
                            }
                        };
                        // An SDK error also releases the wait, so whatever results arrived before
                        // it are still processed.
                        VoidHandler onError = () => { try { queryDone.TrySetResult(true); } catch { } };
                        try
                        {
                            // Handlers are attached before Execute so no early result is missed,
                            // and the finally block detaches them again.
                            avQuery.ResultReceived += onResult;
                            avQuery.ErrorOccurred += onError;

                            var execError = avQuery.Execute();
                            if (ErrorHelper.IsError(execError))
                            {
                                Logger.Log($"EventSubscription: Query execute failed: {execError}", LogType.Error);
                                // Keeps the next window starting at startTime so it is queried again.
                                await Task.Delay(1000, cancellationToken);
                                return startTime.AddMilliseconds(-1);
                            }

                            // Waits until the query finishes or the token is cancelled. Cancellation
                            // ends the wait without throwing, so partial results are processed and
                            // the loop then exits on the token check.
                            using (cancellationToken.Register(() => queryDone.TrySetResult(true)))
                            {
                                await queryDone.Task;
                            }
                        }
                        finally
                        {
                            try { avQuery.ResultReceived -= onResult; } catch { }
                            try { avQuery.ErrorOccurred -= onError; } catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            results = query.GetQueryResults(wait: true);
                        }
                        catch { }
                    }

                    // Events are posted before the query is disposed; dispose failures are
                    // ignored.
                    var latest = await ProcessQueryResults(results);

                    try
                    {
                        (query as IDisposable)?.Dispose();
                    }
                    catch
                    {
                    }

                    return latest;
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Log("EventSubscription: Query processing error - " + ex.Message, LogType.Error);
                return null;
            }
        }

#nullable enable
        /// <summary>
        /// Synchronous despite the Task return. For each result it takes the latest event time and
        /// then posts that result's events; it returns the overall maximum across results, or null
        /// when no result has any event.
        /// </summary>
        private Task<DateTime?> ProcessQueryResults(List<IQueryResult>? results)
        {
            try
            {
                if (results == null)
                {
                    return Task.FromResult<DateTime?>(null);
                }

                DateTime? maxTime = null;
                foreach (var r in results)
                {
                    var t = GetMaxEventTime(r);
                    if (t.HasValue)
                    {
                        if (!maxTime.HasValue || t.Value > maxTime.Value)
                        {
                            maxTime = t.Value;
                        }
                    }

                    ProcessQueryResult(r);
                }

                return Task.FromResult<DateTime?>(maxTime);
            }
            catch (Exception ex)
            {
                Logger.Log("EventSubscription: Result processing error - " + ex.Message, LogType.Error);
                return Task.FromResult<DateTime?>(null);
            }
        }
#nullable disable

        /// <summary>
        /// Moves the next window start 1 ms past the newest event, or to the window end when there
        /// were none. With window T to T+10 s and the newest event at T+3.2 s, the next start is
        /// T+3.201 s, so the rest of that window is read again next cycle.
        /// </summary>
        private void UpdateLastQueryTime(PollingState state, DateTime? latestEventTime, DateTime endTime)
        {
            if (latestEventTime.HasValue)
            {
                state.UpdateLastQueryTime(latestEventTime.Value.AddMilliseconds(1));
            }
            else
            {
                state.UpdateLastQueryTime(endTime);
            }
        }

        /// <summary>
        /// Asks the PollingState whether to go on; a false answer ends the loop.
        /// </summary>
        private bool ShouldStopPolling(EventFilterConfig config, PollingState state)
        {
            if (!state.ShouldContinuePolling())
            {
                Logger.Log("EventSubscription: Reached end time for fixed interval, stopping",
                    LogType.Default);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops polling; repeated calls are harmless because Stop handles an already-cleared token
        /// source.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
