/*
 * Checks and converts a time window given as two epoch-millisecond strings. Validate requires both
 * values to be present and to parse as long integers, with start strictly before end and a span of
 * at most 30 days. The Get methods turn each value into a UTC DateTime and fall back to the
 * current time when parsing fails.
 */
using System;
using Newtonsoft.Json;

namespace proxyServer.AvigilonIntegration.Models
{
    public class EventTimeInterval
    {
        /// <summary>
        /// Start time as epoch milliseconds (string)
        /// </summary>
        [JsonProperty("StartEpochMs")]
        public string StartEpochMs { get; set; }
        
        /// <summary>
        /// End time as epoch milliseconds (string)
        /// </summary>
        [JsonProperty("EndEpochMs")]
        public string EndEpochMs { get; set; }
        
        public (bool IsValid, string ErrorMessage) Validate()
        {
            if (string.IsNullOrWhiteSpace(StartEpochMs))
            {
                return (false, "StartEpochMs is required in eventIntervals");
            }
            
            if (string.IsNullOrWhiteSpace(EndEpochMs))
            {
                return (false, "EndEpochMs is required in eventIntervals");
            }
            
            if (!long.TryParse(StartEpochMs, out long startSeconds))
            {
                return (false, "StartEpochMs must be a valid epoch milliseconds value");
            }
            
            if (!long.TryParse(EndEpochMs, out long endSeconds))
            {
                return (false, "EndEpochMs must be a valid epoch milliseconds value");
            }
            
            // Equal values are rejected, so a valid window is never empty.
            if (startSeconds >= endSeconds)
            {
                return (false, "StartEpochMs must be less than EndEpochMs");
            }
            
            // A span of exactly 30 days (2,592,000,000 ms) passes, while one more millisecond
            // fails.
            if (TimeSpan.FromMilliseconds(endSeconds - startSeconds).TotalDays > 30)
            {
                return (false, "Time interval cannot exceed 30 days");
            }
            
            return (true, null);
        }
        
        /// <summary>
        /// Convert epoch milliseconds string to DateTime
        /// </summary>
        /// <returns>DateTime in UTC</returns>
        public DateTime GetStartDateTime()
        {
            if (long.TryParse(StartEpochMs, out long startSeconds))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(startSeconds).UtcDateTime;
            }
            // An unparseable start returns the current time rather than failing.
            return DateTime.UtcNow;
        }
        
        /// <summary>
        /// Convert epoch milliseconds string to DateTime
        /// </summary>
        /// <returns>DateTime in UTC</returns>
        public DateTime GetEndDateTime()
        {
            if (long.TryParse(EndEpochMs, out long endSeconds))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(endSeconds).UtcDateTime;
            }
            // Together with the start fallback, two unparseable values give a window from now to
            // five minutes ahead.
            return DateTime.UtcNow.AddMinutes(5);
        }
    }
}
