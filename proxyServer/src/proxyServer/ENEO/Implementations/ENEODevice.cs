/*
 * Wraps the ENEO native SDK for one device connection. Initialize starts the SDK once per process.
 * ConnectDevice logs in with two native callbacks and blocks until the connection callback reports
 * a final status. GetDeviceInfo then polls the stored callback payload for channel data and
 * reduces it to a small JSON list. Alarm callbacks are parsed into per-channel alarm names and
 * raised through the static AlarmTriggered event after passing a per-channel sliding-window gate.
 * The SDK flag, connection wait handle and result, last callback payload, subscription switch and
 * flow-control table are static and shared by every instance, so disconnecting or disposing one
 * instance uninitializes the SDK for all of them.
 */
using ENEOSDKImports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDKWrapperJsonValue;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;


namespace proxyServer.ENEO.Implementations
{
    public class ENEODevice : proxyServer.ENEO.Interfaces.IENEODevice
    {
        /// <summary>
        /// Static events, so subscribers receive notifications from every instance; the IntPtr
        /// argument is the user parameter the callback received.
        /// </summary>
        public static event Action<IntPtr, bool> ConnectionStatusChanged;
        public static event Action<IntPtr, int, string> AlarmTriggered;
        /// <summary>
        /// Shared by all instances and guarded by _initializationLock for writes in Initialize and
        /// Cleanup; it lets the SDK init call run once until something uninitializes it.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static readonly object _initializationLock = new object();
        /// <summary>
        /// Guards the connection result fields and _lastConnectionCallbackParam, which the native
        /// connection callback writes and ConnectDevice and GetDeviceInfo read.
        /// </summary>
        private static readonly object _connectionLock = new object();
        /// <summary>
        /// Starts unsignalled; ConnectDevice resets it before each login and the connection
        /// callback sets it once a final status arrives.
        /// </summary>
        private static readonly ManualResetEventSlim _connectionWaitHandle = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by the latest ConnectDevice call and read by the alarm callback, so it applies to
        /// every instance at once.
        /// </summary>
        private static volatile bool _eventSubscriptions = false;
        private static volatile bool _connectionCompleted = false;
        private static volatile bool _connectionSuccessful = false;
        private static string _lastDeviceInfoHandle = null;
        private static string _parsedDeviceInfoCache = null;

        /// <summary>
        /// Native device handle created by se_create_device; IntPtr.Zero means this instance
        /// currently holds no device.
        /// </summary>
        private nint _deviceId;
        /// <summary>
        /// The callback delegates are held in instance fields so that objects referenced from this
        /// instance stay alive while native code may still invoke them.
        /// </summary>
        private readonly connction_callback _connectionCallback;
        private readonly alarm_callback _alarmCallback;
        /// <summary>
        /// Per-instance timer that clears the shared flow-control table every 30 seconds.
        /// </summary>
        private readonly Timer _cleanupTimer;
        private volatile bool _disposed;

        // Channel-based flow control
        private static readonly ConcurrentDictionary<int, ChannelFlowControl> _channelFlowControls = new ConcurrentDictionary<int, ChannelFlowControl>();

        // Channel-based flow control class
        private sealed class ChannelFlowControl : IDisposable
        {
            /// <summary>
            /// Tracks, for one channel, the timestamps of allowed events inside the last
            /// EventWindowSeconds and an optional suppression deadline; every access to this state
            /// happens under _lock except the lock-free IsSuppressed and CurrentEventCount reads.
            /// </summary>
            private readonly CircularBuffer<DateTime> _eventTimestamps;
            private volatile bool _disposed;
            /// <summary>
            /// DateTime.MinValue means no suppression has been set yet.
            /// </summary>
            private DateTime _suppressedUntilUtc = DateTime.MinValue;
            private readonly object _lock = new object();

            public ChannelFlowControl()
            {
                // Capacity is fixed at twice the threshold that applies at construction. Because
                // events are only enqueued while the count is below the threshold, the buffer only
                // wraps if EventThreshold is later raised above that capacity.
                _eventTimestamps = new CircularBuffer<DateTime>(EventThreshold * 2);
            }

