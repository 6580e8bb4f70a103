/*
 * Represents one connected device as a set of request settings, per-stream frame queues and
 * per-identifier status queues, with virtual operations that device-specific subclasses override.
 * The constructors read the settings and start a 10-second timer; once the last access is older
 * than the configured cutoff, that timer disconnects the device, releases allocated ports and ends
 * the process. Queue operations and AddQueue, RemoveQueue and EnqueueStatus call SetLastAccess,
 * which keeps that timer from firing the shutdown. When a stream queue overflows and no open
 * WebSocket reads it, a one-shot check stops the live stream and drops its queue 15 seconds later.
 * Every base operation returns an error JSON string, false or null until a subclass overrides it.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Specialized;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using proxyServer.models;
using System.Net.NetworkInformation;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;

namespace proxyServer
{
    public class Device: IDevice, IDisposable
    {
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler()
        {
            ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None || (sender.RequestUri != null && sender.RequestUri.IsLoopback),
            SslProtocols = System.Security.Authentication.SslProtocols.None // Let system pick max TLS (usually 1.2/1.3)
        });
        private const string DELETE_PORT_URL = "https://localhost:1880/deleteAllocatedPortByPort";

        // Configuration variables, varies with type of device
        protected int port;
        protected string deviceId = "";
        protected string deviceType = "";
        protected string deviceIP = "";
        protected string deviceCloudEndPoint = "";
        protected string authType = "";
        protected bool? windowsAuth = false;
        protected string bearerToken = "";
        protected string refreshToken = "";
        protected string deviceSDKPort = "";
        protected string deviceHttpPort = "";
        protected string tlsCertificate = "";
        protected string deviceRtspPort = "";
        public string deviceRtspUsername = "";
        public string deviceRtspPassword = "";
        protected bool? httpsEnabled = false;
        protected bool encryptionEnabled = false;
        protected string encryptionKey = "";
        protected string secretToken = "";
        protected string srNo = "";
        protected string apiKey = "";
        protected string deviceUser = "";
        protected string devicePassword = "";
        protected object connectionOptions = "";
        protected string eventFilterJson = "";
        protected string eventTimeRangeJson = "";
        protected bool eventsubscriptions = false;
        protected string eventPushUrl = "";
        protected string callbackUrl = "";
        /// <summary>
        /// Handle to the running process, set once when the device is created.
        /// </summary>
        public Process currentProcess = Process.GetCurrentProcess();
        /// <summary>
        /// Holds string frames read by GetFrame; entries are cast to string there, so only strings
        /// should be put in it.
        /// </summary>
        public Queue queue = new Queue();
        /// <summary>
        /// Maps a streaming identifier to its BaseQueue of FrameContents; Enqueue creates entries
        /// on demand, and RemoveQueue deletes them.
        /// </summary>
        public Hashtable streamingQueues = new Hashtable();
        /// <summary>
        /// Maps an identifier to a plain Queue of StatusContents, filled by EnqueueStatus and
        /// drained by DequeueStatus.
        /// </summary>
        public Hashtable statusQueues = new Hashtable();
        /// <summary>
        /// Marks identifiers that already have a pending 15-second receiver check, so each
        /// identifier gets only one check timer at a time.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, bool> queueStreamValidator = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        

        /// <summary>
        /// Time of the last recorded activity, compared against Config.CutoffTime by
        /// LastAccessCheck.
        /// </summary>
        private DateTime lastAccess;
        /// <summary>
        /// Fires LastAccessCheck every 10 seconds from construction until Dispose.
        /// </summary>
        private System.Timers.Timer timer;
        public string stringType = "";
        public int audioStreamSize { get; set; } = DeviceConfiguration.DEFAULT_AUDIO_STREAM_SIZE;
        /// <summary>
        /// Read by LastAccessCheck to decide whether Disconnect is needed before shutdown.
        /// </summary>
        public bool deviceConnectionState = false;
        public string timeZoneName = "";
        public string timeZoneOffsetHours = "";
        /// <summary>
        /// Builds the device from request parameters, trying alternate key names in a fixed order
        /// where clients differ.
        /// </summary>
        public Device(NameValueCollection collection)
        {
            // "identifier" wins over "uniqueId"; either may be absent, leaving deviceId null.
            deviceId = collection["identifier"];
            if (deviceId == null)
            {
                deviceId = collection["uniqueId"];
            }

            deviceType = collection["type"];
            if (deviceType == null)
            {
                deviceType = collection["deviceType"];
            }
            // Address lookup order is ipAddressOrHostName, then ipaddress, then address.
            deviceIP = collection["ipAddressOrHostName"];
            if (deviceIP == null)
            {
                deviceIP = collection["ipaddress"];
            }
            if (deviceIP == null)
            {
                deviceIP = collection["address"];
            }
            deviceCloudEndPoint = collection["cloudendpoint"];
            authType = collection["authtype"];
            // True only for a case-insensitive "true"; any other value or a missing key gives
            // false.
            windowsAuth = collection["isWindowsAuthLogin"] != null ? collection["isWindowsAuthLogin"].ToLower() == "true" ? true : false : false;
            bearerToken = collection["bearertoken"];
            refreshToken = collection["refreshtoken"];
            deviceSDKPort = collection["sdkport"];
            if (deviceSDKPort == null)
            {
                deviceSDKPort = collection["serverPort"];
            }
            deviceHttpPort = collection["httpport"];
            if (deviceHttpPort == null)
            {
                deviceHttpPort = collection["controlPort"];
            }

            // "https" takes precedence over "enableHTTPS"; with neither key, httpsEnabled keeps
            // its false default.
            if (collection["https"] != null)
            {
                httpsEnabled = collection["https"].ToLower() == "true" ? true : false;
            }
            else if (collection["enableHTTPS"] != null)
            {
                httpsEnabled = collection["enableHTTPS"].ToLower() == "true" ? true : false;
            }
            tlsCertificate = collection["tlscertificate"];
            deviceRtspPort = collection["RTSPPort"];
            if (deviceRtspPort == null)
            {
                deviceRtspPort = collection["rtspport"];
            }

            deviceRtspUsername = collection["rtspusername"];
            deviceRtspPassword = collection["rtsppassword"];
            if (collection["encryptionEnabled"] != null)
            {
                encryptionEnabled = collection["encryptionEnabled"].ToLower() == "true" ? true : false;
            }
            encryptionKey = collection["encryptionKey"];
            secretToken = collection["secretToken"];
            srNo = collection["srNo"];
            apiKey = collection["apiKey"];
            deviceUser = collection["userName"];
            if (deviceUser == null)
            {
                deviceUser = collection["username"];
            }
            if (deviceUser == null)
            {
                deviceUser = collection["user"];
            }
            devicePassword = collection["password"];
            // A missing stringType defaults to "0".
            stringType = collection["stringType"];
            if (stringType == null)
            {
                stringType = "0";
            }

            timeZoneName = collection["momentsTimeZoneCountryName"];
            // A missing timeZoneOffsetHour becomes "-1".
            timeZoneOffsetHours = collection["timeZoneOffsetHour"];
            if (timeZoneOffsetHours == null)
            {
                timeZoneOffsetHours = "-1";
            }
            // connectionoptions arrives as base64 with '.', '_' and '-' in place of '+', '/' and
            // '='; the three replacements restore standard base64 before decoding.
            string connectionOptionString = collection["connectionoptions"];
            if (connectionOptionString != null)
            {
                connectionOptionString = connectionOptionString.Replace('.', '+');
                connectionOptionString = connectionOptionString.Replace('_', '/');
                connectionOptionString = connectionOptionString.Replace('-', '=');

                // This decode sits outside the try, so malformed base64 throws out of the
                // constructor, while bad UTF-8 or JSON only sets connectionOptions to null.
                byte[] data = Convert.FromBase64String(connectionOptionString);
                try
                {
                    string decodedString = Encoding.UTF8.GetString(data);
                    // Deserializing to object yields a Json.NET JToken tree rather than a typed
                    // model.
                    connectionOptions = JsonConvert.DeserializeObject<object>(decodedString);
                }
                catch (Exception)
                {
                    connectionOptions = null;
                }
            }
            // The request can switch subscriptions on but not off: the value is OR-ed with
            // Config.EventSubscriptionEnabled, so a "false" leaves a configured true in place.
            eventsubscriptions = Config.EventSubscriptionEnabled;
            if (collection["eventsubscription"] != null)
            {
                eventsubscriptions = collection["eventsubscription"].ToLower() == "true" || eventsubscriptions;
            }
            // eventfilters is used unless blank, then eventlist; a missing value ends as an empty
            // string, never null.
            eventFilterJson = collection["eventfilters"];
            if (string.IsNullOrWhiteSpace(eventFilterJson))
            {
                eventFilterJson = collection["eventlist"];
            }

            if (eventFilterJson == null)
            {
                eventFilterJson = "";
            }
            // Same fallback for the time range: eventtimerange, then eventtime, then an empty
            // string.
            eventTimeRangeJson = collection["eventtimerange"];
            if (string.IsNullOrWhiteSpace(eventTimeRangeJson))
            {
                eventTimeRangeJson = collection["eventtime"];
            }

            if (eventTimeRangeJson == null)
            {
                eventTimeRangeJson = "";
            }

            eventPushUrl = collection["eventpush"];
            callbackUrl = SessionManager.callBackUrl;
            // Access is stamped before the timer starts so the first check measures from
            // construction.
            SetLastAccess();
            timer = new System.Timers.Timer();
            timer.Interval = 10 * 1000; //10 seconds
            timer.Elapsed += new System.Timers.ElapsedEventHandler(LastAccessCheck);
            timer.Enabled = true;
        }

        /// <summary>
        /// Minimal constructor that sets only identity, address, SDK port, credentials and callback
        /// URL; connectionOptions is kept as the raw string, not base64 decoded.
        /// </summary>
        public Device(string deviceId, string deviceIP, string devicePort, string deviceUser, string devicePassword, string connectionOptions)
        {
            this.deviceId = deviceId;
            this.deviceIP = deviceIP;
            this.deviceSDKPort = devicePort;
            this.deviceUser = deviceUser;
            this.devicePassword = devicePassword;
            // Stores the raw string in the object-typed field.
            this.connectionOptions = connectionOptions;
            callbackUrl = SessionManager.callBackUrl;
            SetLastAccess();
            timer = new System.Timers.Timer();
            timer.Interval = 10 * 1000; //10 seconds
            timer.Elapsed += new System.Timers.ElapsedEventHandler(LastAccessCheck);
            timer.Enabled = true;
        }

        private async Task DeletePortAsync(string port)
        {
            if (string.IsNullOrEmpty(port)) return;
            try
            {
                var jsonContent = JsonConvert.SerializeObject(new { port = port });
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(DELETE_PORT_URL, content);

                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Successfully deleted port {port} from allocation");
                }
                else
                {
                    Console.WriteLine($"Failed to delete port {port}. Status code: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting port {port}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs every 10 seconds on a timer thread; once idle time exceeds Config.CutoffTime
        /// seconds it tears the device down and exits the whole process.
        /// </summary>
        private async void LastAccessCheck(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Example: with CutoffTime 300 and the last access 301 seconds ago, TotalSeconds is
            // 301 and shutdown proceeds.
            TimeSpan ts = DateTime.Now.Subtract(lastAccess);
            if (ts.TotalSeconds > Config.CutoffTime)
            {
                // Locks the per-device object shared through SessionManager.deviceLocks so the
                // teardown does not overlap other code holding the same lock for this deviceId.
                lock (SessionManager.deviceLocks.GetOrAdd(deviceId, new object()))
                {
                    if (deviceConnectionState)
                    {
                        bool deviceDisconnectStatus = false;
                        Console.WriteLine("Disconnecting: {0}", deviceId);
                        // A subclass's Disconnect reports success through the ref flag; only then
                        // is the device marked disconnected and removed from
                        // SessionManager.instances.
                        Disconnect(ref deviceDisconnectStatus);
                        if (deviceDisconnectStatus)
                        {
                            SetLastAccess();
                            deviceConnectionState = false;
                            if (!SessionManager.instances.TryRemove(deviceId, out Device removedInstance))
                            {
                                Console.WriteLine("ERROR: failed removing device from collection, device expected to be present, but not found");
                            }
                        }
                        // Dispose runs whenever the device was connected, even if disconnect
                        // failed, stopping this timer.
                        Dispose();
                    }
                }

                // Port release and exit happen after the lock is released and run whether or not
                // the device was connected.
                await BaseServer.DeleteAllocatedPortsAsync();
                // Exit code 0 ends the whole process, so this device's idle timeout stops every
                // session hosted in it.
                Environment.Exit(0);
            }
        }

        public bool QueuePush(string identifier, FrameContents fc)
        {
            // NOT IMPLEMENTED
            return true;
        }

        /// <summary>
        /// Returns -1 when the frame queue is null, to tell that apart from an empty queue.
        /// </summary>
        public int GetQueueCount()
        {
            if (queue != null)
            {
                return queue.Count;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Empties the string frame queue used by GetFrame; the per-stream queues are untouched.
        /// </summary>
        public void ClearQueue()
        {
            queue.Clear();
        }
        public enum capability
        {
            LIVE_PTZ,
            LIVE_PRESET,
            LIVE_START,
            LIVE_PLAY,
            LIVE_PAUSE,
            LIVE_STOP,
            LIVE_PROFILE_CHANGE,
            LIVE_RECTANGLE_PTZ,
            LIVE_CENTER_PTZ,
            PLAYBACK_START,
            PLAYBACK_STOP,
            PLAYBACK_PAUSE,
            PLAYBACK_PLAY,
            PLAYBACK_STEP_REVERSE,
            PLAYBACK_STEP_FORWARD,
            PLAYBACK_REVERSE,
            PLAYBACK_FORWARD,
            PLAYBACK_GOTO,
            PLAYBACK_FAST_REVERSE,
            PLAYBACK_FAST_FORWARD,
            DEVICE_CONNECT,
            DEVICE_DISCONNECT,
            DEVICE_REBOOT,
            AUDIO_MIC_ON,
            AUDIO_MIC_OFF,
        }

        public enum configDetails
        {
            PRESET,
            SPEED,
            CAMERALIST,
            CAMERASTATE
        }

        /*
         * Common APIs interface
         */

        public virtual bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            // Base default reports failure; subclasses that support voice talk override it.
            return false;
        }

        /**** Start - Devices and Message Broker APIs ****/
        public virtual string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            // Subclasses override Connect to set status and return a JSON reply; this default
            // leaves status unchanged.
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Disconnect(ref bool status)
        {
            // LastAccessCheck calls this and acts only if status is set to true, so the base
            // version never causes the device to be removed.
            return ErrorResponse("Not Implemented", -1, "");
        }
        /**** End - Devices and Message Broker APIs ****/


        /**** Start - Live Related APIs ****/

        public virtual string LiveStream(string cameraIdentifier, bool flag, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = false)
        {
            // Also called with flag false by the receiver check to stop a stream that has no open
            // WebSocket.
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string LiveStream(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual FrameContents GetByteFrame()
        {
            return null;
        }
        public virtual bool SocketStatus(string streamingID)
        {
            return false;
        }

        public virtual bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            return false;
        }

        public virtual bool LivePlayPause(string streamingID, bool isPause)
        {
            return false;
        }

        public virtual string ProfileChange(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string LiveControl(string liveId, string cameraIdentifier, int flag, string options)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string LiveControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        /**** End - Live Related APIs ****/


        /**** Start - Playback Related APIs ****/
        public virtual string Playback(string cameraIdentifier, string startTime, string endTime)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Playback(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string PlaybackControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        /**** End - Playback Related APIs ****/


        /**** Start - PTZ Related APIs ****/
        public virtual string ptzControl(string cameraId, string preset)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ptzControl(string cameraIdentifier, string action, double momemtSpeed)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ptzControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        /**** End - PTZ Related APIs ****/

        /**** Start - Clips Related APIs ****/
        public virtual string ClipList(string identifier, string camid, string startTime, string endTime)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ClipList(string cameraIdentifier, string startTime, string endTime)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ClipList(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string ClipDownload(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        /**** End - Clips Related APIs ****/

        //Audio Related APIs
        public virtual string AudioAnnoucementControl(string cameraIdentifier, bool state)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioAnnoucementControl(string cameraId, bool state, string connectionType)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioAnnoucementControl(string deviceSerial, int channelNo, bool state)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioAnnoucementControl(string cameraId, bool state, string connectionType, bool isCloudOnly)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioAnnoucementControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioPlayControl(string cameraIdentifier, bool state, string filePath)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string AudioPlayControl(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        //Health Status
        public virtual string Health(int healthLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Health(bool pullHealth)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Health(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        //Device and Server, Manufac Capability
        public virtual string Capability(int capabilityLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Capability(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        //Device and Server, Manufac Capability
        public virtual string Status(int statusLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Status(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        // Get Quad Video
        public virtual string QuadPic(string quadIdentifiers)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string QuadPic(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string QuadPic(int cameraIndex, int snapCounts)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        //Video Snapshot
        public virtual string Snapshot(string cameraIdentifier, string time = "", string uniqueIdFromExternalSensor = "")
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Snapshot(string cameraIdentifier, string time = "")
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Snapshot(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string GetConfig(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Arming(int flag, bool state = true)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Arming(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Relay(string relayId, int flag, bool state = true)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        public virtual string Relay(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        //Execution Commands
        public virtual string Execute(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        //Restart Device
        public virtual string rebootDevice(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }

        //Version of dependent VMS
        public virtual string Version(NameValueCollection queryString)
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        public virtual string Version()
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
        //GetDeviceInfo
        public virtual string GetDeviceInfo() {
            return ErrorResponse("Not Implemented", -1, "");
        }

        /// <summary>
        /// Stamps the current local time; callers use it to push back the idle shutdown in
        /// LastAccessCheck.
        /// </summary>
        public bool SetLastAccess()
        {
            lastAccess = DateTime.Now;
            return true;
        }
        /// <summary>
        /// Standard dispose pattern: Dispose(true) releases the timer, and finalization is
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses override this to release their own resources and should call the base so the
        /// idle timer is stopped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Enabled = false;
                timer.Dispose();
            }
        }

        /// <summary>
        /// Returns the oldest string frame, or null when the queue is empty or null.
        /// </summary>
        public string GetFrame()
        {
            if (queue != null)
            {
                if (queue.Count > 0)
                {
                    return (string)queue.Dequeue();
                }
                return null;
            }
            else
            {
                return null;
            }
        }
        public bool GetDeviceConnectionState()
        {
            return deviceConnectionState;
        }
        /* Response object
         *      errorFlag   true/false
         *      errorCode   (Based on Device model response)
         *      response    (Based on Device model response)
         */
        internal string ErrorResponse(string response = "Not Implemented", int errorCode = -1, string DeviceId = "")
        {
            // Builds an error reply with errorFlag true, the given errorCode and response text,
            // then serializes it with Json.NET.
            dynamic replyText = new ExpandoObject();
            replyText.errorFlag = true;
            replyText.errorCode = errorCode;
            replyText.response = response;
            if (DeviceId != null || DeviceId != "")
            {
                replyText.DeviceID = DeviceId;
            }
            return JsonConvert.SerializeObject(replyText);
        }

        /* Response object
         *      errorFlag   true/false
         *      errorCode   (Based on Device model response)
         *      response    (Based on Device model response)
         */
        internal string SucccessResponse(string response = "Success", int errorCode = 0, string DeviceId = "")
        {
            // Same shape as ErrorResponse but with errorFlag false and a default errorCode of 0.
            dynamic replyText = new ExpandoObject();
            replyText.errorFlag = false;
            replyText.errorCode = errorCode;
            replyText.response = response;
            if (DeviceId != null || DeviceId != "")
            {
                replyText.DeviceID = DeviceId;
            }
            return JsonConvert.SerializeObject(replyText);
        }

        /* Response object
         *      errorFlag   true/false
         *      errorCode   (Based on Device model response)
         *      response    (Based on Device model response)
         */
        private string StandardJSONResponse(ExpandoObject response)
        {
            dynamic replyText = new ExpandoObject();
            replyText.errorFlag = false;
            replyText.errorCode = 0;
            replyText.response = response;
            return JsonConvert.SerializeObject(replyText);
        }

        /// <summary>
        /// Registers a stream queue; rejects a blank identifier and refuses to replace an existing
        /// queue, returning false in both cases.
        /// </summary>
        internal bool AddQueue(string identifier)
        {
            Logger.Log("AddQueue ==> " + identifier, LogType.Default);
            if (string.IsNullOrWhiteSpace(identifier))
            {
                Logger.Log("AddQueue failed: Identifier is null or empty.", LogType.Default);
                return false;
            }

            if (streamingQueues.ContainsKey(identifier))
            {

                Logger.Log("AddQueue skipped: Identifier already exists ==> " + identifier, LogType.Default);
                return false;
            }
            // Queues created here keep BaseQueue's default OverflowLimit, unlike those created
            // implicitly by Enqueue.
            streamingQueues[identifier] = new BaseQueue(identifier);
            SetLastAccess();
            return true;
        }
        /// <summary>
        /// Sets per-stream limits; silently does nothing if the identifier has no queue yet, so
        /// call it after AddQueue or the first Enqueue.
        /// </summary>
        internal void SetEnqueueDequeueMaxLength(string identifier, int enqueueMaxQueueLength, int dequeueMaxQueueLength)
        {
            BaseQueue bq = (BaseQueue)streamingQueues[identifier];
            if (bq == null)
            {
                return;
            }
            bq.EnqueueMaxQueueLength = enqueueMaxQueueLength;
            bq.DequeueMaxQueueLength = dequeueMaxQueueLength;
            return;
        }
        /// <summary>
        /// Adds a frame to the stream's queue, creating the queue if needed, and trims it when it
        /// reaches the enqueue limit.
        /// </summary>
        internal bool Enqueue(string identifier, FrameContents fc)
        {
            if (identifier == null)
            {
                return false;
            }
            // Hashtable's indexer returns null for a missing key, which triggers the lazy creation
            // below.
            BaseQueue bq = (BaseQueue)streamingQueues[identifier];
            if (bq == null)
            {
                bq = new BaseQueue(identifier);
                bq.OverflowLimit = 50;
                streamingQueues[identifier] = bq;
            }
            bq.Enqueue(fc);
            bq.CalculateFPS(fc.frameReceiveTime);
            // The check comes after the enqueue. Example: with EnqueueMaxQueueLength 5, the fifth
            // frame makes Count 5, the oldest is dropped and Count returns to 4.
            if (bq.Count >= bq.EnqueueMaxQueueLength)
            {
                bq.LastQueueOverflowTime = DateTime.Now;
                bq.OverflowCounter++;
                // Drops the oldest frame and records the overflow time and count on the queue.
                bq.Dequeue();

                // A full queue suggests nobody is reading, so a check is scheduled for a stream
                // whose WebSocket is not open.
                ValidateActiveStreamingReceivers(identifier);
            }
            return true;
        }


        /// <summary>
        /// Starts a one-shot 15-second check when the stream's WebSocket entry is missing or not
        /// open, unless one is already pending for this identifier.
        /// </summary>
        private void ValidateActiveStreamingReceivers(string identifier) {
            //This will help to detect any qued message dequeue
            //We dont need to wait for Polling timeout (13 sec) to remove the
            //stream, if its is not prperly stopped
            // Check WebSocket state before continuing
            streaming s = SessionManager.WebSockets[identifier] as streaming;

            if (s == null || s.GetWebSocketState() != WebSocketSharp.WebSocketState.Open)
            {
                if (!queueStreamValidator.ContainsKey(identifier))
                {
                    var timer = new System.Timers.Timer();
                    timer.Interval = 15 * 1000; //15 seconds
                    timer.Elapsed += (sender, e) => ValidateActiveStreamingReceiversTimer_Elapsed(sender, e, identifier);
                    timer.AutoReset = false;
                    timer.Enabled = true;
                    // The marker is added after the timer starts;
                    // ValidateActiveStreamingReceiversTimer_Elapsed removes it in its finally
                    // block so later overflows can schedule a new check.
                    queueStreamValidator.TryAdd(identifier, true);
                }
            }
        }

        /// <summary>
        /// Re-checks the WebSocket after the delay; if it is still not open, the live stream is
        /// stopped and its queue removed.
        /// </summary>
        private void ValidateActiveStreamingReceiversTimer_Elapsed(Object source, System.Timers.ElapsedEventArgs e, string identifier)
        {
            try {
            bool connectedClient = false;
            if (SessionManager.WebSockets.ContainsKey(identifier))
            {
                streaming s = SessionManager.WebSockets[identifier] as streaming;
                if (s != null && s.GetWebSocketState() == WebSocketSharp.WebSocketState.Open)
                {
                    connectedClient = true;
                }
            }
            // A socket that opened during the 15 seconds counts as connected, so the stream is
            // kept.
            if (!connectedClient)
            {
                Console.WriteLine("ReceiverBase: Clearing Websocket {0} {1} ", identifier, DateTime.Now);
                // Stops the stream with flag false, using the identifier as both camera identifier
                // and streaming id, and ignores the returned reply.
                var res = LiveStream(identifier, false, identifier, 0, 0, StreamingMediaType.JPEG);
                RemoveQueue(identifier);
            }
            } catch (Exception ex)
            {
                Console.WriteLine("ReceiverBase: Clearing Websocket {0} Error: {1}", identifier, ex.Message);
            }
            finally
            {
                // Always clears the pending marker, even after an exception, so the identifier is
                // not blocked from future checks.
                if(queueStreamValidator != null)
                queueStreamValidator.TryRemove(identifier, out var dummy);
            }
        }

        

        /// <summary>
        /// Takes the next frame of a stream; fc is set to null on every false return.
        /// </summary>
        internal bool Dequeue(string identifier, ref FrameContents fc)
        {
            try
            {
                // Unknown or null identifiers fail without creating a queue, unlike Enqueue.
                if ( identifier == null || !streamingQueues.ContainsKey(identifier) )
                {
                    fc = null;
                    return false;
                }

                BaseQueue bq = (BaseQueue)streamingQueues[identifier];
                if (bq == null)
                {
                    fc = null;
                    return false;
                }
                int queueCount = bq.Count;
                if (queueCount == 0)
                {
                    fc = null;
                    return false;
                }
                else if (queueCount > bq.DequeueMaxQueueLength)
                {
                    // A backlog past DequeueMaxQueueLength is discarded whole rather than
                    // replayed, so the reader jumps to fresh frames on the next call.
                    bq.Clear();
                    fc = null;
                    return false;
                }
                else
                {
                    // Only one frame is removed per call, so the reader must call repeatedly to
                    // drain the queue.
                    var data = (FrameContents)bq.Dequeue();

                    // A frame counts only if it carries image data as base64 or a raw buffer; an
                    // empty frame is consumed and reported as false.
                    if (data != null && (data.base64Image != null || data.pBuf != null))
                    {
                        fc = data;
                        return true;
                    }

                    fc = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Dequeue issue: " + ex);
                fc = null;
                return false;

            }
        }
        /// <summary>
        /// Viewers of each live stream by streaming id: a second request for a camera that is
        /// already live shares its stream, so the stream stops only when its last viewer stops it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> liveStreamViewers = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>Counts the first viewer of a newly started live stream.</summary>
        internal void StartLiveStreamViewers(string streamId)
        {
            // Resets the count to 1 even if the stream id was already tracked.
            liveStreamViewers[streamId] = 1;
        }

        /// <summary>Counts one more viewer of a shared live stream.</summary>
        internal void ShareLiveStream(string streamId)
        {
            // An untracked stream is treated as already having one viewer. Example: no entry gives
            // 1 + 1 = 2; an entry of 2 becomes 3.
            liveStreamViewers[streamId] = (liveStreamViewers.TryGetValue(streamId, out int viewers) ? viewers : 1) + 1;
        }

        /// <summary>
        /// Takes one viewer off a live stream. Returns true while other viewers remain, so the
        /// caller keeps the stream running.
        /// </summary>
        internal bool ReleaseLiveStream(string streamId)
        {
            // Example: 3 viewers become 2 and true is returned; with 1 viewer or no entry, the
            // entry is removed and false tells the caller to stop the stream.
            if (liveStreamViewers.TryGetValue(streamId, out int viewers) && viewers > 1)
            {
                liveStreamViewers[streamId] = viewers - 1;
                return true;
            }
            liveStreamViewers.Remove(streamId);
            return false;
        }

        /// <summary>Forgets every live stream's viewers, when the device disconnects.</summary>
        internal void ClearLiveStreamViewers()
        {
            // Drops every count at once, so streams started afterwards begin again from
            // StartLiveStreamViewers.
            liveStreamViewers.Clear();
        }

        /// <summary>
        /// Clears and forgets a stream's queue; a missing identifier is tolerated and the result is
        /// always true.
        /// </summary>
        internal bool RemoveQueue(string identifier)
        {
            BaseQueue bq = (BaseQueue)streamingQueues[identifier];
            if (bq != null)
            {
                bq.Clear();
            }
            // Hashtable.Remove does nothing for a key that is not present.
            streamingQueues.Remove(identifier);
            SetLastAccess();
            return true;
        }
        /// <summary>
        /// Appends a status item, creating the identifier's queue on first use, and keeps the queue
        /// below 10 entries.
        /// </summary>
        internal bool EnqueueStatus(string identifier, StatusContents sc)
        {
            if (identifier == null)
            {
                return false;
            }
            // A missing key yields null from the Hashtable indexer, which leads to creating the
            // queue.
            Queue q = (Queue)statusQueues[identifier];
            if (q == null)
            {
                q = new Queue();
                statusQueues[identifier] = q;
            }
            q.Enqueue(sc);
            // Access is refreshed only while the queue is under 10 entries; a backed-up status
            // queue no longer holds off the idle shutdown.
            if (q.Count < 10)
            {
                SetLastAccess();
            }
            else
            {
                // Example: the tenth item makes Count 10, so the oldest is dropped and 9 remain.
                q.Dequeue();
            }
            return true;
        }
        /// <summary>
        /// Returns true whenever the queue exists, even if nothing was dequeued; callers must check
        /// sc, which stays unchanged when the queue is empty.
        /// </summary>
        internal bool DequeueStatus(string identifier, ref StatusContents sc)
        {
            if (identifier == null)
            {
                return false;
            }
            Queue q = (Queue)statusQueues[identifier];
            if (q == null)
            {
                sc = null;
                return false;
            }
            else
            {
                int queueCount = q.Count;
                // More than 200 pending items are discarded entirely and sc is set to null.
                if (queueCount > 200)
                {
                    q.Clear();
                    sc = null;
                }
                else if (queueCount > 0)
                {
                    // A null entry leaves sc unchanged, while the call still returns true.
                    StatusContents sd = (StatusContents)q.Dequeue();
                    if (sd != null)
                    {
                        sc = sd;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Copies identity, address and connection state into a fresh diagnostics object that
        /// subclasses can extend.
        /// </summary>
        internal DeviceDiagnostics GetBaseDeviceDiagnostics() 
        {
            DeviceDiagnostics dd = new DeviceDiagnostics(deviceId);
            dd.DeviceType = this.deviceType;
            dd.DeviceIP = this.deviceIP;
            dd.DeviceConnectionState = this.deviceConnectionState;
            return dd;
        }

        /// <summary>
        /// Default diagnostics reply is the error JSON string, returned as object.
        /// </summary>
        public virtual object CustomDiagnostics()
        {
            return ErrorResponse("Not Implemented", -1, "");
        }
    }
}
