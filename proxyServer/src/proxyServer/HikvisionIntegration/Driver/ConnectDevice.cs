using System;
using proxyServer.Common.DriverInterfaces;
using proxyServer.HikvisionIntegration.Models;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Represents a connection to a Hikvision DVR/NVR device
    /// </summary>
    public class ConnectDevice : IConnectDevice, IDisposable
    {
        private readonly Device _owner;
        private readonly HikvisionSDKManager _sdkManager;
        private bool _disposed = false;
        private CHCNetSDK.NET_DVR_DEVICEINFO_V30 _deviceInfo;
        private int _userId = -1;
        
        /// <summary>
        /// Initializes a new instance of the ConnectDevice class
        /// </summary>
        /// <param name="owner">The Hikvision device instance that owns this connection</param>
        public ConnectDevice(Device owner)
        {
            _owner = owner;
            
            // Access the SDK manager from the hikvision instance
            if (_owner is hikvision hikvisionInstance)
            {
                // Only hikvision owners supply a manager; otherwise _sdkManager stays null and
                // Connect and Logout fail through their catch blocks.
                _sdkManager = hikvisionInstance.GetSDKManager();
            }
        }
        
        /// <summary>
        /// Initializes the Hikvision SDK
        /// </summary>
        /// <returns>True if initialization was successful, false otherwise</returns>
        public bool Initialize()
        {
            try
            {
                // Initialize SDK using the manager
                if (HikvisionSDKManager.EnsureSDKInitialized())
                {
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error initializing Hikvision SDK: {ex.Message}", LogType.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Connects to the Hikvision DVR/NVR device
        /// </summary>
        /// <param name="hostNameOrIpAddress">The IP address or hostname of the device</param>
        /// <param name="port">Optional port number (default: 8000)</param>
        /// <param name="userName">Username for authentication</param>
        /// <param name="password">Password for authentication</param>
        /// <returns>True if connection was successful, false otherwise</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed</exception>
        public bool Connect(string hostNameOrIpAddress, int? port, string userName, string password)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ConnectDevice));
            
            try
            {
                // Use default port 8000 if not specified
                int devicePort = port ?? 8000;
                
                // Login to Hikvision SDK
                _userId = CHCNetSDK.NET_DVR_Login_V30(hostNameOrIpAddress.Trim(), devicePort, userName.Trim(), password.Trim(), ref _deviceInfo);
                
                // A negative ID is a failed login and also stands for "not connected" everywhere
                // in this class.
                if (_userId < 0)
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"Hikvision login failed. Error code: {errorInfo.ErrorCode}, Message: {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                // Store user ID in SDK manager for other components to use
                _sdkManager.SetUserId(_userId, _deviceInfo);
                
                Logger.Log($"Hikvision device connected successfully. User ID: {_userId}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Exception during Hikvision login: {ex.Message}", LogType.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Disconnects from the Hikvision DVR/NVR device
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_userId >= 0)
                {
                    Logout();
                }
                
                Logger.Log("Disconnected from Hikvision device", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disconnecting: {ex.Message}", LogType.Error);
            }
        }
        
        /// <summary>
        /// Checks if connected to the Hikvision DVR/NVR device
        /// </summary>
        /// <returns>True if connected, false otherwise</returns>
        public bool IsConnected()
        {
            return _userId >= 0;
        }
        
        /// <summary>
        /// Performs login operations with the DVR/NVR device
        /// </summary>
        /// <param name="userName">Username</param>
        /// <param name="password">Password</param>
        /// <returns>True if login was successful, false otherwise</returns>
        public bool Login(string userName, string password)
        {
            try
            {
                if (_userId >= 0)
                {
                    // Returns true only when already connected; a fresh login must go through
                    // Connect, which holds host and port.
                    return true; // Already logged in
                }
                
                // In Hikvision SDK, login is done during connection
                Logger.Log("Login requires device IP and port. Use ConnectAndLogin instead.", LogType.Warning);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during login: {ex.Message}", LogType.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Performs logout operations from the DVR/NVR device
        /// </summary>
        public void Logout()
        {
            try
            {
                if (_userId >= 0)
                {
                    // A failed logout is only logged; the ID reset still runs.
                    if (!CHCNetSDK.NET_DVR_Logout(_userId))
                    {
                        uint errorCode = CHCNetSDK.NET_DVR_GetLastError();
                        Logger.Log($"Hikvision logout warning. Error code: {errorCode}", LogType.Warning);
                    }
                    
                    // Clear user ID in SDK manager
                    _sdkManager.ClearUserId();
                    // Reset after logout so IsConnected turns false and repeated Logout or
                    // Disconnect calls do nothing.
                    _userId = -1;
                    Logger.Log("Hikvision device logged out successfully", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during logout: {ex.Message}", LogType.Error);
            }
        }
        
        /// <summary>
        /// Releases all resources used by this instance
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            
            try
            {
                Disconnect();
                // Set only after Disconnect returns; Disconnect catches its own errors, so in
                // practice this always runs.
                _disposed = true;
                Logger.Log("Hikvision ConnectDevice disposed", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disposing Hikvision ConnectDevice: {ex.Message}", LogType.Error);
            }
        }
    }
}
