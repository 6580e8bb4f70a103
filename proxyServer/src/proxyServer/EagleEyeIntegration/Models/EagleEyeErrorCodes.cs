using System.Collections.Generic;

namespace proxyServer.EagleEyeIntegration.Models
{
    /// <summary>
    /// Error information for Eagle Eye operations
    /// </summary>
    public class EagleEyeErrorInfo
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Error codes for Eagle Eye operations (custom range 1000+)
    /// </summary>
    public static class EagleEyeErrorCodes
    {
        /// <summary>
        /// Codes outside this table map to "Unknown error" and are not rejected.
        /// </summary>
        private static readonly Dictionary<int, string> ErrorMessages = new Dictionary<int, string>
        {
            { 1000, "Authorization failed" },
            { 1001, "Connection failed" },
            { 1002, "Token retrieval failed" },
            { 1003, "Feed information not found" },
            { 1004, "Audio session creation failed" },
            { 1005, "Audio push URL not available" },
            { 1006, "Device busy" },
            { 1007, "Resource not found" },
            { 1008, "Session timeout" },
            { 1009, "Invalid token" },
            { 1010, "Audio send failed" },
            { 1011, "Token expired" }
        };

        /// <summary>
        /// Get error information for a given error code
        /// </summary>
        public static EagleEyeErrorInfo GetErrorInfo(int errorCode)
        {
            // Always returns a new object and never throws on an unknown code.
            return new EagleEyeErrorInfo
            {
                ErrorCode = errorCode,
                ErrorMessage = ErrorMessages.ContainsKey(errorCode) ? ErrorMessages[errorCode] : "Unknown error"
            };
        }
    }
}
