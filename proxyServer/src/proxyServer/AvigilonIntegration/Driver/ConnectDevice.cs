/*
 * Wraps one SDK manager so callers can check SDK health, attach an NVR by IP address or hostname,
 * log in, and end the session. Connect resolves the host, adds the NVR through the control center
 * and hands the NVR to the SDK manager. Login later gets that NVR back from the manager, and
 * LoginToNVR waits for devices and builds the camera map. The manager is the shared state, so
 * Connect must run before Login, and Logout, Disconnect and the info helpers all act on whatever
 * it currently has. Most public methods log and return false, null or an error string instead of
 * letting exceptions escape.
 */
using System;
using System.Net;
using proxyServer.Common.DriverInterfaces;
using proxyServer.AvigilonIntegration.Models;
using AvigilonDotNet;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class ConnectDevice : IConnectDevice, IDisposable
    {
        /// <summary>
        /// Created in the constructor and disposed in Dispose. Every NVR, camera map and last-error
        /// call goes through this manager, so it is the state that all methods here share.
        /// </summary>
        private readonly SDKManager _sdkManager;
        /// <summary>
        /// Read only in Connect's failure message, where it supplies the port shown when the caller
        /// gave none.
        /// </summary>
        private readonly AvigilonConfiguration _configuration;
        /// <summary>
        /// Set only after Dispose completes without an exception. LoginToNVR checks it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Seconds allowed for each polling loop: the NVR appearing after AddNvr, and devices
        /// appearing after login. At one check every 500 ms that is about 20 checks. It also sets
        /// the length of the address array in ConnectToNVR.
        /// </summary>
        private const int _waitSeconds = 10;

        public ConnectDevice(AvigilonConfiguration configuration = null)
        {
            this._configuration = configuration ?? AvigilonConfiguration.CreateDefault();
            this._sdkManager = new SDKManager();
        }

        /// <summary>
        /// Reports ready only when the health status shows both an initialised SDK and an available
        /// control center. Any exception from the health check is logged and becomes false.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                var healthStatus = this._sdkManager.GetHealthStatus();
                if (healthStatus.SDKInitialized && healthStatus.ControlCenterAvailable)
                {
                    Logger.Log("Avigilon device initialized successfully");
                    return true;
                }
                else
                {
                    Logger.Log("Avigilon device initialization failed", LogType.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error initializing Avigilon device: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// All network work happens in ConnectToNVR. On success the returned NVR is stored in the
        /// SDK manager, which is where Login later finds it. Exceptions are logged and reported as
        /// false.
        /// </summary>
        public bool Connect(string hostNameOrIpAddress, int? port, string userName, string password)
        {
            try
            {
                INvr nvr = this.ConnectToNVR(hostNameOrIpAddress, port);
                if (nvr == null)
                {
                    Logger.Log($"Failed to connect to NVR: {hostNameOrIpAddress}:{port ?? this._configuration.DefaultPort}",  LogType.Error);
                    return false;
                }

                this._sdkManager.SetNvr(nvr);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during connect/login: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// If the manager already has an NVR, that NVR is returned as is, without comparing it to
        /// the requested host or port. Otherwise the host is parsed or resolved, each address is
        /// added to the control center, and the first NVR the control center returns within the
        /// wait is kept.
        /// </summary>
        public INvr ConnectToNVR(string hostNameOrIpAddress, int? port)
        {
            try
            {
                var currentNvr = this._sdkManager.GetCurrentNVR();
                if (currentNvr != null)
                {
                    Logger.Log("Already connected to NVR");
                    return currentNvr;
                }

                var controlCenter = this._sdkManager.GetControlCenter();
                if (controlCenter == null)
                {
                    Logger.Log("Control center not available", LogType.Error);
                    return null;
                }

                // The array has ten slots, matching _waitSeconds. A literal IP fills only slot 0,
                // and the loop below skips the null slots. A hostname replaces the array with the
                // DNS results.
                IPAddress nvrIPAddress = null;
                IPAddress[] ipAddresses = new IPAddress[_waitSeconds];

                if (IPAddress.TryParse(hostNameOrIpAddress, out nvrIPAddress))
                {
                    ipAddresses[0] = nvrIPAddress;
                }
                else
                {
                    try
                    {
                        ipAddresses = Dns.GetHostAddresses(hostNameOrIpAddress);
                        if (ipAddresses.Length > 0)
                        {
                            nvrIPAddress = ipAddresses[0];
                        }
                        else
                        {
                            throw new Exception("No IP addresses found for the given hostname.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The wrapped exception reaches the outer catch. A hostname that fails to
                        // resolve, or resolves to no addresses, therefore ends as a logged null
                        // return rather than a throw.
                        throw new Exception($"Failed to resolve hostname: {ex.Message}");
                    }
                }

                INvr nvr = null;
                // Addresses are tried in order, and the loop stops at the first one whose NVR is
                // retrieved. Example: three resolved addresses that AddNvr accepts but that are
                // never retrieved cost about 3 × 10 s before null is returned.
                foreach (var ipAddress in ipAddresses)
                {
                    if (ipAddress != null)
                    {
                        // A null port falls back to the control center's default NVR port, not to
                        // the configured default port.
                        var ipEndPoint = new IPEndPoint(ipAddress, port ?? controlCenter.DefaultNvrPortNumber);
                        AvgError error = controlCenter.AddNvr(ipEndPoint);

                        if (ErrorHelper.IsSuccess(error))
                        {
                            // A successful AddNvr does not make the NVR available at once. GetNvr
                            // is therefore polled by address every 500 ms until the NVR appears or
                            // ten seconds pass.
                            var timeoutTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
                            // wait for the NVR to be added
                            while (DateTime.Now < timeoutTime && nvr == null)
                            {
                                nvr = controlCenter.GetNvr(ipEndPoint.Address);
                                if (nvr == null)
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                            }

                            if (nvr != null)
                            {
                                Logger.Log($"Successfully connected to NVR at {ipAddress}:{port ?? controlCenter.DefaultNvrPortNumber}");
                                break;
                            }
                            else
                            {
                                Logger.Log($"NVR added but not retrieved at {ipAddress}:{port ?? controlCenter.DefaultNvrPortNumber}", LogType.Warning);
                            }
                        }
                        else
                        {
                            // The SDK error is passed to the manager before the next address is
                            // tried. With several failing addresses, the last call carries the
                            // last failure's error.
                            this._sdkManager.SetLastError(error);
                            Logger.Log($"Failed to add NVR at {ipAddress}:{port ?? controlCenter.DefaultNvrPortNumber} - Error: {error}", LogType.Warning);
                        }
                    }
                }

                // Null here means every address either failed to add or never appeared within the
                // wait.
                return nvr;
            }
            catch (Exception ex)
            {
                Logger.Log($"Exception during NVR connection: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns true on success and false on TwoPhaseAuthentication. It throws only when this instance
        /// is disposed and returns false on every other failure.
        /// </summary>
        public bool LoginToNVR(INvr nvr, string userName, string password)
        {
            if (this._disposed)
                throw new ObjectDisposedException("ConnectDevice");

            if (nvr == null)
            {
                Logger.Log("NVR is null, cannot login", LogType.Error);
                return false;
            }

            try
            {
                LoginResult loginResult = nvr.Login(userName, password);

                // Handle login result
                if (loginResult == LoginResult.Success)
                {
                    // The handler is attached only after a successful login. Later authentication
                    // changes then rebuild the camera map without another Login call.
                    nvr.AuthenticatedChanged += OnAuthenticatedChanged;

                    // wait for the NVR to have devices
                    var timeoutTime = DateTime.Now + new TimeSpan(0, 0, _waitSeconds);
                    // The cast to IDataStore throws if the NVR does not implement it, and the
                    // catch below turns that into false. The camera map is built after this loop
                    // whether the loop ended because devices appeared or because of the timeout.
                    while (DateTime.Now < timeoutTime && !((IDataStore)nvr).HasDevices)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    this._sdkManager.InitializeCameraMap();
                    return true;
                }
                else if (loginResult == LoginResult.TwoPhaseAuthentication)
                {
                    Logger.Log("Login requires two-phase authentication, which is not supported", LogType.Error);
                    return false;
                }
                else
                {
                    Logger.Log($"Login failed with result: {loginResult}", LogType.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Exception during login: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Handles the NVR's authentication event. Regaining authentication rebuilds the camera map
        /// so camera lookups match the NVR again. Losing authentication is only logged.
        /// </summary>
        private void OnAuthenticatedChanged(bool isAuthenticated)
        {
            if (isAuthenticated)
            {
                Logger.Log("NVR authentication changed - reinitializing camera map");
                this._sdkManager.InitializeCameraMap();
            }
            else
            {
                Logger.Log("NVR authentication lost", LogType.Warning);
            }
        }

        /// <summary>
        /// Errors from DisconnectAll are logged and swallowed, so Dispose still goes on to dispose
        /// the manager.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this._sdkManager?.DisconnectAll();
                Logger.Log("Disconnected from all NVRs");
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disconnecting: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Connection state comes straight from the manager's health status. A health check that
        /// throws reads as not connected.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                var healthStatus = this._sdkManager.GetHealthStatus();
                return healthStatus.IsConnected;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error checking connection status: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Connect must have stored an NVR first. The catch here also absorbs the
        /// ObjectDisposedException that LoginToNVR throws after Dispose, so through this method a
        /// disposed object simply returns false.
        /// </summary>
        public bool Login(string userName, string password)
        {
            try
            {
                var currentNVR = this._sdkManager.GetCurrentNVR();
                if (currentNVR == null)
                {
                    Logger.Log("No NVR connection available for login", LogType.Error);
                    return false;
                }

                return this.LoginToNVR(currentNVR, userName, password);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during login: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public void Logout()
        {
            try
            {
                // The NVR logs out first, then the manager's own logout runs. If the NVR call
                // throws, the manager's logout is skipped and the error is only logged.
                var currentNVR = this._sdkManager.GetCurrentNVR();
                if (currentNVR != null)
                {
                    currentNVR.Logout();
                    this._sdkManager.Logout();
                    Logger.Log("Successfully logged out from NVR");
                }
                else
                {
                    Logger.Log("No NVR connection available for logout");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during logout: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Combines health and configuration values into an indented JSON object. On failure it
        /// returns an "Error: ..." text instead of JSON, so callers cannot assume the output
        /// parses.
        /// </summary>
        internal string GetDeviceInfo()
        {
            try
            {
                var healthStatus = this._sdkManager.GetHealthStatus();
                var config = this._sdkManager.GetConfiguration();
                
                var deviceInfo = new
                {
                    sdkVersion = healthStatus.SDKVersion,
                    status = healthStatus.Status,
                    isConnected = healthStatus.IsConnected,
                    connectionStatus = healthStatus.ConnectionStatus,
                    lastConnectionAttempt = healthStatus.LastConnectionAttempt,
                    lastSuccessfulConnection = healthStatus.LastSuccessfulConnection,
                    configuration = new
                    {
                        defaultPort = config.DefaultPort,
                        connectionTimeout = config.ConnectionTimeoutSeconds,
                        maxConcurrentStreams = config.MaxConcurrentStreams,
                        maxConcurrentPlaybacks = config.MaxConcurrentPlaybacks,
                        preferredMediaCoding = config.PreferredMediaCoding
                    }
                };

                return Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting device info: {ex.Message}", LogType.Error);
                return $"Error: {ex.Message}";
            }
        }

        internal System.Collections.Generic.List<string> GetCameraList()
        {
            try
            {
                var cameraUuids = new System.Collections.Generic.List<string>();
                
                var healthStatus = this._sdkManager.GetHealthStatus();
                if (healthStatus.NVRConnected)
                {
                    Logger.Log("Camera list requested but no specific NVR specified");
                }
                else
                {
                    Logger.Log("No NVR connected, cannot get camera list", LogType.Error);
                }

                return cameraUuids;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting camera list: {ex.Message}", LogType.Error);
                return new System.Collections.Generic.List<string>();
            }
        }

        internal System.Collections.Generic.List<string> GetCameraList(object nvr)
        {
            try
            {
                if (nvr == null)
                {
                    Logger.Log("NVR parameter cannot be null", LogType.Error);
                    return new System.Collections.Generic.List<string>();
                }

                Logger.Log("Camera list for specific NVR not yet implemented");
                return new System.Collections.Generic.List<string>();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting camera list for NVR: {ex.Message}", LogType.Error);
                return new System.Collections.Generic.List<string>();
            }
        }

        internal AvigilonHealthStatus GetHealthStatus()
        {
            return this._sdkManager.GetHealthStatus();
        }

        internal AvigilonConfiguration GetConfiguration()
        {
            return this._sdkManager.GetConfiguration();
        }

        /// <summary>
        /// Returns the same manager this object owns. Work done through it shares this object's NVR
        /// and camera map, and the manager is disposed together with this object.
        /// </summary>
        internal SDKManager GetSDKManager()
        {
            return this._sdkManager;
        }

        /// <summary>
        /// Once the flag is set, later calls return at once. Disconnect swallows its own errors, so
        /// the flag stays false only when the manager's Dispose throws, and a later call then
        /// repeats the whole sequence.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed)
                return;

            try
            {
                this.Disconnect();
                this._sdkManager?.Dispose();
                this._disposed = true;
                Logger.Log("Avigilon device disposed");
            }
            catch (Exception ex)
            {
                Logger.Log($"Error disposing Avigilon device: {ex.Message}", LogType.Error);
            }
        }
    }
}
