using System;
using System.Collections.Concurrent;
using proxyServer.DorderixProConnect.Models;

namespace proxyServer.DorderixProConnect
{
    /// <summary>
    /// DorderixProConnect SDK Manager - manages SDK lifecycle and state
    /// </summary>
    public class DorderixProConnectSDKManager : IDisposable
    {
        /// <summary>
        /// Disposal only sets this flag; the SDK itself is released by ConnectDevice.Logout, not
        /// here.
        /// </summary>
        private bool _disposed;
        private bool _isConnected;

        // Static lock for thread-safe SDK initialization
        private static readonly object _initLock = new object();
        /// <summary>
        /// Shared by every manager in the process and with SessionManager's init, so the SDK is
        /// initialised at most once; only set to true by a successful ZaldaVo_Init, so a failed init
        /// is retried on the next call.
        /// </summary>
        private static bool _sdkInitialized { get => SessionManager.isHPPSDKInitiated; set => SessionManager.isHPPSDKInitiated = value; }

        // Channel number mapping - index = camera index, value = ZaldaVo channel number
        // Populated when the connection is established
        private int[] _iChannelNum = new int[96];
        /// <summary>
        /// Must not exceed the length of _iChannelNum, or the mapping loop in SetConnected would
        /// index past the array.
        /// </summary>
        private int _totalChannels = 96;

        public DorderixProConnectSDKManager()
        {
        }

        /// <summary>
        /// Ensures SDK is initialized (called once per application)
        /// </summary>
        public static bool EnsureSDKInitialized(string arcID, string arcKey)
        {
            // The lock makes check-then-init atomic, so concurrent callers never run ZaldaVo_Init
            // twice.
            lock (_initLock)
            {
                if (!_sdkInitialized)
                {
                    _sdkInitialized = GarleTia.ZaldaVo_Init(arcID, arcKey);
                    if (!_sdkInitialized)
                    {
                        Logger.Log("Failed to initialize DorderixProConnect SDK", LogType.Error);
                        return false;
                    }
                }
                // Returns true here only when an earlier call already succeeded; arcID and arcKey
                // are then ignored.
                return _sdkInitialized;
            }
        }

        /// <summary>
        /// Mark the SDK as connected (called after successful login/connection)
        /// </summary>
        public void SetConnected(bool connected)
        {
            _isConnected = connected;

            // If connecting, ensure channel mapping is initialized
            if (connected)
            {
                // Default 1:1 mapping (camera 0 -> channel 0, etc.)
                for (int i = 0; i < _totalChannels; i++)
                {
                    // Rebuilt on every connect, so any non-identity mapping is overwritten back to
                    // camera N -> channel N, e.g. camera 5 -> channel 5.
                    _iChannelNum[i] = i;
                }
            }
        }

        /// <summary>
        /// Check if connected to device
        /// </summary>
        public bool IsConnected()
        {
            return _isConnected;
        }

        /// <summary>
        /// Resolve a camera index to a ZaldaVo channel number
        /// </summary>
        /// <param name="cameraIndex">Camera index (0-95)</param>
        /// <returns>ZaldaVo channel number, or -1 if invalid index</returns>
        public int ResolveChannel(int cameraIndex)
        {
            // Bounds come from the array length rather than _totalChannels, so valid indexes are 0
            // to 95.
            if (cameraIndex < 0 || cameraIndex >= _iChannelNum.Length)
            {
                Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Warning);
                return -1;
            }
            return _iChannelNum[cameraIndex];
        }

        /// <summary>
        /// Get total number of channels
        /// </summary>
        public int GetTotalChannels()
        {
            return _totalChannels;
        }

        /// <summary>
        /// Convert DorderixProConnectDriver error code to DorderixProConnectErrorInfo
        /// </summary>
        public DorderixProConnectErrorInfo GetLastError()
        {
            int errorCode = GarleTia.ZaldaVo_GetLastError();
            return new DorderixProConnectErrorInfo
            {
                ErrorCode = errorCode,
                ErrorMessage = $"ZaldaVo error code: {errorCode}"
            };
        }

        /// <summary>
        /// Validate if connected and return error info if not connected
        /// </summary>
        /// <param name="context">Context message for logging</param>
        /// <returns>Error info if not connected, null if connected</returns>
        public DorderixProConnectErrorInfo ValidateConnection(string context)
        {
            if (!IsConnected())
            {
                Logger.Log($"{context}: SDK Manager not connected", LogType.Error);
                // ErrorCode -1 marks a local validation failure, not a code read from
                // ZaldaVo_GetLastError.
                return new DorderixProConnectErrorInfo { ErrorCode = -1, ErrorMessage = "Not connected to device" };
            }
            return null;
        }

        /// <summary>
        /// Validate connection and resolve channel in one step
        /// </summary>
        /// <param name="context">Context message for logging</param>
        /// <param name="cameraId">Camera ID as string</param>
        /// <param name="resolvedChannel">Output parameter for resolved channel</param>
        /// <returns>Error info if validation fails, null if successful</returns>
        public DorderixProConnectErrorInfo ValidateAndResolveChannel(string context, string cameraId, out int resolvedChannel)
        {
            // Set before any early return so callers always see -1 on failure.
            resolvedChannel = -1;

            // First validate connection
            var connectionError = ValidateConnection(context);
            if (connectionError != null)
            {
                return connectionError;
            }

            // Then validate camera ID and resolve channel
            if (!int.TryParse(cameraId, out int cameraIndex))
            {
                Logger.Log($"{context}: Invalid camera ID: {cameraId}", LogType.Error);
                return new DorderixProConnectErrorInfo { ErrorCode = -1, ErrorMessage = $"Invalid camera ID: {cameraId}" };
            }

            // Parsing already rejects non-numeric IDs; negative or too-large numbers pass TryParse
            // and are caught here instead.
            resolvedChannel = ResolveChannel(cameraIndex);
            if (resolvedChannel < 0)
            {
                Logger.Log($"{context}: Invalid camera index: {cameraIndex}", LogType.Error);
                return new DorderixProConnectErrorInfo { ErrorCode = -1, ErrorMessage = $"Invalid camera index: {cameraIndex}" };
            }

            return null; // Success
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                _disposed = true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during disposal: {ex.Message}", LogType.Error);
            }
        }
    }
}
