/*
 * Holds a snapshot of the integration's health: connection flags, counters, stream and playback
 * counts, and a capped list of recent error lines. Callers set the flags and counters, then call
 * UpdateHealth to derive IsHealthy and Status from them. AddError feeds the error counters and the
 * list, and ErrorsLastHour keeps growing until ResetHourlyErrors is called. The factory methods
 * build a starting snapshot but leave the component flags false, so a later UpdateHealth reports
 * those as issues.
 */
using System;
using System.Collections.Generic;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// Health status information for Avigilon service
    /// </summary>
    public class AvigilonHealthStatus
    {
        public bool IsHealthy { get; set; }

        public bool IsConnected { get; set; }

        /// <summary>
        /// Free text until UpdateHealth overwrites it with "Healthy" or with "Unhealthy: " followed
        /// by the issues.
        /// </summary>
        public string Status { get; set; } = "Unknown";

        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        public string Version { get; set; } = "1.0.0";

        public string SDKVersion { get; set; } = string.Empty;

        public DateTime? LastConnectionAttempt { get; set; }

        public DateTime? LastSuccessfulConnection { get; set; }

        public int ConnectionAttempts { get; set; }

        public int FailedConnectionAttempts { get; set; }

        public int ActiveStreams { get; set; }

        public int ActivePlaybacks { get; set; }

        public long MemoryUsageBytes { get; set; }

        public int CpuUsagePercent { get; set; }

        public int TotalErrors { get; set; }

        public int ErrorsLastHour { get; set; }

        public List<string> RecentErrors { get; set; } = new List<string>();

        public string ConnectionStatus { get; set; } = "Disconnected";

        public bool SDKInitialized { get; set; }

        public bool ControlCenterAvailable { get; set; }

        public bool NVRConnected { get; set; }

        public bool TCPStreamingEnabled { get; set; }

        /// <summary>
        /// Create a healthy status
        /// </summary>
        public static AvigilonHealthStatus CreateHealthy()
        {
            // Only Status, IsHealthy and Timestamp are set here, so SDKInitialized,
            // ControlCenterAvailable and NVRConnected stay false. Calling UpdateHealth on this
            // object therefore turns it unhealthy with three issues.
            return new AvigilonHealthStatus
            {
                Status = "Healthy",
                IsHealthy = true,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Create an unhealthy status
        /// </summary>
        public static AvigilonHealthStatus CreateUnhealthy(string reason, string errorDetails = "")
        {
            var status = new AvigilonHealthStatus
            {
                Status = "Unhealthy",
                IsHealthy = false,
                Timestamp = DateTime.UtcNow
            };

            // The reason is kept only when details are given. It goes straight into RecentErrors
            // with no time stamp and does not raise TotalErrors or ErrorsLastHour, unlike
            // AddError.
            if (!string.IsNullOrEmpty(errorDetails))
            {
                status.RecentErrors.Add($"{reason}: {errorDetails}");
            }

            return status;
        }

        /// <summary>
        /// Update health based on current metrics
        /// </summary>
        public void UpdateHealth()
        {
            var issues = new List<string>();

            if (!SDKInitialized)
                issues.Add("SDK not initialized");

            if (!ControlCenterAvailable)
                issues.Add("Control center not available");

            if (!NVRConnected)
                issues.Add("NVR not connected");

            // Both limits are strict: 11 failed attempts or 101 total errors add an issue, while
            // 10 or 100 do not.
            if (FailedConnectionAttempts > 10)
                issues.Add("Multiple connection failures");

            if (TotalErrors > 100)
                issues.Add("High error count");

            if (issues.Count == 0)
            {
                Status = "Healthy";
                IsHealthy = true;
            }
            else
            {
                // Issues are joined in check order, so a missing SDK and NVR give "Unhealthy: SDK
                // not initialized, NVR not connected".
                Status = $"Unhealthy: {string.Join(", ", issues)}";
                IsHealthy = false;
            }

            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Add an error to the recent errors list
        /// </summary>
        public void AddError(string error)
        {
            TotalErrors++;
            ErrorsLastHour++;

            // Keep only last 10 recent errors
            if (RecentErrors.Count >= 10)
                RecentErrors.RemoveAt(0);

            // The oldest entry is dropped first, which keeps the list at 10. The stamp is UTC time
            // of day only, so entries from different days look alike.
            RecentErrors.Add($"{DateTime.UtcNow:HH:mm:ss} - {error}");
        }

        /// <summary>
        /// Reset hourly error counter
        /// </summary>
        public void ResetHourlyErrors()
        {
            // Only the hourly count is cleared; TotalErrors and RecentErrors keep their contents.
            ErrorsLastHour = 0;
        }

        /// <summary>
        /// Get a summary of the health status
        /// </summary>
        public string GetSummary()
        {
            return $"Status: {Status}, Streams: {ActiveStreams}, Playbacks: {ActivePlaybacks}, Errors: {TotalErrors}";
        }
    }
}
