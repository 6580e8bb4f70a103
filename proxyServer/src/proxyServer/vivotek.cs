using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using proxyServer.VivotekIntegration.Driver;
using System;
using System.Collections.Specialized;
using VideoOS.Platform;
namespace proxyServer
{
    /// <summary>
    /// Represents a Vivotek device, extending the Device class with Vivotek-specific functionality.
    /// </summary>
    public class Vivotek : Device
    {
        // SDK management object (only one instance of SDK can run at a time)
        private static readonly object _sdkLock = new object();
        private static bool _sdkInitialized = false;

        // Single SDK login ID (only one instance of SDK can run at a time)
        private static IntPtr _loginId = IntPtr.Zero;

        /// <summary>
        /// Holds the uniqueIdFromExternalSensor of the first object in sensorList (if any).
        /// Used to detect IP cameras: if the sensor's uniqueIdFromExternalSensor equals "IP", connection will fail.
        /// </summary>
        private string _firstSensorUniqueIdFromExternalSensor;

        /// <summary>
        /// Initializes a new instance of the Vivotek class with a given name-value collection.
        /// Parses sensorList and stores the first sensor object's uniqueIdFromExternalSensor if present.
        /// </summary>
        /// <param name="collection">Collection of initialization parameters.</param>
        public Vivotek(NameValueCollection collection) : base(collection)
        {
            try
            {
                string sensorListJson = collection["sensorList"];
                if (!string.IsNullOrEmpty(sensorListJson))
                {
                    JArray sensorList = JArray.Parse(sensorListJson);
                    if (sensorList != null && sensorList.Count > 0)
                    {
                        // Only the first element is inspected. If it is not a JSON object, the
                        // cast yields null and the null-conditional check below skips it without
                        // throwing.
                        JObject firstSensor = sensorList[0] as JObject;
                        Logger.Log($"Vivotek: firstSensor from sensorList: {firstSensor}", LogType.Default);
                        if (firstSensor?["uniqueIdFromExternalSensor"] != null)
                        {
                            _firstSensorUniqueIdFromExternalSensor = firstSensor["uniqueIdFromExternalSensor"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any parse failure, such as malformed JSON or a top-level value that is not an
                // array, is swallowed here. The device is then treated as having no IP first
                // sensor instead of failing construction.
                _firstSensorUniqueIdFromExternalSensor = null;
            }
        }

        /// <summary>
        /// Connects to the Vivotek device and optionally subscribes to events.
        /// If the first sensor's uniqueIdFromExternalSensor equals "IP", connection is refused and an error is returned.
        /// </summary>
        /// <param name="eventSubscription">Indicates whether to subscribe to device events.</param>
        /// <param name="status">Output parameter to hold the connection status.</param>
        /// <param name="eventList">Optional list of events to subscribe to.</param>
        /// <returns>A response string (JSON or XML) indicating connection status.</returns>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                // The check is case-insensitive, so "ip" or "Ip" in the first sensor also refuses
                // the connection. A null or empty id, including one cleared by a parse failure in
                // the constructor, lets the connection proceed.
                if (!string.IsNullOrEmpty(_firstSensorUniqueIdFromExternalSensor)
                    && string.Equals(_firstSensorUniqueIdFromExternalSensor, "IP", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log($"Vivotek Connect: Error connecting - first sensor is IP camera (deviceId={deviceId})", LogType.Error);
                    status = false;
                    // The returned error reuses the -1 code that the other failure paths use, so
                    // callers cannot tell this refusal from an SDK or exception failure by code
                    // alone.
                    return ErrorResponse($"Vivotek: Connect failed try to ip camera", -1, deviceId);
                }

                VivotekIntegration.Driver.ConnectDevice connectDevice = new VivotekIntegration.Driver.ConnectDevice();
                // The lock, the initialized flag and the login handle are static and passed by
                // ref, so every Vivotek instance shares one SDK session; a connect on one device
                // replaces the handle seen by all others.
                return connectDevice.Connect(deviceIP, deviceUser, devicePassword, deviceHttpPort, deviceId, ref status, ref deviceConnectionState, _sdkLock, ref _sdkInitialized, ref _loginId);
            }
            catch (Exception ex)
            {
                // Both the out status and the instance connection flag are reset, so later
                // GetDeviceInfo and ClipList calls refuse until a successful connect.
                status = false;
                deviceConnectionState = false;
                return ErrorResponse($"Vivotek: Connect failed - {ex.Message}", -1, deviceId);
            }
        }

        /// <summary>
        /// Disconnects from the Vivotek device.
        /// </summary>
        /// <param name="status">Output parameter to hold the disconnection status.</param>
        /// <returns>A response string (JSON or XML) indicating disconnection status.</returns>
        public override string Disconnect(ref bool status)
        {
            try
            {
                VivotekIntegration.Driver.ConnectDevice connectDevice = new VivotekIntegration.Driver.ConnectDevice();
                return connectDevice.Disconnect(deviceId, ref status, ref deviceConnectionState, _sdkLock, ref _loginId);
            }
            catch (Exception ex)
            {
                Logger.Log($"Vivotek Disconnect: Error disconnecting from Vivotek device: {ex.Message}", LogType.Error);
                Logger.Log($"Vivotek Disconnect: Stack trace: {ex.StackTrace}", LogType.Error);

                // Safe cleanup even on error
                lock (_sdkLock)
                {
                    // The shared handle is cleared under the same lock the driver receives, so a
                    // failed disconnect still leaves later calls seeing a not-connected state. The
                    // SDK side is not logged out here.
                    _loginId = IntPtr.Zero;
                }
                // The instance flag is outside the lock because it belongs to this object, not to
                // the shared SDK state.
                deviceConnectionState = false;

                return ErrorResponse($"Vivotek: Failed to disconnect: {ex.Message}", -1, deviceId);
            }
        }

        /// <summary>
        /// Retrieves device information from the connected Vivotek device.
        /// </summary>
        /// <returns>JSON object containing device information or error.</returns>
        public override string GetDeviceInfo()
        {
            try
            {
                // Both flags are checked because the login handle is shared. One instance can be
                // marked connected while another instance's disconnect has already zeroed the
                // handle.
                if (!deviceConnectionState || _loginId == IntPtr.Zero)
                {
                    return ErrorResponse("Vivotek: Device not connected", -1, deviceId);
                }

                VivotekIntegration.Driver.DeviceInfo deviceInfo = new VivotekIntegration.Driver.DeviceInfo();
                return deviceInfo.GetDeviceInfo(_loginId, deviceId, deviceType);
            }
            catch (Exception ex)
            {
                return ErrorResponse($"Vivotek: GetDeviceInfo failed: {ex.Message}", -1, deviceId);
            }
        }

        /// <summary>
        /// Controls the PTZ (Pan-Tilt-Zoom) of a Vivotek device.
        /// </summary>
        /// <param name="cameraIdentifier">Camera identifier.</param>
        /// <param name="action">PTZ action (e.g., LEFT, RIGHT, UP, DOWN).</param>
        /// <param name="momemtSpeed">PTZ speed.</param>
        /// <returns>JSON object containing PTZ control result or error.</returns>
        public override string ptzControl(string cameraIdentifier, string action, double momemtSpeed)
        {
            VivotekIntegration.Driver.Ptz ptz = new VivotekIntegration.Driver.Ptz();
            // No connection check or try/catch exists at this level; the connection flag and the
            // handle are passed through for the driver to judge, and any exception propagates to
            // the caller.
            return ptz.ContinuousControl(_loginId, deviceConnectionState, deviceId, cameraIdentifier, action, momemtSpeed);
        }

        /// <summary>
        /// Controls the PTZ (Pan-Tilt-Zoom) of a Vivotek device via HTTP query parameters.
        /// </summary>
        /// <param name="queryString">Query parameters containing PTZ control and speed.</param>
        /// <returns>JSON object containing PTZ control result or error.</returns>
        public override string ptzControl(NameValueCollection queryString)
        {
            VivotekIntegration.Driver.Ptz ptz = new VivotekIntegration.Driver.Ptz();
            // As with the continuous overload, connection state and error handling are left to the
            // driver.
            return ptz.HttpControl(_loginId, deviceConnectionState, deviceId, queryString);
        }

        /// <summary>
        /// Retrieves a list of video clips from the Vivotek device based on the provided query parameters.
        /// </summary>
        /// <param name="queryString">NameValueCollection containing query parameters (startDate, startTime, endDate, endTime, cameraId).</param>
        /// <returns>JSON response with clip list or an error response.</returns>
        public override string ClipList(NameValueCollection queryString)
        {
            Logger.Log($"Vivotek ClipList: queryString: {queryString}", LogType.Default);

            // Check connection status
            if (!deviceConnectionState || _loginId == IntPtr.Zero)
            {
                return ErrorResponse("Vivotek: Device not connected", -1, deviceId);
            }

            try
            {
                VivotekIntegration.Driver.RecordingSearch recordingSearch = new VivotekIntegration.Driver.RecordingSearch();
                return recordingSearch.GetClipList(_loginId, queryString, deviceId);
            }
            catch (Exception ex)
            {
                return ErrorResponse($"Vivotek: ClipList failed: {ex.Message}", -1, deviceId);
            }
        }
    }
}
