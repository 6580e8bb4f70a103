using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using proxyServer.DorderixProConnect;
using proxyServer.models;


namespace proxyServer
{
    public class SessionManager : IDisposable
    {
        /// <summary>
        /// Thread-safe concurrent dictionary for storing device instances
        /// </summary>
        public static ConcurrentDictionary<string, Device> instances = new ConcurrentDictionary<string, Device>();
        
        /// <summary>
        /// Hashtable for WebSocket connections
        /// </summary>
        public static Hashtable WebSockets = new Hashtable();
        
        /// <summary>
        /// Global lock object
        /// </summary>
        private static readonly object _mainLock = new object();
        
        /// <summary>
        /// Concurrent dictionary for device-specific locks - initialized empty, populated on-demand
        /// </summary>
        public static readonly ConcurrentDictionary<string, object> deviceLocks = new ConcurrentDictionary<string, object>();
        
        /// <summary>
        /// Hashtable for HTTP routes
        /// </summary>
        public static Hashtable routes = new Hashtable();
        
        public static string instanceId;
        public static string callBackUrl;
        public static string assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static int pid = Process.GetCurrentProcess().Id;
        public static bool isHPPSDKInitiated = false;

        public static string ConstructJSON(bool errorFlag, string message, int errorCode = -1)
        {
            dynamic obj = new System.Dynamic.ExpandoObject();
            obj.errorFlag = errorFlag;
            if (errorFlag)
            {
                obj.errorCode = errorCode;
            }
            obj.response = message;
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Initializes the Hikvision ProConnect SDK
        /// </summary>
        /// <param name="queryString">Query parameters containing device type and Hikvision SDK arguments</param>
        /// <returns>JSON response indicating initialization success or failure</returns>
        private static string Init(NameValueCollection queryString)
        {
            var type = queryString["type"] ?? queryString["deviceType"];

            try
            {
                if (type.ToLower() == "hikproconnect")
                {
                    var dorderixCustomParameter = queryString["dorderixCustomParameter"];
                    if (dorderixCustomParameter != null)
                    {
                        var customParam = Newtonsoft.Json.JsonConvert.DeserializeObject<DorderixCustomParameter>(dorderixCustomParameter);
                        var arcID = customParam.arcID;
                        var arcKey = customParam.arcKey;

                        if (isHPPSDKInitiated == false)
                        {
                            if ((GarleTia.ZaldaVo_Init(arcID, arcKey)) != true)
                            {
                                dynamic obj = new System.Dynamic.ExpandoObject();
                                obj.errorFlag = true;
                                obj.errorCode = -1;
                                obj.response = "ZaldaVo_Init failed:" + GarleTia.ZaldaVo_GetLastError();
                                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                            }
                            isHPPSDKInitiated = true;
                            
                            // Set audio stream size from configuration
                            if (instances.ContainsKey(arcID))
                            {
                                instances[arcID].audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                            }
                            return ConstructJSON(false, "Initialized Successfully");
                        }
                        else
                        {
                            return ConstructJSON(true, "Already Initialized");

                        }
                    }
                    else
                        return ConstructJSON(true, "ArcKey and Arcid cannot be null");

                }

            }
            catch (Exception e)
            {
                Logger.Log("exception",LogType.Default);
                Logger.Log(e.StackTrace,LogType.Default);
                Logger.Log("+++++++++++++++",LogType.Default);
                Logger.Log( e.Message,LogType.Default);

            }
            return ConstructJSON(true, "Not Implemented");
        }
        /// <summary>
        /// Establishes a connection to a video management system (VMS) device
        /// </summary>
        /// <param name="queryString">Query parameters containing device identifier and connection settings</param>
        /// <returns>JSON response indicating connection success or failure</returns>
        private static string Connect(NameValueCollection queryString)
        {
            Console.WriteLine("Connect: Session Manager " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
            Logger.Log("Session Manager: Connect: Start :: " + DateTime.Now.ToString(), LogType.Default);
            var identifier = queryString["identifier"];
            var type = queryString["type"] ?? queryString["deviceType"];

            var isConnected = false;

            if (identifier != null && type != null)
            {

                if (instances.ContainsKey(identifier))
                {
                    Console.WriteLine("Identifier already connected: connect " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                    dynamic obj = new System.Dynamic.ExpandoObject();
                    obj.errorFlag = false;
                    obj.DeviceID = identifier;
                    obj.controlPort = "ws://localhost:" + BaseServer.port.ToString() + "/controls";
                    obj.response = "Identifier already connected. Please disconnect first in order to re-connect";
                    return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                }

                switch (type.ToLower())
                {
                    case "milestonenvr":
                    {
                        Console.WriteLine("milestonenvr before connected: connect " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                        var milestone = instances.GetOrAdd(identifier, _ => new MilestoneReceiver(queryString));
                        Console.WriteLine("milestonenvr after connected get instance: connect " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                        isConnected = false;
                        var result = milestone.Connect(false, ref isConnected, "");
                        Console.WriteLine("milestonenvr mile.Connect: connect " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                        
                        // Set audio stream size from configuration
                        milestone.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                            milestone.SetLastAccess();
                        else
                            instances.TryRemove(identifier, out _);
                        Logger.Log("Session Manager: Connect: Milestone case return :: " + DateTime.Now.ToString(), LogType.Default);
                        return result;
                    }
                    case "honeywells35":
                    {
                        var h35 = instances.GetOrAdd(identifier, _ => new Honeywells35Receiver(queryString));
                        isConnected = false;
                        var result = h35.Connect(false, ref isConnected, "");
                        
                        // Set audio stream size from configuration
                        h35.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                        {
                            h35.SetLastAccess();
                            h35.deviceConnectionState = true;
                        }
                        else
                            instances.TryRemove(identifier, out _);

                        return result;
                    }
                    case "avigilon":
                    {
                        var avigilon = new Avigilon(queryString);
                        isConnected = false;
                        var result = avigilon.Connect(false, ref isConnected, "");
                        
                        // Set audio stream size from configuration
                        avigilon.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                        {
                            instances.GetOrAdd(identifier, _ => avigilon);
                            avigilon.SetLastAccess();
                        }

                        return result;
                    }
                    case "eagleeye":
                    {
                        var eagleEye = new eagleeye(queryString);
                        isConnected = false;
                        var result = eagleEye.Connect(false, ref isConnected, "");
                        
                        // Set audio stream size from configuration
                        eagleEye.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                        {
                            instances.GetOrAdd(identifier, _ => eagleEye);
                            eagleEye.SetLastAccess();
                            eagleEye.deviceConnectionState = true;
                        }

                        return result;
                    }
                    case "dahua":
                    {
                        var dahua = new Dahua(queryString);
                        isConnected = false;
                        var result = dahua.Connect(false, ref isConnected, "");
                        
                        // Set audio stream size from configuration
                        dahua.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                        {
                            instances.GetOrAdd(identifier, _ => dahua);
                            dahua.SetLastAccess();
                            dahua.deviceConnectionState = true;
                        }

                        return result;
                    }
                    case "hikvision":
                    {
                        var dorderix = new hikvision(queryString);
                        isConnected = false;
                        var result = dorderix.Connect(false, ref isConnected, "");
                        
                        // Set audio stream size from configuration
                        dorderix.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                        
                        if (isConnected)
                        {
                            instances.GetOrAdd(identifier, _ => dorderix);
                            dorderix.SetLastAccess();
                            dorderix.deviceConnectionState = true;
                        }

                        return result;
                    }
                    case "hikproconnect":
                    {
                        var dorderixCustomParameter = queryString["dorderixCustomParameter"];
                        if (dorderixCustomParameter != null)
                        {
                            var customParam = Newtonsoft.Json.JsonConvert.DeserializeObject<DorderixCustomParameter>(dorderixCustomParameter);
                            var arcID = customParam.arcID;
                            var arcKey = customParam.arcKey;

                            if (isHPPSDKInitiated == false)
                            {
                                if ((GarleTia.ZaldaVo_Init(arcID, arcKey)) != true)
                                {
                                    dynamic obj = new System.Dynamic.ExpandoObject();
                                    isConnected = false;
                                    obj.errorFlag = true;
                                    obj.errorCode = -1;
                                    obj.response = "ZaldaVo_Init failed:" + GarleTia.ZaldaVo_GetLastError();
                                    obj.DeviceID = identifier;
                                    return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                                }                                isHPPSDKInitiated = true;
                            }

                            var hikpro = new DorderixProConnectReceiver(queryString);
                            isConnected = false;
                            var result = hikpro.Connect(false, ref isConnected, "");
                            
                            // Set audio stream size from configuration
                            hikpro.audioStreamSize = DeviceConfiguration.GetAudioStreamSize(type);
                            
                            if (isConnected)
                            {
                                instances.GetOrAdd(identifier, _ => hikpro);
                                hikpro.SetLastAccess();
                            }
                            return result;
                        }
                        else
                        {
                            return ConstructJSON(true,"ArcKey and Arcid cannot be null");
                    }

                    }
                    case "eneo":
                    {
                        var eneo = instances.GetOrAdd(identifier, _ => new ENEOReceiver(queryString));
                        isConnected = false;
                        var result = eneo.Connect(false, ref isConnected, "");
                        
                        if (isConnected)
                        {
                            eneo.SetLastAccess();
                            eneo.deviceConnectionState = true;
                            Logger.Log("ENEO device connected successfully and added to instances", LogType.Default);
                        }
                        else
                        {
                            instances.TryRemove(identifier, out _);
                            Logger.Log("ENEO device connection failed, removed from instances", LogType.Error);
                        }
                        
                        Logger.Log("Session Manager: Connect: ENEO case return :: " + DateTime.Now.ToString(), LogType.Default);
                        return result;
                    }
                    case "vivotekonpremise":
                    {
                        var vivotek = new Vivotek(queryString);
                        isConnected = false;
                        var result = vivotek.Connect(false, ref isConnected, "");
                        if (isConnected)
                        {
                            instances.GetOrAdd(identifier, _ => vivotek);
                            vivotek.SetLastAccess();
                        }

                        return result;
                    }
                }
            }
            else
            {
                Logger.Log("No Lock :: " + identifier, LogType.Default);
                return ConstructJSON(true, "Invalid arguments");
            }

            return ConstructJSON(true, "Not Implemented");
        }
        /// <summary>
        /// Disconnects and removes a device instance from the active sessions
        /// </summary>
        /// <param name="queryString">Query parameters containing device identifier</param>
        /// <returns>JSON response indicating disconnection success or failure</returns>
        public static string Disconnect(NameValueCollection queryString)
        {
            var identifier = queryString["identifier"];
            if (identifier != null)
            {
                // Atomic operation: check existence and remove in one go
                if (instances.TryRemove(identifier, out var instance))
                {
                    // Perform disconnect after successful removal
                    var isDisconnected = false;
                    var result = instance.Disconnect(ref isDisconnected);
                    if (isDisconnected)
                    {
                        instance.SetLastAccess();
                        instance.deviceConnectionState = false;
                    }
                    return result;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        /// <summary>
        /// Opens a live video stream using Socket stream from the specified device
        /// </summary>
        /// <param name="queryString">Query parameters containing device identifier and stream parameters</param>
        /// <returns>JSON response indicating stream initialization success or failure</returns>
        private static string LiveStream(NameValueCollection queryString)
        {
            var identifier = queryString["identifier"];
            var autoDisconnect = queryString["disconnect"];
            if (identifier != null)
            {
                if (instances.ContainsKey(identifier))
                {
                    Device device = instances[identifier];
                    var result = device.LiveStream(queryString);
                    device.SetLastAccess();
                    if (autoDisconnect != null && bool.Parse(autoDisconnect))
                    {
                        Disconnect(queryString);
                        return result;
                    }

                    return result;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        /// <summary>
        /// Controls a live video stream (start, stop, pause, resume operations)
        /// </summary>
        /// <param name="queryString">Query parameters containing device identifier and control commands</param>
        /// <returns>JSON response indicating control command success or failure</returns>
        private static string LiveControl(NameValueCollection queryString)
        {
            var identifier = queryString["identifier"];
            if (identifier != null)
            {
                if (instances.ContainsKey(identifier))
                {
                    Device device = instances[identifier];
                    var result = device.LiveControl(queryString);
                    device.SetLastAccess();
                    return result;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }
            /// <summary>
            /// Starts a playback session for recorded video from the specified timestamp
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and playback parameters</param>
            /// <returns>JSON response indicating playback initialization success or failure</returns>
            private static string Playback(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Playback(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls playback operations (play, pause, resume, seek)
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and playback control commands</param>
            /// <returns>JSON response indicating playback control command success or failure</returns>
            private static string PlaybackControl(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.PlaybackControl(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls Pan-Tilt-Zoom operations on a PTZ-capable camera
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and PTZ commands</param>
            /// <returns>JSON response indicating PTZ control command success or failure</returns>
            private static string ptzControl(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.ptzControl(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Downloads a video clip recording from the specified time range
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and clip parameters</param>
            /// <returns>JSON response indicating clip download success or failure</returns>
            private static string ClipDownload(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.ClipDownload(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves a list of available video recordings/clips from the device
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and search parameters</param>
            /// <returns>JSON response with list of available clips or error message</returns>
            private static string ClipList(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.ClipList(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls audio announcement/talking through the device's audio output
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and audio announcement commands</param>
            /// <returns>JSON response indicating audio announcement control success or failure</returns>
            private static string AudioAnnoucementControl(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.AudioAnnoucementControl(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls audio playback from files or audio clips through the device
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and audio play commands</param>
            /// <returns>JSON response indicating audio play control success or failure</returns>
            private static string AudioPlayControl(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.AudioPlayControl(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves health/status information from the device
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier</param>
            /// <returns>JSON response with device health information or error message</returns>
            private static string Health(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Health(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves device capability information and supported features
            /// </summary>
            /// <param name="queryString">Query parameters containing device type and identifier</param>
            /// <returns>JSON response with device capabilities or error message</returns>
            private static string Capability(NameValueCollection queryString)
            {
                var type = queryString["type"];
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Capability(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else if (type != null)
                {
                    return ConstructJSON(true, "Not Implemented");
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves current device status information
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier</param>
            /// <returns>JSON response with device status or error message</returns>
            private static string Status(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Status(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves a quad-view picture combining multiple camera feeds
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and quad picture settings</param>
            /// <returns>JSON response with quad picture data or error message</returns>
            private static string QuadPic(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.QuadPic(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }

            /// <summary>
            /// Retrieves device configuration information
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier</param>
            /// <returns>JSON response with device configuration or error message</returns>
            private static string GetConfig(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.GetConfig(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Captures a snapshot/still image from the live video feed
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and snapshot settings</param>
            /// <returns>JSON response with snapshot image data or error message</returns>
            private static string Snapshot(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Snapshot(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls device arming/disarming functionality
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and arming commands</param>
            /// <returns>JSON response indicating arming control success or failure</returns>
            private static string Arming(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Arming(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Controls relay/output functionality on the device
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and relay commands</param>
            /// <returns>JSON response indicating relay control success or failure</returns>
            private static string Relay(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Relay(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Executes device-specific custom operations or commands
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier and execution commands</param>
            /// <returns>JSON response with execution result or error message</returns>
            private static string Execute(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.Execute(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Retrieves version information from the device or proxy server
            /// </summary>
            /// <param name="queryString">Query parameters containing device type and identifier</param>
            /// <returns>JSON response with version information or error message</returns>
            private static string Version(NameValueCollection queryString)
            {
                string type = queryString["type"];
                string identifier = queryString["identifier"];

                if (type == "Dahua")
                {
                    Device device = instances[identifier];
                    var result = device.Version(queryString);
                    device.SetLastAccess();
                    return result;
                }
                else if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        dynamic obj = new System.Dynamic.ExpandoObject();
                        obj.message = "pong";
                        obj.AssemblyVersion = assemblyVersion;
                        obj.PID = pid;
                        obj.SDKVersion = "";
                        obj.Model = "";
                        obj.FirmwareVersion = "";
                        var mes = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                        return ConstructJSON(false, mes);
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else if (type != null)
                {
                    dynamic obj1 = new System.Dynamic.ExpandoObject();
                    obj1.message = "pong";
                    obj1.AssemblyVersion = assemblyVersion;
                    obj1.PID = pid;
                    obj1.SDKVersion = "";
                    var mes = Newtonsoft.Json.JsonConvert.SerializeObject(obj1);
                    return ConstructJSON(false, mes);

                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }

            /// <summary>
            /// Responds to ping requests and returns server version information
            /// </summary>
            /// <returns>JSON response with server version and status information</returns>
            private static string pingpong()
            {
                dynamic obj = new System.Dynamic.ExpandoObject();
                obj.message = "pong";
                obj.AssemblyVersion = assemblyVersion;
                obj.PID = pid;
                var mes = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                return ConstructJSON(false, mes);
            }
            /// <summary>
            /// Reboots the specified device
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier</param>
            /// <returns>JSON response indicating reboot success or failure</returns>
            private static string rebootDevice(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.rebootDevice(queryString);
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            /// <summary>
            /// Shuts down the proxy server process and disposes all resources
            /// </summary>
            /// <returns>JSON response indicating shutdown initiation</returns>
            private static string Shutdown()
            {
                try
                {
                    Process proc = Process.GetCurrentProcess();
                    try
                    {
                        DisposeAny();
                    }
                    finally
                    {
                        proc.Kill();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error during shutdown: " + ex.Message,LogType.Default);
                }
                
                dynamic obj = new System.Dynamic.ExpandoObject();
                obj.message = "shutdown";
                obj.AssemblyVersion = assemblyVersion;
                obj.PID = pid;
                var mes = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                return ConstructJSON(false, mes);
            }
            /// <summary>
            /// Retrieves diagnostic information about active device connections and streaming queues
            /// </summary>
            /// <param name="queryString">The query parameters containing optional device identifier</param>
            /// <returns>JSON response containing diagnostic information about all or specific devices</returns>
            private static string Diagnostics(NameValueCollection queryString)
            {
                try
                {
                    var identifier = queryString["identifier"];
                    if (!string.IsNullOrEmpty(identifier))
                    {
                        // Check if the specified identifier exists in instances
                        if (!instances.ContainsKey(identifier))
                        {
                            return ConstructJSON(true, "Requested Identifier does not found");
                        }
                        
                        var response = "Not implemented";
                        return ConstructJSON(true, response);
                    }

                    // Get all devices when no identifier is specified
                    var diagnosticsDetails = new DiagnosticsDetails
                    {
                        TotalDevices = instances.Count
                    };

                    foreach (string key in instances.Keys)
                    {
                        var device = instances[key];
                        var deviceDiagnostics = device.GetBaseDeviceDiagnostics();

                        foreach (DictionaryEntry item in device.streamingQueues)
                        {
                            var queue = item.Value as BaseQueue;
                            if (queue != null)
                            {
                                deviceDiagnostics.AddStreamingQueueDetails(
                                    queue.StreamingId,
                                    queue.LastQueueOverflowTime,
                                    queue.OverflowCounter,
                                    queue.Count,
                                    queue.OverflowLimit,
                                    queue.GetFPS()
                                );
                            }
                        }

                        deviceDiagnostics.CustomDiagnostics = device.CustomDiagnostics();
                        diagnosticsDetails.AddDeviceDiagnostics(key, deviceDiagnostics);
                    }

                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve
                    };
                    return System.Text.Json.JsonSerializer.Serialize(diagnosticsDetails, options);
                }
                catch (Exception ex)
                {
                    return ConstructJSON(true, "Internal error occurred: " + ex.Message);
                }
            }
            /// <summary>
            /// Retrieves detailed device information
            /// </summary>
            /// <param name="queryString">Query parameters containing device identifier</param>
            /// <returns>JSON response with device information or error message</returns>
            private static string GetDeviceInfo(NameValueCollection queryString)
            {
                var identifier = queryString["identifier"];
                if (identifier != null)
                {
                    if (instances.ContainsKey(identifier))
                    {
                        Device device = instances[identifier];
                        var result = device.GetDeviceInfo();
                        device.SetLastAccess();
                        return result;
                    }
                    else
                    {
                        return ConstructJSON(true, "Requested Identifier does not get connected");
                    }
                }
                else
                {
                    return ConstructJSON(true, "Invalid arguments");
                }
            }
            
            /// <summary>
            /// Helper method to extract identifier from request body (JSON or query string)
            /// </summary>
            /// <param name="requestBody">Request body as JSON or query string</param>
            /// <returns>The identifier value or null if not found</returns>
            private static string ExtractIdentifierFromRequest(string requestBody)
            {
                try
                {
                    if (requestBody.TrimStart().StartsWith("{"))
                    {
                        dynamic result = Newtonsoft.Json.JsonConvert.DeserializeObject(requestBody);
                        return result?.identifier?.ToString();
                    }
                    else
                    {
                        return ParseQueryStringParameter(requestBody, "identifier");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"ExtractIdentifierFromRequest: Failed to parse - {ex.Message}", LogType.Error);
                    return null;
                }
            }
            
            /// <summary>
            /// Parses query string format parameters (key=value&amp;key2=value2)
            /// </summary>
            /// <param name="queryString">Query string</param>
            /// <param name="parameterName">Parameter name to extract</param>
            /// <returns>Parameter value or null if not found</returns>
            private static string ParseQueryStringParameter(string queryString, string parameterName)
            {
                if (string.IsNullOrWhiteSpace(queryString) || string.IsNullOrWhiteSpace(parameterName))
                    return null;

                var parameters = queryString.Split('&');
                foreach (var param in parameters)
                {
                    var keyValue = param.Split('=');
                    if (keyValue.Length == 2 && keyValue[0].Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Uri.UnescapeDataString(keyValue[1]);
                    }
                }
                return null;
            }
            
            /// <summary>
            /// Subscribes to Avigilon real-time alarm events
            /// </summary>
            /// <param name="requestBody">Request body as JSON or query string containing identifier</param>
            /// <returns>JSON response indicating subscription success or failure</returns>
            private static string EventSubscribe(string requestBody)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(requestBody))
                        return ConstructJSON(true, "Request body is required");
                    
                    var identifier = ExtractIdentifierFromRequest(requestBody);
                    if (string.IsNullOrWhiteSpace(identifier))
                        return ConstructJSON(true, "Identifier is required");
                    
                    var deviceLock = deviceLocks.GetOrAdd(identifier, _ => new object());
                    lock (deviceLock)
                    {
                        if (!instances.ContainsKey(identifier))
                            return ConstructJSON(true, $"Device '{identifier}' not found. Please connect first.");
                        
                        var device = instances[identifier];
                        if (device == null)
                            return ConstructJSON(true, $"Device '{identifier}' instance is null");
                        
                        if (device is Avigilon avigilonDevice)
                        {
                            var result = avigilonDevice.EventSubscribe(requestBody);
                            device.SetLastAccess();
                            return result;
                        }
                        else
                        {
                            return ConstructJSON(true, "Event subscription is only supported for Avigilon devices");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"EventSubscribe: Unexpected error - {ex.Message}", LogType.Error);
                    return ConstructJSON(true, $"Internal server error: {ex.Message}");
                }
            }
            
            /// <summary>
            /// Unsubscribes from Avigilon real-time alarm events
            /// </summary>
            /// <param name="requestBody">Request body as JSON containing identifier</param>
            /// <returns>JSON response indicating unsubscription success or failure</returns>
            private static string EventUnsubscribe(string requestBody)
            {
                try
                {
                    // Parse request body as JSON
                    string identifier = null;
                    if (!string.IsNullOrWhiteSpace(requestBody))
                    {
                        try
                        {
                            dynamic result = Newtonsoft.Json.JsonConvert.DeserializeObject(requestBody);
                            identifier = result?.identifier?.ToString();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"EventUnsubscribe: Failed to parse request body: {ex.Message}", LogType.Error);
                            return ConstructJSON(true, $"Invalid JSON format: {ex.Message}");
                        }
                    }

                    if (string.IsNullOrWhiteSpace(identifier))
                        return ConstructJSON(true, "Identifier is required");

                    var deviceLock = deviceLocks.GetOrAdd(identifier, _ => new object());
                    lock (deviceLock)
                    {
                        if (!instances.ContainsKey(identifier))
                            return ConstructJSON(true, $"Device '{identifier}' not found");

                        var device = instances[identifier];
                        if (device == null)
                            return ConstructJSON(true, $"Device '{identifier}' instance is null");
                        
                        if (device is Avigilon avigilonDevice)
                        {
                            var result = avigilonDevice.EventUnsubscribe(requestBody);
                            device.SetLastAccess();
                            return result;
                        }
                        else
                        {
                            return ConstructJSON(true, "Event unsubscription is only supported for Avigilon devices");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"EventUnsubscribe: Unexpected error - {ex.Message}\n{ex.StackTrace}", LogType.Error);
                    return ConstructJSON(true, $"Internal server error: {ex.Message}");
                }
            }

            /// <summary>
            /// Main HTTP GET route handler that dispatches requests to appropriate methods
            /// </summary>
            /// <param name="path">Request path including query string</param>
            /// <param name="queryString">Pre-parsed query parameters (optional, will be parsed if null)</param>
            /// <returns>JSON response from the requested operation</returns>
            public static string GetRoute(string path, NameValueCollection queryString = null)
            {
                Logger.Log("======================================================================================================", LogType.Default);
                Logger.Log("Start Get ==> " + path, LogType.Default);

                if (queryString == null)
                {
                    queryString = new NameValueCollection();
                    string[] querySplit = path.Split('?');

                    if (querySplit.Length == 2)
                        if (querySplit[1] != null)
                        {
                            var queries = querySplit[1].Split('&');
                            foreach (var item in queries)
                            {
                                var keyValue = item.Split('=');
                                if (keyValue.Length != 0)
                                {
                                    var key = keyValue[0].Trim(new char[] { '?', ' ' });
                                    var val = keyValue.Length > 1 ? keyValue[1].Trim() : string.Empty;
                                    queryString.Add(key, val);
                                }
                            }
                        }
                }

                var res = ConstructJSON(true, "Route not found/implemented");
                var identifier = queryString["identifier"] ?? string.Empty;
                Logger.Log("Identifier :: " + identifier, LogType.Default);
                
                var deviceLock = deviceLocks.GetOrAdd(identifier, _ => new object());
                lock (deviceLock)
                {
                    if (path.StartsWith("/connect?")) { res = Connect(queryString); }
                    else if (path.StartsWith("/disconnect?")) { res = Disconnect(queryString); }
                    else if (path.StartsWith("/version?")) { res = Version(queryString); }
                    else if (path.StartsWith("/health?")) { res = Health(queryString); }
                    else if (path.StartsWith("/capability?")) { res = Capability(queryString); }
                    else if (path.StartsWith("/status?")) { res = Status(queryString); }
                    else if (path.StartsWith("/livestream?")) { res = LiveStream(queryString); }
                    else if (path.StartsWith("/playback?")) { res = Playback(queryString); }
                    else if (path.StartsWith("/clipinfo?")) { res = ClipList(queryString); }
                    else if (path.StartsWith("/clipdownload?")) { res = ClipDownload(queryString); }
                    else if (path.StartsWith("/ptzcontrol?")) { res = ptzControl(queryString); }
                    else if (path.StartsWith("/quadpicture?")) { res = QuadPic(queryString); }
                    else if (path.StartsWith("/getsnapshot?")) { res = Snapshot(queryString); }
                    else if (path.StartsWith("/getconfig?")) { res = GetConfig(queryString); }
                    else if (path.StartsWith("/livecontrol?")) { res = LiveControl(queryString); }
                    else if (path.StartsWith("/playbackcontrol?")) { res = PlaybackControl(queryString); }
                    else if (path.StartsWith("/arming?")) { res = Arming(queryString); }
                    else if (path.StartsWith("/audiotalk?")) { res = AudioAnnoucementControl(queryString); }
                    else if (path.StartsWith("/audioplay?")) { res = AudioPlayControl(queryString); }
                    else if (path.StartsWith("/relay?")) { res = Relay(queryString); }
                    else if (path.StartsWith("/execute?")) { res = Execute(queryString); }
                    else if (path.StartsWith("/ping")) { res = pingpong(); }
                    else if (path.StartsWith("/shutdown")) { res = Shutdown(); }
                    else if (path.StartsWith("/diagnostics")) { res = Diagnostics(queryString); }
                    else if (path.StartsWith("/getDeviceInfo")) { res = GetDeviceInfo(queryString); }
                    else if (path.StartsWith("/eventSubscribe")) 
                    { 
                        // Convert GET parameters to request body format
                        var requestBody = string.Join("&", queryString.AllKeys.Select(key => $"{key}={Uri.EscapeDataString(queryString[key] ?? "")}"));
                        res = EventSubscribe(requestBody); 
                    }
                }

                return res;
            }
            /// <summary>
            /// Main HTTP POST route handler that processes POST requests and dispatches to appropriate methods
            /// </summary>
            /// <param name="path">Request path including any query string parameters</param>
            /// <param name="queryString">Query parameters from URL (optional, extracted from path if null)</param>
            /// <param name="content">POST body content containing additional parameters (optional)</param>
            /// <returns>JSON response from the requested operation</returns>
            public static string PostRoute(string path, NameValueCollection queryString = null, string content = null)
            {
                Logger.Log("======================================================================================================", LogType.Default);
                Logger.Log("Start Post ==> " + path, LogType.Default);

                if (queryString == null)
                {
                    queryString = new NameValueCollection();
                    string[] querySplit = path.Split('?');

                    if (querySplit.Length == 2)
                        if (querySplit[1] != null)
                        {
                            var queries = querySplit[1].Split('&');
                            foreach (var item in queries)
                            {
                                var keyValue = item.Split('=');
                                if (keyValue.Length != 0)
                                {
                                    var key = keyValue[0].Trim(new char[] { '?', ' ' });
                                    var val = keyValue.Length > 1 ? keyValue[1].Trim() : string.Empty;
                                    queryString.Add(key, val);
                                }
                            }
                        }
                }

                if (content != null)
                {
                    try
                    {
                        dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(content);
                        if (json.GetType() == typeof(Newtonsoft.Json.Linq.JObject))
                        {
                            foreach (dynamic item in (IEnumerable)json)
                            {
                                queryString.Add(item.Name.ToString(), item.Value.ToString());
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                var res = ConstructJSON(true, "Route not found/implemented");
                var identifier = queryString["identifier"] ?? string.Empty;
                Logger.Log("Identifier :: " + identifier, LogType.Default);
                
                var deviceLock = deviceLocks.GetOrAdd(identifier, _ => new object());
                lock (deviceLock)
                {
                    Logger.Log("PostRoute path:" + path, LogType.Default);
                    if (path.EndsWith("/init")) { res = Init(queryString); }
                    else if (path.EndsWith("/connect")) { res = Connect(queryString); }
                    else if (path.StartsWith("/disconnect")) { res = Disconnect(queryString); }
                    else if (path.StartsWith("/version")) { res = Version(queryString); }
                    else if (path.StartsWith("/health")) { res = Health(queryString); }
                    else if (path.StartsWith("/capability")) { res = Capability(queryString); }
                    else if (path.StartsWith("/status")) { res = Status(queryString); }
                    else if (path.StartsWith("/livestream")) { res = LiveStream(queryString); }
                    else if (path.StartsWith("/playbackcontrol")) { res = PlaybackControl(queryString); }
                    else if (path.StartsWith("/playback")) { res = Playback(queryString); }
                    else if (path.StartsWith("/clipinfo")) { res = ClipList(queryString); }
                    else if (path.StartsWith("/clipdownload")) { res = ClipDownload(queryString); }
                    else if (path.StartsWith("/ptzcontrol")) { res = ptzControl(queryString); }
                    else if (path.StartsWith("/quadpicture")) { res = QuadPic(queryString); }
                    else if (path.StartsWith("/getsnapshot")) { res = Snapshot(queryString); }
                    else if (path.StartsWith("/getconfig")) { res = GetConfig(queryString); }
                    else if (path.StartsWith("/livecontrol")) { res = LiveControl(queryString); }
                    else if (path.StartsWith("/arming")) { res = Arming(queryString); }
                    else if (path.StartsWith("/audiotalk")) { res = AudioAnnoucementControl(queryString); }
                    else if (path.StartsWith("/audioplay")) { res = AudioPlayControl(queryString); }
                    else if (path.StartsWith("/relay")) { res = Relay(queryString); }
                    else if (path.StartsWith("/execute")) { res = Execute(queryString); }
                    else if (path.StartsWith("/ping")) { res = pingpong(); }
                    else if (path.StartsWith("/reboot")) { res = rebootDevice(queryString); }
                    else if (path.StartsWith("/shutdown")) { res = Shutdown(); }
                    else if (path.StartsWith("/eventSubscribe")) { res = EventSubscribe(content); }
                    else if (path.StartsWith("/eventUnsubscribe")) { res = EventUnsubscribe(content); }
                }
                Logger.Log("======================================================================================================", LogType.Default);
                return res;
            }        
            
            /// <summary>
            /// Public method to dispose all resources and connections
            /// </summary>
            public void Dispose()
            {
                DisposeAny();
            }
            
            /// <summary>
            /// Disposes HPP SDK and all device instances to release resources and prevent memory leaks
            /// </summary>
            public static void DisposeAny()
            {
                if (isHPPSDKInitiated == true)
                {
                    if (!GarleTia.ZaldaVo_Fini())
                    {
                        Logger.Log("ZaldaVo_Fini failed.", LogType.Default);
                    }
                }
            }
            
            /// <summary>
            /// Destructor to ensure resources are released if dispose is not called explicitly
            /// </summary>
            ~SessionManager()
            {
                DisposeAny();
            }
        }
    }
