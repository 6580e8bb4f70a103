using System;
using AvigilonDotNet;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// Represents an Avigilon Sdk Error
    /// Small wrapper with conversion and convenience helpers.
    /// </summary>
    public class AvigilonErrorInfo
    {
        public int ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Helper to convert Avigilon AvgError (from AvigilonDotNet) into numeric codes.
    /// This isolates direct references to the external enum and makes conversion resilient.
    /// </summary>
    public static class AvigilonErrorHelper
    {
        /// <summary>
        /// Convert an AvgError (or similar enum) to an int.
        /// Handles enums that map to numeric values.
        /// </summary>
        public static int GetErrorCode(AvigilonDotNet.AvgError error)
        {
            if (AvigilonDotNet.ErrorHelper.IsSuccess(error))
            {
                return 0;
            }

            try
            {
                // Try to cast to int (common for enums)
                return (int)(object)error;
            }
            catch
            {
                // Fallback: try Convert.ToInt32 on the enum value
                try
                {
                    return Convert.ToInt32(error);
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Produce a light-weight info object from an AvgError for logging/heath checks.
        /// </summary>
        public static AvigilonErrorInfo GetErrorInfo(AvigilonDotNet.AvgError error)
        {
            // Only the code is filled in; ErrorMessage is left null.
            return new AvigilonErrorInfo { ErrorCode = GetErrorCode(error) };
        }
    }
}
