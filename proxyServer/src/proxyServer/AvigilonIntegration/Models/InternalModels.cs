/*
 * Small result and state types. ValidationResult and SubscriptionResult pair a success flag with
 * either a payload or an error text. PollingState tracks the start of the next query window. A
 * continuous state moves forward at most one interval per update and never stops by itself, while
 * a fixed state jumps to any given time and stops once it reaches its end.
 */
using System;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// Represents the result of request validation
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        /// <summary>
        /// Null on success; only Failure sets it.
        /// </summary>
        public string ErrorResponse { get; set; }
        
        public static ValidationResult Success() => new ValidationResult { IsValid = true };
        public static ValidationResult Failure(string errorResponse) => new ValidationResult { IsValid = false, ErrorResponse = errorResponse };
    }

    /// <summary>
    /// Represents the result of subscription creation
    /// </summary>
    public class SubscriptionResult
    {
        public bool IsSuccess { get; set; }
        public string SubscriptionId { get; set; }
        public string ErrorMessage { get; set; }
        
        public static SubscriptionResult Success(string subscriptionId) => new SubscriptionResult { IsSuccess = true, SubscriptionId = subscriptionId };
        public static SubscriptionResult Failure(string errorMessage) => new SubscriptionResult { IsSuccess = false, ErrorMessage = errorMessage };
    }

    /// <summary>
    /// Contains state information for polling operations
    /// </summary>
    public class PollingState
    {
        public DateTime LastQueryTime { get; private set; }
        public DateTime? FixedEndTime { get; private set; }
        public bool ContinuousPolling { get; private set; }
        public int PollingIntervalSeconds { get; private set; }
        
        public static PollingState CreateContinuous(DateTime startTime, int intervalSeconds)
        {
            // The first window starts one interval before startTime, or five minutes before when
            // the interval is 0. For example, 12:00:00 with 30 seconds gives 11:59:30.
            return new PollingState
            {
                LastQueryTime = intervalSeconds != 0 ? startTime.AddSeconds(-intervalSeconds) : startTime.AddMinutes(-5),
                FixedEndTime = null,
                ContinuousPolling = true,
                PollingIntervalSeconds = intervalSeconds
            };
        }
        
        public static PollingState CreateFixed(DateTime startTime, DateTime endTime, int intervalSeconds)
        {
            return new PollingState
            {
                LastQueryTime = startTime,
                FixedEndTime = endTime,
                ContinuousPolling = false,
                PollingIntervalSeconds = intervalSeconds
            };
        }
        
        public void UpdateLastQueryTime(DateTime newTime)
        {
            // For continuous polling, advance the window by at most the polling interval
            if (ContinuousPolling)
            {
                var minNextTime = LastQueryTime.AddSeconds(PollingIntervalSeconds);
                // The clamp stops a later newTime from skipping ahead. With LastQueryTime
                // 12:00:00, a 30-second interval and newTime 12:01:00, the value becomes 12:00:30,
                // while an earlier newTime is taken as is.
                LastQueryTime = newTime > minNextTime ? minNextTime : newTime;
            }
            else
            {
                // Fixed windows take newTime unchanged, even if it moves backwards or past
                // FixedEndTime.
                LastQueryTime = newTime;
            }
        }
        
        public bool ShouldContinuePolling()
        {
            if (ContinuousPolling)
            {
                return true; // Always continue until cancelled
            }
            else
            {
                // A missing end time keeps polling. Otherwise polling stops once LastQueryTime
                // reaches FixedEndTime, so equal times already stop it.
                return !FixedEndTime.HasValue || LastQueryTime < FixedEndTime.Value;
            }
        }
    }
}
