/*
 * Builds device discovery and capability reports as dynamic ExpandoObject records: Discover
 * returns the record as an object, and GetCapabilities returns it serialized to a JSON string.
 * Initialize must supply a connected SDK manager first; until then both methods return an error
 * record with errorCode -1. Discover takes the serial number from the owning receiver and the
 * channel count from the SDK manager. Any exception is logged and turned into the same error
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// Handles device information and capabilities
    /// </summary>
    public class DeviceInfo : Common.DriverInterfaces.IDeviceInfo
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so Discover's read of
        /// DeviceSerial then throws and lands in its catch.
        /// </summary>
        private readonly DorderixProConnectReceiver _owner;
        private DorderixProConnectSDKManager _sdkManager;

        public DeviceInfo() { }

        public DeviceInfo(DorderixProConnectReceiver owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Initialize with SDK manager
        /// </summary>
        public void Initialize(DorderixProConnectSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Discover device and channels
        /// </summary>
        public object Discover(object device)
        {
            try
            {
                // The null test runs first so IsConnected is never called on a missing manager;
                // either failure yields an error record rather than an exception.
                if (_sdkManager == null || !_sdkManager.IsConnected())
                {
                    Logger.Log("DeviceInfo: SDK Manager not connected", LogType.Error);
                    return CreateErrorResponse("Device not connected");
                }

                dynamic result = new ExpandoObject();
                result.errorCode = 0;
                result.errorMessage = "Success";
                result.deviceType = "DorderixProConnect";
                result.serialNumber = _owner.DeviceSerial;
                result.firmwareVersion = "1.0";
                result.totalChannels = _sdkManager.GetTotalChannels();

                // Get channels
                var channels = new List<object>();
                // Builds one entry per channel, where channelId is zero-based and channelNumber is
                // one-based; with 4 channels, the ids are 0 to 3 and the numbers are 1 to 4.
                var totalChannels = _sdkManager.GetTotalChannels();

                // A count of zero or less skips the loop, leaving an empty channels list and a
                // totalChannelCount of 0.
                for (int i = 0; i < totalChannels; i++)
                {
                    dynamic channel = new ExpandoObject();
                    channel.channelId = i;
                    channel.channelNumber = i + 1;
                    channel.channelType = "IP";
                    channel.enabled = true;

                    channels.Add(channel);
                }

                result.channels = channels;
                result.totalChannelCount = channels.Count;

                Logger.Log($"DeviceInfo discovered: {channels.Count} channels", LogType.Default);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"DeviceInfo error: {ex.Message}", LogType.Error);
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
                    // The error record is serialized here too, so every return from this method is
                    // a JSON string.
                    return JsonConvert.SerializeObject(CreateErrorResponse("Device not connected"));
                }

                // These flags are fixed values; the SDK manager is only consulted for the
                // connection check above.
                dynamic capabilities = new ExpandoObject();
                capabilities.errorCode = 0;
                capabilities.streaming = true;
                capabilities.playback = true;
                capabilities.ptz = true;
                capabilities.audio = true;
                capabilities.snapshot = true;
                capabilities.recording = true;
                capabilities.clipList = true;
                capabilities.clipDownload = true;
                capabilities.eventSubscription = false;
                capabilities.relay = true;
                capabilities.arming = false;

                Logger.Log("Capabilities retrieved successfully", LogType.Default);

                return JsonConvert.SerializeObject(capabilities);
            }
            catch (Exception ex)
            {
                Logger.Log($"GetCapabilities error: {ex.Message}", LogType.Error);
                return JsonConvert.SerializeObject(CreateErrorResponse($"Get capabilities failed: {ex.Message}"));
            }
        }

        /// <summary>
        /// Shared by both public methods; errorCode -1 marks failure, as opposed to the 0 set on
        /// success.
        /// </summary>
        private object CreateErrorResponse(string message)
        {
            dynamic response = new ExpandoObject();
            response.errorCode = -1;
            response.errorMessage = message;
            return response;
        }
    }
}
