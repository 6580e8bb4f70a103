/*
 * Translates numeric device SDK error codes into English messages through a static lookup table.
 * It also packs a code together with its message into a HikvisionErrorInfo for callers such as
 * HikvisionSDKManager.GetLastError. Codes missing from the table still get a message that carries
 * the number, so a lookup never throws.
 */
using System;

namespace proxyServer.HikvisionIntegration.Models
{
    public static class HikvisionErrorCodes
    {
        /// <summary>
        /// Built once, when the class is first used; a duplicate key in this initializer would make
        /// Add throw, and the type would fail to initialise. The codes are sparse, grouped as 0 to
        /// 8, 10 to 73, 100 to 104, 400 to 410, 500 to 502 and 600 to 605, and any gap such as 9 or
        /// 74 falls through to the fallback text.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<uint, string> ErrorMessages = new System.Collections.Generic.Dictionary<uint, string>
        {
            { 0, "No error" },
            { 1, "User name or password error" },
            { 2, "No permission" },
            { 3, "Timeout" },
            { 4, "Channel number error" },
            { 5, "Connection to device failed" },
            { 6, "Failed to get parameter" },
            { 7, "Failed to set parameter" },
            { 8, "There is a certain channel in DVR which does not support this function" },
            { 10, "Failed to allocate channel resource" },
            { 11, "Failed to get channel index" },
            { 12, "Failed to open channel" },
            { 13, "This channel of DVR does not support this function" },
            { 14, "Failed to close channel" },
            { 15, "Out of memory" },
            { 16, "The DVR can not support this function" },
            { 17, "Failed to open real-time stream" },
            { 18, "Failed to open play-back stream" },
            { 19, "Failed to open download stream" },
            { 20, "Failed to get the request" },
            { 21, "The operation failed" },
            { 22, "Language not supported" },
            { 23, "Failed to create file" },
            { 24, "Failed to create directory" },
            { 25, "Input parameter is illegal" },
            { 26, "File not found" },
            { 27, "Maximum user connections reached" },
            { 28, "Unsupported protocol version" },
            { 29, "Unsupported encryption mode" },
            { 30, "Decryption data error" },
            { 31, "Paly-back service not enabled" },
            { 32, "The SDK not support this function" },
            { 33, "The DVR not support this function" },
            { 34, "The specified recording file does not exist" },
            { 35, "Picture data error" },
            { 36, "Failed to convert" },
            { 37, "Invalid port number" },
            { 38, "Retry reconnect has reached the upper limit" },
            { 39, "The input value is out of range" },
            { 40, "Registration failed" },
            { 41, "No disk" },
            { 42, "Wrong parameter" },
            { 43, "Failed to write disk" },
            { 44, "Recording data error" },
            { 45, "No data" },
            { 46, "Failed to open DNS service" },
            { 47, "Failed to connect DNS Server" },
            { 48, "Invalid DNS response" },
            { 49, "User is locked" },
            { 50, "Mac address binding" },
            { 51, "Failed to load library" },
            { 52, "Library function error" },
            { 53, "Get device IP error" },
            { 54, "PTZ protocol not set" },
            { 55, "Failed to load COM library" },
            { 56, "Alarm input already enabled" },
            { 57, "Alarm output already enabled" },
            { 58, "Voice talk already enabled" },
            { 59, "Voice talk is not enabled" },
            { 60, "File is too large to upload" },
            { 61, "Device is busy" },
            { 62, "Upgrade failed" },
            { 63, "System upgrade in progress" },
            { 64, "Device upgrade failed" },
            { 65, "Device is busy, upgrade later" },
            { 66, "Incorrect user name or password" },
            { 67, "IP address conflict" },
            { 68, "Partial import succeeded" },
            { 69, "Import file is not supported" },
            { 70, "Device locked" },
            { 71, "IP address format is incorrect" },
            { 72, "Export buffer size not enough" },
            { 73, "Device function not supported" },
            { 100, "No corresponding video" },
            { 101, "No corresponding alarm" },
            { 102, "No corresponding config" },
            { 103, "No corresponding event" },
            { 104, "No active connection" },
            { 400, "Abnormal network" },
            { 401, "Network send data failed" },
            { 402, "Network receive data failed" },
            { 403, "Failed to create socket" },
            { 404, "Connection timeout" },
            { 405, "Resource unavailable" },
            { 406, "Network recv timeout" },
            { 407, "Network send timeout" },
            { 408, "Socket is invalid" },
            { 409, "Network socket is closed" },
            { 410, "Data error" },
            { 500, "Voice talk occupied" },
            { 501, "Voice talk port not initialized" },
            { 502, "Voice talk is disabled" },
            { 600, "Playback handle error" },
            { 601, "Playback SDK not initialized" },
            { 602, "Failed to read file data" },
            { 603, "Buffer is too small" },
            { 604, "No support decode format" },
            { 605, "Wrong stream data" }
        };

        /// <summary>
        /// Looks the code up in the table; an unlisted code such as 9 yields "Unknown error (Code:
        /// 9)".
        /// </summary>
        public static string GetErrorMessage(uint errorCode)
        {
            if (ErrorMessages.TryGetValue(errorCode, out var message))
                return message;

            return $"Unknown error (Code: {errorCode})";
        }

        /// <summary>
        /// The uint code is cast to int, so in an unchecked context values above int.MaxValue come
        /// out negative. Elsewhere, HikvisionSDKManager uses ErrorCode -1 for errors it raises
        /// itself rather than ones reported by the SDK.
        /// </summary>
        public static HikvisionErrorInfo GetErrorInfo(uint errorCode)
        {
            return new HikvisionErrorInfo
            {
                ErrorCode = (int)errorCode,
                ErrorMessage = GetErrorMessage(errorCode)
            };
        }
    }
}
