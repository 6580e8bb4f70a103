/*
 * Device-level API that each integration exposes to the proxy, where every operation returns its
 * response as a string. Most operations come in pairs: a typed overload and one that takes a
 * NameValueCollection, so a request's query parameters can be handed over whole. Connect and
 * Disconnect report success through a ref bool in addition to the string they return. Live
 * sessions and playbacks are later addressed by the id strings used with them.
 */
using System;
using System.Collections.Specialized;
namespace proxyServer
{
    public interface IDevice
    {
        /// <summary>
        /// The status flag is written through ref, and eventList is an optional argument.
        /// </summary>
        string Connect(bool eventSubscription, ref bool status, string eventList = "");
        string Disconnect(ref bool status);

        // Live Streaming APIs
        string LiveStream(string cameraIdentifier, bool flag, string streamingid, int startPort, int endPort,
            StreamingMediaType streamingMediaType, bool disconnectCheck);

        string LiveStream(NameValueCollection queryString);

        // WebSocket status check
        bool SocketStatus(string streamingID);
        /// <summary>
        /// The bool reports whether a camera was found, and camid is filled through ref.
        /// </summary>
        bool GetCamIdFromStreamingID(string streamingID, ref string camid);
        /// <summary>
        /// When isPause is true the live stream pauses; when it is false the stream resumes.
        /// </summary>
        bool LivePlayPause(string streamingID, bool isPause);
        string ProfileChange(NameValueCollection queryString);

        // Live Streaming Control APIs
        string LiveControl(string liveId, string cameraIdentifier, int flag, string options);
        /// <summary>
        /// This takes the same request as the typed overload, read from query parameters instead of
        /// arguments.
        /// </summary>
        string LiveControl(NameValueCollection queryString);

        // Playback APIs
        string Playback(string cameraIdentifier, string startTime, string endTime);
        string Playback(NameValueCollection queryString);

        // Playback Control APIs
        string PlaybackControl(string playbackId, string cameraIdentifier, int flag, string options);
        string PlaybackControl(NameValueCollection queryString);

        // PTZ Control APIs
        string ptzControl(string cameraId, string preset);
        /// <summary>
        /// This overload moves by action name at a given speed, while the two-string one works with
        /// a preset.
        /// </summary>
        string ptzControl(string cameraIdentifier, string action, double momemtSpeed);
        string ptzControl(NameValueCollection queryString);

        // Clip Management
        string ClipList(string identifier, string camid, string startTime, string endTime);
        string ClipList(string cameraIdentifier, string startTime, string endTime);
        string ClipList(NameValueCollection queryString);

        /// <summary>
        /// The downloadPath tells the device integration where the clip is written.
        /// </summary>
        string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath);
        string ClipDownload(NameValueCollection queryString);

        // Audio Control APIs
        string AudioAnnoucementControl(string cameraIdentifier, bool state);
        string AudioAnnoucementControl(string cameraId, bool state, string connectionType);
        /// <summary>
        /// This adds an isCloudOnly flag to the connectionType overload.
        /// </summary>
        string AudioAnnoucementControl(string cameraId, bool state, string connectionType, bool isCloudOnly);
        string AudioAnnoucementControl(NameValueCollection queryString);

        string AudioPlayControl(string cameraIdentifier, bool state, string filePath);
        string AudioPlayControl(NameValueCollection queryString);

        // Health Status
        string Health(int healthLevel = 0);
        /// <summary>
        /// A plain Health() call binds to the int overload with level 0, because this bool version
        /// has no default.
        /// </summary>
        string Health(bool pullHealth);
        string Health(NameValueCollection queryString);
        /// <summary>
        /// The default capabilityLevel is 0.
        /// </summary>
        string Capability(int capabilityLevel = 0);

        // Status
        string Status(int statusLevel = 0);

        // Snapshot APIs
        string QuadPic(string quadIdentifiers);
        /// <summary>
        /// This form picks snapshots by camera index and count, while the string form takes a list
        /// of identifiers.
        /// </summary>
        string QuadPic(int cameraIndex, int snapCount);
        string QuadPic(NameValueCollection queryString);

        /// <summary>
        /// Time is optional, so Snapshot(id) passes the declared default.
        /// </summary>
        string Snapshot(string cameraIdentifier, string time = "");
        string Snapshot(NameValueCollection queryString);

        // Vendor specific config
        string GetConfig(NameValueCollection queryString);

        // Alarm/Arming
        string Arming(int flag, bool state = true);
        /// <summary>
        /// This is the query-string form; the typed Arming defaults state to true.
        /// </summary>
        string Arming(NameValueCollection queryString);

        // Relay
        string Relay(string relayId, int flag, bool state = true);
        /// <summary>
        /// In the typed Relay, state also defaults to true.
        /// </summary>
        string Relay(NameValueCollection queryString);

        // Execute
        string Execute(NameValueCollection queryString);

        // Custom Actions/Generic
        string Version(NameValueCollection queryString);
        /// <summary>
        /// This parameterless form sits alongside the query-string overload.
        /// </summary>
        string Version();
        /// <summary>
        /// This returns device details as a string and takes no arguments.
        /// </summary>
        string GetDeviceInfo();

        // Diagnostics
        object CustomDiagnostics();
    }
}
