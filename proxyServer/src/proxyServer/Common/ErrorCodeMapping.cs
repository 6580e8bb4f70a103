using System.Collections.Generic;

namespace proxyServer.Common
{
    /// <summary>
    /// Maps negative error codes to human-readable messages for API responses.
    /// These are application-level errors (not SDK errors).
    /// </summary>
    public static class ErrorCodeMapping
    {
        /// <summary>
        /// Keys are the negative codes that API responses return. No key appears twice, since a
        /// duplicate key in this initializer throws when the class is first used. Codes -4, -14 and
        /// -23 are separate entries that carry similar messages.
        /// </summary>
        private static readonly Dictionary<int, string> ErrorMessages = new Dictionary<int, string>
        {
            { -1, "Connection failed" },
            { -2, "Invalid arguments" },
            { -3, "Device not connected" },
            { -4, "Invalid camera ID" },
            { -5, "Operation not supported" },
            { -6, "Download failed" },
            { -7, "Stream operation failed" },
            { -8, "Playback operation failed" },
            { -9, "PTZ control failed" },
            { -10, "Audio control failed" },
            { -11, "ClipList failed" },
            { -12, "Snapshot failed" },
            { -13, "GetDeviceInfo failed" },
            { -14, "Camera not found" },
            { -15, "Invalid playback control flag" },
            { -16, "Live streaming not supported" },
            { -17, "Start time required for playback" },
            { -18, "No active stream found" },
            { -19, "Stream stop error" },
            { -20, "Failed to start stream" },
            { -21, "Failed to start playback" },
            { -22, "Failed to start playback control" },
            { -23, "Camera Id not found" },
            { -24, "Audio not supported" },
            { -25, "Event subscription failed" },
            { -26, "Event unsubscription failed" },
            { -27, "Events capability not available" },
            { -28, "Invalid time format" },
            { -29, "Login failed" }
        };

        /// <summary>
        /// Get error message for a negative error code.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            // Returns null for any unmapped code, including zero and positive codes, so callers
            // must handle a null message.
            return ErrorMessages.TryGetValue(errorCode, out var message) ? message : null;
        }

        /// <summary>
        /// Get error message with fallback if code is unknown.
        /// </summary>
        public static string GetErrorMessage(int errorCode, string fallbackMessage)
        {
            // The fallback is returned as given for unmapped codes, even when it is null.
            return ErrorMessages.TryGetValue(errorCode, out var message) ? message : fallbackMessage;
        }

        /// <summary>
        /// Check if an error code is an application-level error (negative).
        /// </summary>
        public static bool IsApplicationError(int errorCode)
        {
            // This checks only the sign. A negative code with no entry in the table still counts
            // as an application error.
            return errorCode < 0;
        }
    }
}
