using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using AvigilonDotNet;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// EventSubscriptionRequest: request payload for event subscription
    /// Supports filtering by event types/categories and start/end time
    /// </summary>
    public class EventSubscriptionRequest
    {
        /// <summary>
        /// Unique subscription identifier (required, non-empty)
        /// Used to identify this subscription for unsubscription
        /// </summary>
        [JsonProperty("identifier", Required = Required.Always)]
        public string Identifier { get; set; } = null!;

        /// <summary>
        /// Optional; when present its own Validate must pass.
        /// </summary>
        [JsonProperty("eventfilters")]
        public EventFilterRequest? EventFilters { get; set; }

        // Mandatory time interval for the subscription (optional when ContinuousPolling is true)
        [JsonProperty("eventIntervals")]
        public EventTimeInterval? EventIntervals { get; set; }

        // If true, start a background loop that refreshes these intervals every PollingInterval seconds.
        [JsonProperty("continuousPolling")]
        public bool ContinuousPolling { get; set; } = false;

        [JsonProperty("pollingInterval")]
        public int PollingInterval { get; set; } = 120; // seconds


        /// <summary>
        /// The rules run in order and the first failure is returned: identifier, then intervals
        /// when not polling, then the polling range, then filters.
        /// </summary>
        public (bool IsValid, string? ErrorMessage) Validate()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Identifier))
                {
                    return (false, "Identifier is required");
                }

                // If not continuous polling, Start/End range is mandatory
                if (!ContinuousPolling)
                {
                    // Intervals are checked only when polling is off; when polling is on they may
                    // be missing and are not validated.
                    if (EventIntervals == null)
                    {
                        return (false, "EventIntervals is mandatory when continuousPolling is false");
                    }

                    var r = EventIntervals.Validate();
                    if (!r.IsValid) return r;
                }

                // If continuousPolling enabled, validate polling interval bounds
                if (ContinuousPolling)
                {
                    // Accepts 5 to 3600 seconds inclusive, so at most one poll per hour; the value
                    // is ignored when polling is off.
                    if (PollingInterval < 5 || PollingInterval > 3600)
                    {
                        return (false, "PollingInterval must be between 5 and 3600 seconds");
                    }
                }

                if (EventFilters != null)
                {
                    var f = EventFilters.Validate();
                    if (!f.IsValid) return f;
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                // Any exception thrown by a nested Validate is reported as a failed validation,
                // not rethrown.
                return (false, $"Validation error: {ex.Message}");
            }
        }
    }
}
