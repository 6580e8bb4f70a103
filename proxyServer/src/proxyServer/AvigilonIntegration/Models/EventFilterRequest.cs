using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// Event filter request for controlling which events to subscribe to
    /// </summary>
    public class EventFilterRequest
    {
        /// <summary>
        /// List of event types to include in the subscription
        /// If empty, all event types will be included
        /// </summary>
        [JsonProperty("EventTypes")]
        public List<string> EventTypes { get; set; } = new List<string>();

        /// <summary>
        /// List of event categories to include in the subscription
        /// If empty, all categories will be included
        /// </summary>
        [JsonProperty("EventCategories")]
        public List<string> EventCategories { get; set; } = new List<string>();

        /// <summary>
        /// Validate the event filter request
        /// </summary>
        /// <returns>Tuple indicating validity and error message</returns>
        public (bool IsValid, string ErrorMessage) Validate()
        {
            // If both arrays are empty, that's valid - subscribe to everything
            if ((EventTypes == null || EventTypes.Count == 0) && 
                (EventCategories == null || EventCategories.Count == 0))
            {
                // Null lists are treated the same as empty ones, so a payload that omits both
                // fields subscribes to everything.
                return (true, null);
            }

            // Validate event types if provided
            if (EventTypes != null && EventTypes.Count > 0)
            {
                var validEventTypes = GetValidEventTypes();
                foreach (var eventType in EventTypes)
                {
                    // Matching ignores case, so "devicemotionstart" passes; ToEventTypeDictionary
                    // later sends on the canonical casing.
                    if (!validEventTypes.Contains(eventType))
                    {
                        // Stops at the first unknown entry, so only one bad value is reported per
                        // call; category checks are skipped when a type fails.
                        return (false, $"Invalid event type: {eventType}");
                    }
                }
            }

            // Validate event categories if provided
            if (EventCategories != null && EventCategories.Count > 0)
            {
                var validCategories = GetValidEventCategories();
                foreach (var category in EventCategories)
                {
                    if (!validCategories.Contains(category))
                    {
                        return (false, $"Invalid event category: {category}");
                    }
                }
            }

            return (true, null);
        }

        /// <summary>
        /// A fresh set is built on every Validate call; any event type added here must also exist
        /// in the Avigilon API or subscriptions with it will be passed through but not understood.
        /// </summary>
        private HashSet<string> GetValidEventTypes()
        {
            return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Unknown",
                // Application events
                "ApplicationServerStart", "ApplicationServerStop", "ApplicationBadShutdown", "ApplicationLicenseExpiry",
                // Database events
                "DbEnvironmentRecovered", "DbEnvironmentDeleted", "DbReindex", "DbLost", "DbEnvironmentDeleteWithDbs",
                // Device events
                "DeviceConnected", "DeviceDigitalInputOff", "DeviceDigitalInputOn", "DeviceDisconnected", 
                "DeviceFwUpgradeDone", "DeviceFwUpgradeError", "DeviceFwUpgradeStarted", "DeviceLprMatch",
                "DeviceLprPlateFound", "DeviceLprPlateLost", "DeviceMotionStart", "DeviceMotionStop",
                "DeviceRecordingStarted", "DeviceRecordingStopped", "DeviceRecordInterrupted", "DeviceRecordRestored",
                "DeviceVideoSignalLost", "DeviceVideoSignalRestored", "DeviceTextSourceEvent", 
                "DeviceTextTransactionStart", "DeviceTextTransactionEnd", "DeviceCommunicationLost",
                "DeviceCommunicationRestored", "DeviceConnectionError", "DeviceConnectionRestored",
                "DeviceNoData", "DeviceNoDataRecovered", "DevicePacketsLost", "DevicePacketsRecovered",
                "DeviceFailoverStarted", "DeviceFailoverStopped", "DevicePresetTourStarted", "DevicePresetTourStopped",
                "DeviceAnalyticsStart", "DeviceAnalyticsStop", "DeviceTampering", "DeviceObsoleteFirmware",
                "DevicePresenceDwellStarted", "DevicePresenceDwellStopped", "DevicePresenceStarted", "DevicePresenceStopped",
                "DeviceUmdStarted", "DeviceUmdStopped", "DevicePaused", "DeviceResumed", "DeviceAnomalyStart",
                "DeviceAnomalyStop", "DeviceClassifiedObjectAnomalyStart", "DeviceClassifiedObjectAnomalyStop",
                "DeviceFaceMatchStart", "DeviceFaceMatchStop", "DeviceFacetStart", "DeviceFacetStop",
                "DeviceLprPlateUpdate",
                // Storage events
                "StorageInitError", "StorageLowDiskSpace", "StorageBackupStarted", "StorageBackupEnded",
                "StorageUpgradeDataStarted", "StorageUpgradeDataEnded", "StorageRecoveryStarted", "StorageRecoveryEnded",
                "StorageWriteQueueFull", "StorageWritesBlocked", "StorageWritesFailed", "StorageVolumeFailed",
                "StorageVolumeRestored", "StorageCreateBookmarkFailed",
                // System events
                "SystemEmailError", "SystemNetInterfaceAdded", "SystemNetInterfaceRemoved", "SystemLowResources",
                "SystemPluginLoadError", "SystemServerDisconnected", "SystemServerIncompatible", "SystemHardwareError",
                "SystemServerConnectionLost", "SystemActiveDirectorySync", "SystemAnalyticsQueueFull",
                "SystemAnalyticsConnectionLost",
                // User events
                "UserLogin", "UserLogout", "UserLicensePlateWatchlist", "UserLoginFailure", "UserAccessVideoLive",
                "UserAccessVideoRecorded", "UserMetadataRetentionChanged",
                // Alarm events
                "AlarmAcknowledged", "AlarmTriggered", "AlarmAssigned", "AlarmUnassigned", "AlarmPurged",
                "AlarmRecordStart", "AlarmRecordEnd"
            };
        }

        /// <summary>
        /// Categories are checked independently of types; nothing enforces that a listed type
        /// belongs to a listed category.
        /// </summary>
        private HashSet<string> GetValidEventCategories()
        {
            return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Unknown",
                "Application", 
                "Database",
                "Device",
                "Storage",
                "System",
                "User",
                "Alarm"
            };
        }

        /// <summary>
        /// Convert to Dictionary format expected by Avigilon API for event types
        /// </summary>
        /// <returns>Dictionary where keys are event type names and values are true</returns>
        public Dictionary<string, bool> ToEventTypeDictionary()
        {
            // Known names are mapped to their canonical casing, so "UserLogin" and "userlogin"
            // collapse to one key, as does a repeated identical entry.
            var dictionary = new Dictionary<string, bool>();
            if (EventTypes != null)
            {
                var validEventTypes = GetValidEventTypes();
                foreach (var eventType in EventTypes)
                {
                    // Runs no validation itself; call Validate first or unknown names are passed
                    // through unchanged.
                    var canonicalType = validEventTypes.FirstOrDefault(t => string.Equals(t, eventType, System.StringComparison.OrdinalIgnoreCase)) ?? eventType;
                    dictionary[canonicalType] = true;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Convert to Dictionary format expected by Avigilon API for event categories
        /// </summary>
        /// <returns>Dictionary where keys are event category names and values are true</returns>
        public Dictionary<string, bool> ToEventCategoryDictionary()
        {
            var dictionary = new Dictionary<string, bool>();
            if (EventCategories != null)
            {
                var validCategories = GetValidEventCategories();
                foreach (var category in EventCategories)
                {
                    var canonicalCategory = validCategories.FirstOrDefault(c => string.Equals(c, category, System.StringComparison.OrdinalIgnoreCase)) ?? category;
                    dictionary[canonicalCategory] = true;
                }
            }
            return dictionary;
        }
    }
}
