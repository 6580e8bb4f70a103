/*
 * Wraps the ZaldaVo SDK's process-wide lifecycle for one receiver. Initialize runs the shared,
 * at-most-once SDK init with the owner's ApiKey and SecretToken. Connect hands the host address to
 * the SDK as its platform-address local config; on success it marks both this object and the
 * shared SDK manager connected. That is the state Audio and the manager's validation methods check
 * before any channel work. Disconnect and Dispose both end in Logout, which finalises the SDK and
 * clears the shared init flag.
 */
using proxyServer.Common.DriverInterfaces;
using System;
using System.Runtime.InteropServices;

namespace proxyServer.DorderixProConnect.Driver
{
    /// <summary>
    /// DorderixProConnect connection device implementation
    /// </summary>
    public class ConnectDevice : IConnectDevice, IDisposable
    {

        private readonly DorderixProConnectReceiver _owner;
        private readonly DorderixProConnectSDKManager _sdkManager;
        private bool _disposed;
        private bool _isConnected;

        public ConnectDevice(DorderixProConnectReceiver owner)
        {
            _owner = owner;
            // The manager comes from the owner, so the connected state set here is the same one
            // that other drivers of that owner validate against.
            _sdkManager = _owner.GetSDKManager();
        }

        public bool Initialize()
        {
            try
            {
                // Initialize the DorderixProConnect SDK with the owner's credentials
                if (DorderixProConnectSDKManager.EnsureSDKInitialized(_owner.ApiKey, _owner.SecretToken))
                {
                    return true;
                }
                else
                {
                    Logger.Log("DorderixProConnect SDK initialization failed", LogType.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error initializing DorderixProConnect SDK: " + ex.Message, LogType.Error);
                return false;
            }
        }

        public bool Connect(string hostNameOrIpAddress, int? port, string userName, string password)
        {
            // Unlike the other methods, Connect throws after disposal instead of returning false.
            if (_disposed)
                throw new ObjectDisposedException(nameof(ConnectDevice));

            try
            {
                // Set local configuration for SDK to use platform address
                ZaldaVo_PLATFORM_ADDR platformAddr = new ZaldaVo_PLATFORM_ADDR();
                // The struct is copied into unmanaged memory because SetLocalConfig takes a raw
                // pointer. fDeleteOld is false because the new buffer holds no earlier structure
                // to free. The buffer is freed on both branches once the call has returned.
                IntPtr ptrPlatformAddr = Marshal.AllocHGlobal(Marshal.SizeOf(platformAddr));
                platformAddr.szAddr = hostNameOrIpAddress;
                Marshal.StructureToPtr(platformAddr, ptrPlatformAddr, false);

                if (GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR, ptrPlatformAddr))
                {
                    _isConnected = true;
                    // Besides flagging the connection, this resets the manager's camera-to-channel
                    // map to 1:1 for all 96 entries, so camera "5" then resolves to channel 5.
                    _sdkManager.SetConnected(true);
                    Marshal.FreeHGlobal(ptrPlatformAddr);
                    return true;
                }
                else
                {
                    _isConnected = false;
                    Logger.Log($"DorderixProConnect connection failed. Error: {GarleTia.ZaldaVo_GetLastError()}", LogType.Error);
                    Marshal.FreeHGlobal(ptrPlatformAddr);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Exception during DorderixProConnect connection: " + ex.Message, LogType.Error);
                return false;
            }
        }

        public void Disconnect()
        {
            try
            {
                if (_isConnected)
                {
                    Logout();
                }

                Logger.Log("Disconnected from DorderixProConnect device", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log("Error disconnecting: " + ex.Message, LogType.Error);
            }
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        public bool Login(string userName, string password)
        {
            try
            {
                // Login never contacts the SDK; it only reports whether Connect has already
                // succeeded.
                if (_isConnected)
                {
                    Logger.Log("Already connected", LogType.Default);
                    return true;
                }
                else
                {
                    Logger.Log("Login requires platform address. Use Connect instead.", LogType.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error during login: " + ex.Message, LogType.Error);
                return false;
            }
        }

        public void Logout()
        {
            try
            {
                // Logout does nothing on an instance that never connected, so ZaldaVo_Fini is only
                // called after a successful Connect.
                if (_isConnected)
                {
                    // Release DorderixProConnect Driver resources
                    bool bRet = GarleTia.ZaldaVo_Fini();

                    if (!bRet)
                    {
                        int iErr = GarleTia.ZaldaVo_GetLastError();
                        Logger.Log($"DorderixProConnect logout warning. Error code: {iErr}", LogType.Warning);
                    }

                    // Cleared even when Fini fails, so later calls see a disconnected state and a
                    // later connect initialises the SDK again.
                    SessionManager.isHPPSDKInitiated = false;
                    // The init flag is static and shared through SessionManager, so the next
                    // EnsureSDKInitialized from any manager in the process runs ZaldaVo_Init
                    // again.
                    _sdkManager.SetConnected(false);
                    _isConnected = false;
                    Logger.Log($"DorderixProConnect device logged out successfully", LogType.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error during logout: " + ex.Message, LogType.Error);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                // Disconnect catches its own exceptions, so _disposed is normally set here, and a
                // second Dispose returns at the guard above.
                Disconnect();
                _disposed = true;
                Logger.Log("DorderixProConnect ConnectDevice disposed", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log("Error disposing DorderixProConnect ConnectDevice: " + ex.Message, LogType.Error);
            }
        }
    }
}