            /// <summary>
            /// Returns true and records the event when the channel is under its limit. With a
            /// threshold of 20 and a 60 second window, for example, the first 20 events are allowed
            /// and the 21st is refused. On that first refusal, suppression begins and lasts 60
            /// seconds.
            /// </summary>
            public bool ShouldAllowEvent()
            {
                // Checked before and again inside the lock so that a concurrent Dispose, which
                // sets the flag before locking, causes the call to refuse instead of touching a
                // cleared buffer.
                if (_disposed)
                    return false;

                var nowUtc = DateTime.UtcNow;
                lock (_lock)
                {
                    if (_disposed)
                        return false;

                    // Clean up old events outside the window
                    var cutoff = nowUtc.AddSeconds(-EventWindowSeconds);
                    // Timestamps are enqueued in time order, so removal from the head can stop at
                    // the first timestamp that is still inside the window.
                    while (_eventTimestamps.Count > 0 && _eventTimestamps.Peek() < cutoff)
                    {
                        _eventTimestamps.Dequeue();
                    }

                    // Check if currently suppressed
                    if (nowUtc < _suppressedUntilUtc)
                    {
                        // Refused events are not recorded, so they do not extend the window.
                        return false;
                    }

                    // Check if threshold exceeded
                    if (_eventTimestamps.Count >= EventThreshold)
                    {
                        // The deadline is only set while it is still MinValue. After the first
                        // suppression has expired, later refusals happen only while the window
                        // holds threshold events, unless ResetSuppression clears the deadline.
                        if (_suppressedUntilUtc == DateTime.MinValue)
                        {
                            _suppressedUntilUtc = nowUtc.AddSeconds(EventWindowSeconds);
                        }
                        return false;
                    }

                    _eventTimestamps.Enqueue(nowUtc);
                    return true;
                }
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                // The flag is raised before the lock is taken so that ShouldAllowEvent callers
                // already waiting on the lock see it on their second check.
                _disposed = true;
                lock (_lock)
                {
                    _eventTimestamps?.Clear();
                }
            }

            /// <summary>
            /// Read without the lock, so a monitoring value can be momentarily stale.
            /// </summary>
            public bool IsSuppressed => DateTime.UtcNow < _suppressedUntilUtc;
            public int CurrentEventCount => _eventTimestamps?.Count ?? 0;

            public void ResetSuppression()
            {
                lock (_lock)
                {
                    // Clears only the deadline; timestamps already in the window still count
                    // against the threshold.
                    _suppressedUntilUtc = DateTime.MinValue;
                }
            }
        }

        public ENEODevice()
        {
            // Both callbacks are static methods, so all instances report into the same shared
            // state.
            _connectionCallback = ConnectionCallbackFunction;
            _alarmCallback = AlarmCallbackFunction;
            // The first run happens after 30 seconds and the timer then repeats every 30 seconds.
            _cleanupTimer = new Timer(CleanupExpiredFlowControls, null, 30000, 30000);
        }

        /// <summary>
        /// Sets the event flow control parameters globally
        /// </summary>
        public static void SetEventFlowControl(int windowSeconds, int threshold)
        {
            // A value of zero or less is ignored and the current setting is kept. Existing
            // channels read the new values on their next event but keep their buffer capacity.
            if (windowSeconds > 0)
                EventWindowSeconds = windowSeconds;
            if (threshold > 0)
                EventThreshold = threshold;
        }

