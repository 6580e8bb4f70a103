/*
 * Plain data holders: InitializeClient copies the address, port and credentials from
 * ClientParameters into its SDK login info and returns ClientResponse with the outcome and device
 * handle. Response, ChannelList and DeviceDetails are mostly plain fields; the one computed member
 * is Response.isSuccess.
 */
namespace Torrolor.Utils
{
    public class ChannelList {
        public string name;
        public int enabled;
        public bool ptzEnabled;
        public bool audioCapable;
    }
    public class DeviceDetails {
        public string name;
        public string model;
        public string firmwareVersion;
        public string firmwareLastUpdate;
        public int armState;
        public bool audioCapable;
        public string sensorCount;
        public string activeCameraCount;
        public string totalCount;
        public System.Collections.Generic.List<ChannelList> sensorList;
        public string timeZone;
        public bool dstEnabled;
        public int diskCount;
        public int freeDiskSize;
    }
    public class ClientParameters
    {
        public string deviceId;
        public string ipAddress;
        /// <summary>
        /// InitializeClient copies port unchanged into the SDK login structure and checks no range,
        /// so a bad value only surfaces as a failed login.
        /// </summary>
        public int port;
        public string userName;
        public string password;
        public string callbackUrl;
        public string sdkEndpoint;
        public int sdkPort;
        public bool isEventSubscribed;
    }

    /// <summary>
    /// data is set only on success; failed calls leave it null.
    /// </summary>
    public class ClientResponse
    {
        public bool isSuccess;
        public string message;
        public GeneralDef.DeviceInfo data;
    }

    public class Response
    {
        public int deviceId;
        public bool error;
        public string Version;
        public object data;
        /// <summary>
        /// With these defaults a new Response already reads isSuccess true and statusCode 200 until
        /// status is set to anything other than "Success".
        /// </summary>
        public string status = "Success";
        public int statusCode = 200;
        public string message = "Not implemented";
        /// <summary>
        /// Derived from status and true only while status equals "Success", independent of error
        /// and statusCode.
        /// </summary>
        public bool isSuccess
        {
            get {
                return status == "Success";
            }
        }
    }
}
