using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Dynamic;
using System.Text;

using System.Timers;
using System.Linq;

namespace proxyServer
{

    public interface IDevice
    {
        string Connect(bool eventSubscription, ref bool status, string eventList = "");
        string Disconnect(ref bool status);

        string LiveStream(string cameraIdentifier, bool flag, ref bool status);
        string LiveControl(string liveId, string cameraIdentifier, int flag, string options, ref bool status);

        string Playback(string cameraIdentifier, string startTime, string endTime, ref bool status);
        string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options, ref bool status);
        string ClipList(string cameraIdentifier, string startTime, string endTime, ref bool status);        

        string AudioAnnoucementControl(string cameraIdentifier, bool state, ref bool status);
        string AudioPlayControl(string cameraIdentifier, bool state, string filePath, ref bool status);

        string Health(int healthLevel = 0);
        string Capability(int capabilityLevel = 0);
        string Status(int statusLevel = 0);

        string QuadPic(string quadIdentifiers);

        string Snapshot(string cameraIdentifier, string time = "");
        string Arming(int flag, bool state = true);
        string Relay(string relayId, int flag, bool state = true);
        string Version();
    }

    public class Device : IDevice
    {
        //Common parameters
        protected string deviceId = "";
        protected string deviceType = "";
        protected string deviceIP = "";
        protected string deviceCloudEndPoint = "";
        protected string authType = "";
        protected string bearerToken = "";
        protected string refreshToken = "";
        protected string deviceSDKPort = "";
        protected string deviceHttpPort = "";
        protected bool? httpsEnabled = null;
        protected string tlsCertificate = "";
        protected string deviceRtspPort = "";
        protected string deviceRtspUsername = "";
        protected string deviceRtspPassword = "";
        protected string deviceUser = "";
        protected string devicePassword = "";
        protected object connectionOptions = "";

        //Others
        protected bool eventsubscriptions = false;
        protected string callbackUrl = "";

        //New effect
        DateTime lastAccess;
        Timer timer;

        public bool deviceConnectionState = false;

        //Process details for monitoring
        public Process currentProcess = Process.GetCurrentProcess();

        public Queue queue = new Queue();

        public Hashtable streamingQueues = Hashtable.Synchronized(new Hashtable());
        public Hashtable statusQueues = new Hashtable();

        public enum capability
        { //Standard Capabilities
            CHANNELDISCOVERY = 0, //VMS will call discover channel to discovery channel information
            CHANNELPROFILE, //VMS will call channelProfileExchange to provide the channelProfile information for a channel
            LIVE,
            LIVEPAUSE,
            PLAYBACK,
            PLAYBACKPAUSE,            
            LIVEPTZ, //VMS will call PTZ APIs.
            LIVEPRESET, //VMS will call Preset APIs
            PLAYBACKSTEPFORWARD,
            PLAYBACKSTEPBACKWARD,
            PLAYBACKFASTFORWARD,
            PLAYBACKREVERSE,
            PLAYBACKSPEED
        };

        //Constructor to initialize the parameters for the device
        public Device(NameValueCollection collection)
        {
            deviceId = collection["identifier"];
            deviceType = collection["type"];
            deviceIP = collection["ipaddress"];
            deviceCloudEndPoint = collection["cloudendpoint"];
            authType = collection["authtype"];
            bearerToken = collection["bearertoken"];
            refreshToken = collection["refreshtoken"];
            deviceSDKPort = collection["sdkport"];
            deviceHttpPort = collection["httpport"];
            if (collection["https"] != null)
                httpsEnabled = (collection["https"].ToLower() == "true" ? true : false);
            tlsCertificate = collection["tlscertificate"];
            deviceRtspPort = collection["rtspport"];
            deviceRtspUsername = collection["rtspusername"];
            deviceRtspPassword = collection["rtsppassword"];
            deviceUser = collection["username"];
            devicePassword = collection["password"];
            string options = collection["connectionoptions"];
            
            if (options != null)
            {
                options = options.Replace('.', '+');
                options = options.Replace('_', '/');
                options = options.Replace('-', '=');
                byte[] opArray = Convert.FromBase64String(options);
                try
                {
                    connectionOptions = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(opArray));
                }
                catch (Exception ex)
                {
                    connectionOptions = null;
                }
            }
            
            if (collection["eventsubscription"] != null)
                eventsubscriptions = (collection["eventsubscription"].ToLower() == "true" ? true : false);
            callbackUrl = SessionManager.callBackUrl;

            //New effect
            SetLastAccess();
            timer = new System.Timers.Timer();
            // Tell the timer what to do when it fires.
            timer.Interval = 30000;
            timer.Elapsed += LastAccessCheck;
            timer.Enabled = true;
        }

        public Device(string deviceId, string deviceIP, string devicePort, string deviceUser, string devicePassword, string connectionOptions)
        {
            this.deviceId = deviceId;
            this.deviceIP = deviceIP;
            deviceSDKPort = devicePort;
            this.deviceUser = deviceUser;
            this.devicePassword = devicePassword;
            this.connectionOptions = connectionOptions;
            //New effect
            callbackUrl = SessionManager.callBackUrl;
            SetLastAccess();
            timer = new System.Timers.Timer();
            // Tell the timer what to do when it fires.
            timer.Interval = 30000;
            timer.Elapsed += LastAccessCheck;
            timer.Enabled = true;
        }

        private void LastAccessCheck(System.Object source, ElapsedEventArgs e)
        {
            Console.WriteLine("Timer for {0}: time - {1}", deviceId, e.SignalTime);
            TimeSpan span = DateTime.UtcNow.Subtract(lastAccess);
            if (span.Minutes > 2)
            {
                if (deviceConnectionState)
                {
                    bool value = false;
                    Console.WriteLine("Disconnecting: {0}", deviceId);
                    Disconnect(ref value);
                    if (value == true)
                    {
                        SetLastAccess();
                        deviceConnectionState = false;
                        SessionManager.instances.Remove(deviceId);
                    }
                }
                this.Dispose();
                return;
            }
        }

        public int GetQueueCount()
        {
            if (queue != null)
                return queue.Count;
            return -1;
        }

        public void ClearQueue()
        {
            queue.Clear();
        }

        //GetFrame
        public virtual FrameContents GetByteFrame()
        {
            return null;
        }
        public virtual string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            status = false;
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string Disconnect(ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        //IStream interface
        public virtual string LiveStream(string cameraIdentifier, bool flag, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string LiveControl(string liveId, string cameraIdentifier, int flag, string options, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string Playback(string cameraIdentifier, string startTime, string endTime, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string ClipList(string cameraIdentifier, string startTime, string endTime, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        //Audio interface
        public virtual string AudioAnnoucementControl(string cameraIdentifier, bool state, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string AudioPlayControl(string cameraIdentifier, bool state, string filePath, ref bool status)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        //Health and Status

        public virtual string Health(int healthLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1);
        }
        public virtual string Capability(int capabilityLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1);
        }
        public virtual string Status(int statusLevel = 0)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string QuadPic(string quadIdentifiers)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        public virtual string Snapshot(string cameraIdentifier, string time = "")
        {
            return ErrorResponse("Not Implemented", -1);
        }
        public virtual string Arming(int flag, bool state = true)
        {
            return ErrorResponse("Not Implemented", -1);
        }
        public virtual string Relay(string relayId, int flag, bool state = true)
        {
            return ErrorResponse("Not Implemented", -1);
        }

        //SDK version info
        public virtual string Version()
        {
            return ErrorResponse("Not Implemented", -1);
        }


        public bool SetLastAccess()
        {
            lastAccess = DateTime.UtcNow;
            return true;
        }

        private void Dispose()
        {
            timer.Enabled = false;
            timer.Dispose();
            GC.SuppressFinalize(this);
        }

        //Takes the next frame contents from the queue
        public string GetFrame()
        {
            if (queue != null)
            {
                if (queue.Count > 0)
                    return (string)queue.Dequeue();
                else
                    return null;
            }
            return null;
        }

        public bool GetDeviceConnectionState()
        {
            return deviceConnectionState;
        }

        private string ErrorResponse(string response = "Not Implemented", int errorCode = -1)
        {
            dynamic result = new ExpandoObject();
            result.errorFlag = true;
            result.errorCode = errorCode;
            result.response = response;
            string jsonResult = JsonConvert.SerializeObject(result);
            return jsonResult;
        }

        /*
           Normal response to the client once the processing completed in the proxy 
        */
        private string StandardJSONResponse(ExpandoObject response)
        {
            dynamic result = new ExpandoObject();
            result.errorFlag = false;
            result.response = response;
            string jsonResult = JsonConvert.SerializeObject(result);
            return jsonResult;
        }
    }
}
