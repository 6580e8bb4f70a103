/*
 * Builds a description of a connected Hikvision device and its channels from the SDK manager's
 * device-info structure, and also a fixed capabilities report. Initialize must be given the SDK
 * manager before Discover or GetCapabilities is called. If the manager is missing or not
 * connected, both methods return an error object with errorCode -1 instead of throwing. Discover
 * returns a dynamic ExpandoObject, while GetCapabilities returns the same kind of object
 * serialized to JSON with Newtonsoft. Exceptions in either method are logged and turned into that
 * same error shape.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using proxyServer.Common.DriverInterfaces;
using proxyServer.Common;


namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Device information provider for Hikvision DVR/NVR
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {

        /// <summary>
        /// Stored by the owner constructor but not read by any member shown here.
        /// </summary>
        private readonly Device _owner;
        /// <summary>
        /// Null until Initialize runs; both public methods treat null as "not connected".
        /// </summary>
        private HikvisionSDKManager _sdkManager;

        /// <summary>
        /// Leaves both _owner and _sdkManager null.
        /// </summary>
        public DeviceInfo() { }
        public DeviceInfo(Device owner)
        {
            this._owner = owner;
        }

        /// <summary>
        /// Initialize device information with SDK Manager
        /// </summary>
        public void Initialize(HikvisionSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Discover device information and channels
        /// </summary>
        public object Discover(object device)
        {
            try
            {
                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("DeviceInfo: SDK Manager not connected", LogType.Error);
                    return CreateErrorResponse("Device not connected");
                }

                // The count and byte-array fields read below all come from this one structure.
                var deviceInfo = _sdkManager.GetDeviceInfo();


                dynamic info = new System.Dynamic.ExpandoObject();
                info.errorCode = 0;
                info.errorMessage = "Success";
                info.deviceType = "Hikvision";
                // The serial is a fixed-size byte buffer, so after ASCII decoding the trailing NUL
                // padding is trimmed off.
                info.serialNumber = Encoding.ASCII.GetString(deviceInfo.sSerialNumber).TrimEnd('\0');
                info.firmwareVersion = $"{deviceInfo.byDVRType}.{deviceInfo.byDVRType}";
                info.totalChannels = deviceInfo.byChanNum;
                // The IP channel count is split into a low byte and a high byte. For example,
                // byIPChanNum 32 and byHighDChanNum 1 give 32 + 256 = 288.
                info.totalIPChannels = deviceInfo.byIPChanNum + (256 * deviceInfo.byHighDChanNum);
                info.startChannel = deviceInfo.byStartChan;
                info.startDigitalChannel = deviceInfo.byStartDChan;
                info.alarmInputs = deviceInfo.byAlarmInPortNum;
                info.alarmOutputs = deviceInfo.byAlarmOutPortNum;
                info.diskNumber = deviceInfo.byDiskNum;

                // Build channel list
                var channels = new List<object>();

                // Analog channels
                int analogChannelCount = deviceInfo.byChanNum;
                // Analog channelIds run from 0 to count-1, and each channelNumber is shifted by
                // byStartChan. With a start of 1, id 0 becomes channel number 1.
                for (int i = 0; i < analogChannelCount; i++)
                {
                    dynamic channel = new System.Dynamic.ExpandoObject();
                    channel.channelId = i;
                    channel.channelNumber = i + deviceInfo.byStartChan;
                    channel.channelType = "Analog";
                    channel.enabled = true;
                    channels.Add(channel);
                }

                // Digital channels (IP)
                int digitalChannelCount = deviceInfo.byIPChanNum + (256 * deviceInfo.byHighDChanNum);
                for (int i = 0; i < digitalChannelCount; i++)
                {
                    dynamic channel = new System.Dynamic.ExpandoObject();
                    // IP channelIds continue after the analog ones so that ids stay unique across
                    // the list. With 4 analog channels, the first IP channel gets id 4.
                    channel.channelId = analogChannelCount + i;
                    // IP channel numbers are offset from zero-based indexes by the device's first
                    // digital channel number.
                    channel.channelNumber = i + deviceInfo.byStartDChan;
                    channel.channelType = "IP";
                    channel.enabled = true;
                    channels.Add(channel);
                }

                info.channels = channels;
                // Equals the analog count plus the IP count built above.
                info.totalChannelCount = channels.Count;

                Logger.Log($"DeviceInfo discovered: {channels.Count} channels", LogType.Default);

                return info;
            }
            catch (Exception ex)
            {
                Logger.Log($"DeviceInfo error: {ex.Message}", LogType.Error);
                // Any failure is returned as an error object rather than rethrown, so callers must
                // check errorCode.
                return CreateErrorResponse($"Discovery failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Get device capabilities
        /// </summary>
        public string GetCapabilities()
        {
            try
            {
                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("DeviceInfo: SDK Manager not connected", LogType.Error);
                    // The error object is serialized so that every path returns a JSON string.
                    return JsonConvert.SerializeObject(CreateErrorResponse("Device not connected"));
                }

                dynamic capabilities = new System.Dynamic.ExpandoObject();
                capabilities.errorCode = 0;
                // These feature flags are constants; only the connection check above depends on
                // the device.
                capabilities.streaming = true;
                capabilities.playback = true;
                capabilities.ptz = true;
                capabilities.audio = true;
                capabilities.snapshot = true;
                capabilities.recording = true;
                capabilities.clipList = true;
                capabilities.clipDownload = true;
                capabilities.eventSubscription = false;
                capabilities.relay = false;
                capabilities.arming = false;
                return JsonConvert.SerializeObject(capabilities);
            }
            catch (Exception ex)
            {
                Logger.Log($"GetCapabilities error: {ex.Message}", LogType.Error);
                return JsonConvert.SerializeObject(CreateErrorResponse("Get capabilities failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Create error response
        /// error code and error message only.
        /// </summary>
        private object CreateErrorResponse(string message)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            // -1 marks failure, as opposed to the 0 that successful responses set.
            response.errorCode = -1;
            response.errorMessage = message;
            return response;
        }
    }
}