        /// <summary>
        /// Gets flow control statistics for monitoring
        /// </summary>
        public static string GetFlowControlStats()
        {
            // Counts are taken by enumerating the ConcurrentDictionary while callbacks may still
            // be adding entries, so they describe one moment and may not sum exactly to
            // channelCount.
            try
            {
                return JsonConvert.SerializeObject(new
                {
                    channelCount = _channelFlowControls.Count,
                    activeChannels = _channelFlowControls.Count(kvp => kvp.Value != null && !kvp.Value.IsSuppressed),
                    suppressedChannels = _channelFlowControls.Count(kvp => kvp.Value != null && kvp.Value.IsSuppressed),
                    windowSeconds = EventWindowSeconds,
                    threshold = EventThreshold,
                    timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Failures are returned as a JSON object with an error field instead of being
                // thrown.
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Resets suppression for a specific channel
        /// </summary>
        public static bool ResetChannelSuppression(int channel)
        {
            // Returns false when the channel has no flow-control entry yet, including right after
            // a cleanup pass has emptied the table.
            try
            {
                if (_channelFlowControls.TryGetValue(channel, out var flowControl) && flowControl != null)
                {
                    flowControl.ResetSuppression();
                    Logger.Log($"Suppression reset for channel {channel}", LogType.Default);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error resetting suppression for channel {channel}: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public static int EventWindowSeconds { get; set; } = 60;
        public static int EventThreshold { get; set; } = 20;

        /// <summary>
        /// Cleans up expired flow control states
        /// </summary>
        private static void CleanupExpiredFlowControls(object state)
        {
            // Disposes and removes every entry regardless of age. Each channel's window and
            // suppression therefore last at most about 30 seconds before the next event creates a
            // fresh entry. An event that grabbed an entry just before disposal is refused.
            try
            {
                foreach (var kvp in _channelFlowControls.Where(kvp => kvp.Value != null).ToArray())
                {
                    try
                    {
                        if (kvp.Value != null)
                        {
                            kvp.Value.Dispose();
                            _channelFlowControls.TryRemove(kvp.Key, out _);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Uses double-checked locking on a static flag, so concurrent callers from any instance
        /// trigger se_sdk_wrapper_init at most once until Cleanup or DisconnectDevice clears the
        /// flag.
        /// </summary>
        public bool Initialize()
        {
            if (_isInitialized)
            {
                return true;
            }

            lock (_initializationLock)
            {
                if (_isInitialized)
                    return true;

                try
                {
                    var result = NativeMethods.se_sdk_wrapper_init("{}");
                    Logger.Log($"Initialize ENEO SDK: {result}", LogType.Default);
                    if (result != se_error_code.SE_ERROR_CODE_SUCCESS)
                    {
                        Logger.Log($"Failed to initialize ENEO SDK: {result}", LogType.Error);
                        // This throw is caught a few lines below, so callers see a false return,
                        // not an exception.
                        throw new Exception($"Failed to initialize SDK. Error code: {result}");
                    }
                    _isInitialized = true;
                    Logger.Log("SDK initialized successfully", LogType.Default);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log("Failed to initialize ENEO SDK: " + ex.Message, LogType.Error);
                    Cleanup();
                    return false;
                }
            }
        }

        /// <summary>
        /// Logs out and destroys this instance's device, then uninitializes the SDK for the whole
        /// process. The flag is cleared in finally even when a native call throws, so a later
        /// Initialize can run again.
        /// </summary>
        public void Cleanup()
        {
            if (!_isInitialized)
                return;

            lock (_initializationLock)
            {
                if (!_isInitialized)
                    return;

                try
                {
                    if (_deviceId != IntPtr.Zero)
                    {
                        var logoutResult = NativeMethods.se_device_logout(_deviceId);
                        Logger.Log($"Device logout result: {logoutResult}", LogType.Default);

                        var destroyResult = NativeMethods.se_destroy_device(_deviceId);
                        Logger.Log($"Destroy device result: {destroyResult}", LogType.Default);
                        _deviceId = IntPtr.Zero;
                    }

                    var uninitResult = NativeMethods.se_sdk_wrapper_uninit("{}");
                    Logger.Log($"SDK uninit result: {uninitResult}", LogType.Default);
                }
                catch (Exception ex)
                {
                    Logger.Log("Error during SDK cleanup: " + ex.Message, LogType.Error);
                }
                finally
                {
                    _isInitialized = false;
                }
            }
        }

        /// <summary>
        /// Returns the native device handle only after the connection callback has reported
        /// success, and throws on bad arguments, a login error code, a 30 second wait timeout or a
        /// failure reported by the callback.
        /// </summary>
        public nint ConnectDevice(string ip, string port, string username, string password, bool eventSubscriptions)
        {
            // Validate required parameters
            if (string.IsNullOrEmpty(ip))
            {
                // Validation of the IP address happens before any native call, so bad input leaves
                // the existing connection untouched.
                throw new ArgumentException("IP address cannot be null or empty");
            }

            // Parse port with fallback to default 80
            int devicePort = 80;
            // An empty port uses 80. An unparsable or out-of-range value such as "abc" or "70000"
            // is logged and also falls back to 80.
            if (!string.IsNullOrEmpty(port))
            {
                if (!int.TryParse(port, out devicePort) || devicePort <= 0 || devicePort > 65535)
                {
                    Logger.Log($"Invalid port number '{port}', using default port 80", LogType.Default);
                    devicePort = 80;
                }
            }

            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Username cannot be null or empty");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Password cannot be null or empty");
            }

            _eventSubscriptions = eventSubscriptions;
            Logger.Log($"ConnectDevice parameters: IP={ip}, Port={devicePort}, Username={username}", LogType.Default);

            // A previous device held by this instance is logged out and destroyed first, so each
            // instance owns at most one native device.
            if (_deviceId != IntPtr.Zero)
            {
                NativeMethods.se_device_logout(_deviceId);
                NativeMethods.se_destroy_device(_deviceId);
                _deviceId = IntPtr.Zero;
            }

            // Reset connection state for this attempt
            lock (_connectionLock)
            {
                // Resetting the shared result before login keeps a signal or payload from an
                // earlier attempt from satisfying the wait below.
                _connectionCompleted = false;
                _connectionSuccessful = false;
                _lastConnectionCallbackParam = null;
                _connectionWaitHandle.Reset();
            }

            _deviceId = NativeMethods.se_create_device();
            Logger.Log($"Device ID after create_device: {_deviceId}", LogType.Default);

            var login_info = new device_login_json
            {
                ip_or_id = ip,
                media_port = devicePort,
                user = username,
                password = password,
                ddns_id_server_addr = "",
                p2p_type = "tutk",
                oem_type = "default"
            };

            string login_info_str = JsonConvert.SerializeObject(login_info);

            // The device handle is also passed as the last argument, the user parameter; the
            // callbacks forward their userParam as the device identity in the events they raise.
            var result = NativeMethods.se_device_login(
                _deviceId,
                login_info_str,
                _connectionCallback,
                _alarmCallback,
                _deviceId
            );
            Logger.Log($"Device login result: {result}", LogType.Default);

            if (result != se_error_code.SE_ERROR_CODE_SUCCESS)
            {
                throw new Exception($"Failed to connect to device. Error code: {result}");
            }

            // Wait for connection callback to complete
            if (!_connectionWaitHandle.Wait(TimeSpan.FromSeconds(30)))
            {
                // The wait itself is 30 seconds.
                Logger.Log("Connection timeout - no callback received within 20 seconds", LogType.Error);
                throw new TimeoutException("Connection timeout - device did not respond");
            }

            // Check if connection was successful
            lock (_connectionLock)
            {
                // The wait handle is also set for failures, so the result flag decides between
                // success and failure.
                if (!_connectionSuccessful)
                {
                    Logger.Log("Connection failed - callback indicated failure", LogType.Error);
                    throw new Exception("Connection failed - device rejected connection");
                }
            }

            Logger.Log($"Device connected successfully: {_deviceId}", LogType.Default);

            return _deviceId;
        }

        /// <summary>
        /// Only checks that the handle is non-zero; id is used only for logging. The channel data
        /// comes from the shared connection payload, not from a query made with the handle.
        /// </summary>
        public string GetDeviceInfo(nint deviceHandle, string id)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Invalid device handle");
            }

            Logger.Log("Getting device info for handle: " + id, LogType.Default);

            // Wait for device info to be available from connection callback
            const int timeoutMs = 30000;
            // The payload is checked up to 30 times, once per second, before the method gives up
            // and returns {"data":[]}.
            const int checkIntervalMs = 1000;
            int elapsed = 0;

            while (elapsed < timeoutMs)
            {
                lock (_connectionLock)
                {
                    // Only a payload whose info.channel_info is non-empty is accepted; payloads
                    // without it, including those from intermediate statuses, are left in place
                    // and checked again.
                    if (!string.IsNullOrEmpty(_lastConnectionCallbackParam))
                    {
                        try
                        {
                            var jsonObj = JObject.Parse(_lastConnectionCallbackParam);
                            var channelInfo = jsonObj["info"]?["channel_info"]?.ToString();
                            if (!string.IsNullOrEmpty(channelInfo))
                            {
                                Logger.Log("Device info available, parsing channels", LogType.Default);
                                // Consuming the payload makes a second call wait for a new
                                // connection callback instead of returning the same data again.
                                _lastConnectionCallbackParam = null;

                                return ParseDeviceInfo(channelInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error checking device info: " + ex.Message, LogType.Default);
                        }
                    }
                }

                // The sleep happens outside the lock so the connection callback can store a new
                // payload in the meantime.
                Thread.Sleep(checkIntervalMs);
                elapsed += checkIntervalMs;
                Logger.Log($"Waiting for device info... ({elapsed}ms/{timeoutMs}ms)", LogType.Default);
            }

            Logger.Log("Device info not available after timeout", LogType.Error);
            return JsonConvert.SerializeObject(new DeviceInfoResponse { data = new List<SimplifiedChannel>() });
        }

        /// <summary>
        /// Latest raw payload from the connection callback, written for every status including
        /// intermediate ones, and cleared by ConnectDevice and by a successful GetDeviceInfo.
        /// </summary>
        private static string _lastConnectionCallbackParam;
        /// <summary>
        /// Fixed-capacity FIFO queue. It is not synchronized itself, so ChannelFlowControl calls it
        /// only under its own lock apart from the Count read.
        /// </summary>
        private sealed class CircularBuffer<T>
        {
            private readonly T[] _buffer;
            private int _head;
            private int _tail;
            private int _count;
            private readonly int _capacity;

            public CircularBuffer(int capacity)
            {
                _capacity = capacity;
                _buffer = new T[capacity];
                _head = 0;
                _tail = 0;
                _count = 0;
            }

            public int Count => _count;

            public void Enqueue(T item)
            {
                if (_count == _capacity)
                {
                    // Buffer is full, overwrite the oldest item
                    _buffer[_tail] = item;
                    // Overwriting advances both head and tail. With capacity 3 holding A,B,C (head
                    // 0, tail 0), enqueuing D writes slot 0 and moves both indices to 1, so the
                    // order becomes B,C,D.
                    _tail = (_tail + 1) % _capacity;
                    _head = (_head + 1) % _capacity;
                }
                else
                {
                    _buffer[_tail] = item;
                    _tail = (_tail + 1) % _capacity;
                    _count++;
                }
            }

            /// <summary>
            /// Throws when empty; ShouldAllowEvent checks Count first so this does not occur there.
            /// </summary>
            public T Dequeue()
            {
                if (_count == 0)
                    throw new InvalidOperationException("Buffer is empty");

                var item = _buffer[_head];
                _head = (_head + 1) % _capacity;
                _count--;
                return item;
            }

            public T Peek()
            {
                if (_count == 0)
                    throw new InvalidOperationException("Buffer is empty");

                return _buffer[_head];
            }

            public void Clear()
            {
                _head = 0;
                _tail = 0;
                _count = 0;
                // The array is zeroed as well as the indices, so stale items are not kept
                // referenced.
                Array.Clear(_buffer, 0, _buffer.Length);
            }
        }
        /// <summary>
        /// Works on this instance's _deviceId and ignores the deviceHandle argument. It also
        /// uninitializes the SDK process-wide and clears _isInitialized without taking the
        /// initialization lock, so every instance needs Initialize again afterwards. Errors are
        /// logged, not thrown.
        /// </summary>
        public void DisconnectDevice(nint deviceHandle)
        {
            try
            {
                if (_deviceId != IntPtr.Zero)
                {
                    var logoutResult = NativeMethods.se_device_logout(_deviceId);
                    Logger.Log($"Device logout result: {logoutResult}", LogType.Default);

                    var destroyResult = NativeMethods.se_destroy_device(_deviceId);
                    Logger.Log($"Destroy device result: {destroyResult}", LogType.Default);
                    _deviceId = IntPtr.Zero;
                }

                var uninitResult = NativeMethods.se_sdk_wrapper_uninit("{}");
                _isInitialized = false;
                Logger.Log($"SDK uninit result: {uninitResult}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log("Error during device disconnect: " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// Channels outside 0 to 63 are always refused. A flow-control entry is created lazily on a
        /// channel's first event and recreated after each cleanup pass.
        /// </summary>
        private static bool ShouldSendWithFlowGate(int channel)
        {
            if (channel < 0 || channel >= 64)
                return false;

            var flowControl = _channelFlowControls.GetOrAdd(channel, _ => new ChannelFlowControl());
            return flowControl.ShouldAllowEvent();
        }

        /// <summary>
        /// Returns immediately when the latest ConnectDevice disabled subscriptions. Only
        /// "SESDKAlarmStatus" is processed, and all exceptions are caught so none propagate back
        /// into the native caller.
        /// </summary>
        private static void AlarmCallbackFunction(string alarmType, string param, nint userParam)
        {
            if (!_eventSubscriptions)
            {
                return;
            }

            try
            {
                Logger.Log($"Event received: {alarmType} for device {userParam}, param length: {param?.Length ?? 0}", LogType.Default);

                if (alarmType == "SESDKAlarmStatus")
                {
                    ProcessAlarmStatus(param, userParam);
                }
                else
                {
                    Logger.Log($"Unknown event type received: {alarmType}", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in alarm callback: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Treats the array index as the channel number and reports "offline" for each entry whose
        /// online value is 0. A missing value becomes -1 and is ignored. A non-numeric value throws
        /// and ends processing of the remaining entries through the catch below.
        /// </summary>
        private static void ProcessChannelStatusAlarm(string param, nint userParam)
        {
            if (string.IsNullOrWhiteSpace(param))
                return;

            try
            {
                var jsonArray = JArray.Parse(param);
                if (jsonArray == null || jsonArray.Count == 0)
                    return;

                int eventsProcessed = 0;
                int eventsAllowed = 0;
                int eventsBlocked = 0;

                // Process each channel status
                for (int i = 0; i < jsonArray.Count; i++)
                {
                    var channelStatus = jsonArray[i];
                    if (channelStatus == null) continue;

                    var online = channelStatus["online"]?.ToObject<int>() ?? -1;
                    if (online == 0) // Device offline
                    {
                        int channel = i;
                        eventsProcessed++;

                        if (ShouldSendWithFlowGate(channel))
                        {
                            eventsAllowed++;
                            Logger.Log($"Offline alarm detected: channel={channel}", LogType.Default);
                            AlarmTriggered?.Invoke(userParam, channel, "offline");
                        }
                        else
                        {
                            eventsBlocked++;
                            Logger.Log($"Offline alarm blocked by flow control: channel={channel}", LogType.Default);
                        }
                    }
                }

                if (eventsProcessed > 0)
                {
                    Logger.Log($"Channel status alarm processed: {eventsProcessed} events, {eventsAllowed} allowed, {eventsBlocked} blocked", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error processing channel status alarm: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Accepts two payload shapes: a top-level array of per-channel dictionaries, or an object
        /// whose alarm_list property holds that array. Anything else, or a null result, is logged
        /// with at most its first 100 characters. Values that are not integers make deserialization
        /// throw, which is logged as an error.
        /// </summary>
        private static void ProcessAlarmStatus(string param, nint userParam)
        {
            if (string.IsNullOrWhiteSpace(param))
                return;

            try
            {
                // Try to parse as JSON array first
                string trimmedParam = param.Trim();
                // Only the first non-blank character is used to choose the parsing path; the
                // untrimmed string is what gets deserialized.
                if (trimmedParam.StartsWith("["))
                {
                    var dictArray = JsonConvert.DeserializeObject<List<Dictionary<string, int>>>(param);
                    if (dictArray != null)
                    {
                        ProcessAlarmList(dictArray, userParam);
                        return;
                    }
                }
                else if (trimmedParam.StartsWith("{"))
                {
                    // Try to parse as object with alarm_list property
                    var jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
                    if (jsonObj != null && jsonObj.ContainsKey("alarm_list"))
                    {
                        // Newtonsoft stores the nested array as a JSON token inside the object
                        // dictionary, so it is turned back into text and deserialized again into
                        // the typed list.
                        var alarmList = JsonConvert.DeserializeObject<List<Dictionary<string, int>>>(jsonObj["alarm_list"].ToString());
                        if (alarmList != null)
                        {
                            ProcessAlarmList(alarmList, userParam);
                            return;
                        }
                    }
                }

                Logger.Log($"Unable to parse alarm status parameter: {param.Substring(0, Math.Min(100, param.Length))}...", LogType.Error);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error processing alarm status: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// The list index is the channel number, and each key whose value is 1 counts as one active
        /// alarm. For [{"motion":1,"io":1},{"motion":0}], channel 0 raises two events and channel 1
        /// none. Each alarm passes the gate separately, so one channel with several active alarms
        /// uses several slots of its window.
        /// </summary>
        private static void ProcessAlarmList(List<Dictionary<string, int>> alarmArray, nint userParam)
        {
            if (alarmArray == null)
                return;

            int eventsProcessed = 0;
            int eventsAllowed = 0;
            int eventsBlocked = 0;

            for (int channel = 0; channel < alarmArray.Count; channel++)
            {
                var channelAlarms = alarmArray[channel];
                if (channelAlarms != null)
                {
                    // ToList takes a snapshot of the matching entries before any event handlers
                    // run.
                    foreach (var alarm in channelAlarms.Where(kv => kv.Value == 1).ToList())
                    {
                        eventsProcessed++;

                        if (ShouldSendWithFlowGate(channel))
                        {
                            eventsAllowed++;
                            Logger.Log($"Alarm detected: channel={channel}, type={alarm.Key}, value={alarm.Value}", LogType.Default);
                            AlarmTriggered?.Invoke(userParam, channel, alarm.Key);
                        }
                        else
                        {
                            eventsBlocked++;
                            Logger.Log($"Alarm blocked by flow control: channel={channel}, type={alarm.Key}, value={alarm.Value}", LogType.Default);
                        }
                    }
                }
            }

            if (eventsProcessed > 0)
            {
                Logger.Log($"Alarm status processed: {eventsProcessed} events, {eventsAllowed} allowed, {eventsBlocked} blocked", LogType.Default);
            }
        }

        /// <summary>
        /// Runs on the SDK's callback thread and holds _connectionLock for its whole body, so
        /// ConnectionStatusChanged handlers run while that lock is held.
        /// </summary>
        private static void ConnectionCallbackFunction(string param, nint userParam)
        {
            lock (_connectionLock)
            {
                // The payload is stored before parsing so GetDeviceInfo can read channel data even
                // from a payload this method cannot classify.
                _lastConnectionCallbackParam = param;

                try
                {
                    if (!string.IsNullOrEmpty(param))
                    {
                        var jsonObj = JObject.Parse(param);
                        var status = jsonObj["status"]?.ToString();
                        var gid = jsonObj["gid"];
                        var pid = jsonObj["pid"];
                        var info = jsonObj["info"];

                        Logger.Log($"Connection status: {status}, GID: {gid}, PID: {pid}", LogType.Default);

                        // Success conditions: "p2p mode", "success", or presence of info field
                        if (status == "p2p mode" || status == "success" || info != null)
                        {
                            // A payload carrying an info field counts as success whatever its
                            // status text.
                            _connectionSuccessful = true;
                            Logger.Log("Connection successful", LogType.Default);
                            ConnectionStatusChanged?.Invoke(userParam, true);
                        }
                        // Failure conditions: "close", "error", "failed" or other final statuses
                        else if (status == "close" || status == "error" || status == "failed")
                        {
                            _connectionSuccessful = false;
                            Logger.Log($"Connection failed: {status}", LogType.Error);
                            ConnectionStatusChanged?.Invoke(userParam, false);
                        } else if (status == "user or password error")
                        {
                            // This status ends the wait as a failure but raises no
                            // ConnectionStatusChanged event.
                            _connectionSuccessful = false;
                            _connectionWaitHandle.Set();
                        }
                        // For unknown statuses, treat as intermediate and wait for final result
                        else
                        {
                            // For example, {"status":"connecting"} without info lands here.
                            // ConnectDevice keeps waiting and the 30 second timeout applies if no
                            // final status follows.
                            Logger.Log($"Intermediate connection status: {status}", LogType.Default);
                            // Don't signal completion yet, wait for final status
                            return;
                        }
                    }
                    else
                    {
                        // An empty payload is a final failure and releases the waiting
                        // ConnectDevice.
                        _connectionSuccessful = false;
                        Logger.Log("Connection callback received empty param", LogType.Error);
                        ConnectionStatusChanged?.Invoke(userParam, false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error parsing connection callback: " + ex.Message, LogType.Error);
                    // A payload that fails to parse is also treated as a final failure, so the
                    // waiter is released instead of timing out.
                    _connectionSuccessful = false;
                    ConnectionStatusChanged?.Invoke(userParam, false);
                }

                _connectionCompleted = true;
                _connectionWaitHandle.Set();
            }
        }

        /// <summary>
        /// Reads data.channel_param.items and keeps only items whose channel looks like "CH"
        /// followed by a number. That number is converted from 1-based to 0-based. For example,
        /// {"channel":"CH3","connect_status":"Online","channel_name":"Door"} becomes
        /// {"chn":2,"status":4098,"name":"Door"}. Any parse failure yields {"data":[]}.
        /// </summary>
        private string ParseDeviceInfo(string channelInfoJson)
        {
            try
            {
                var jsonObj = JObject.Parse(channelInfoJson);
                var items = jsonObj["data"]?["channel_param"]?["items"] as JArray;

                var channels = new List<SimplifiedChannel>();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var channelStr = item["channel"]?.ToString();
                        var connectStatus = item["connect_status"]?.ToString();
                        var channelName = item["channel_name"]?.ToString();
                        if (channelStr?.StartsWith("CH") == true && int.TryParse(channelStr.Substring(2), out var channel))
                        {
                            // Parse connection status: "Online" = 4098, "Offline" = 0
                            var status = connectStatus == "Online" ? 4098 : 0;

                            channels.Add(new SimplifiedChannel
                            {
                                chn = channel - 1,
                                status = status,
                                name = channelName
                            });
                        }
                    }
                }

                var simplifiedResponse = new DeviceInfoResponse { data = channels };
                string answer = JsonConvert.SerializeObject(simplifiedResponse);
                Logger.Log($"Parsed {channels.Count} channels", LogType.Default);

                return answer;
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to parse channel info: " + ex.Message, LogType.Error);
                return JsonConvert.SerializeObject(new DeviceInfoResponse { data = new List<SimplifiedChannel>() });
            }
        }

        /// <summary>
        /// A second call does nothing. The call stops this instance's timer and then disconnects,
        /// which also uninitializes the SDK for every instance; errors are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _cleanupTimer?.Dispose();
                DisconnectDevice(_deviceId);
            }
            catch { }
        }

        // Simplified device info response structures
        public class SimplifiedChannel
        {
            /// <summary>
            /// Serialized with these exact lowercase property names, giving
            /// {"data":[{"chn":..,"status":..,"name":..}]}.
            /// </summary>
            public int chn { get; set; }
            public int status { get; set; }
            public string name { get; set; }
        }

        public class DeviceInfoResponse
        {
            /// <summary>
            /// Empty, never null, when channel data is missing, times out or fails to parse.
            /// </summary>
            public List<SimplifiedChannel> data { get; set; }
        }
    }
}
