/*
 * Wraps one process-wide Avigilon SDK and control center, which the first constructor creates
 * under a lock and every later SDKManager reuses, while each instance keeps its own NVR reference
 * and entity lookup maps. A caller supplies the NVR through SetNvr, which also publishes it as the
 * shared fallback NVR. InitializeCameraMap walks that NVR's devices and fills the camera, PTZ and
 * digital-output maps, and the Find methods rebuild those maps once on a miss before throwing.
 * Logout drops the NVR and the maps, Disconnect tears down the shared control center and SDK, and
 * Dispose runs Disconnect until it succeeds once. The last SDK error is one static value behind
 * its own lock, so every instance reads the same error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using AvigilonDotNet;
using proxyServer.AvigilonIntegration.Models;
using proxyServer.AvigilonIntegration.Driver;
using proxyServer.Common;
using proxyServer.models;

namespace proxyServer.AvigilonIntegration
{
    /// <summary>
    /// Avigilon SDK Manager - implements IDisposable for proper resource cleanup.
    /// </summary>
    public class SDKManager : IDisposable
    {
        /// <summary>
        /// Shared by every instance. The flag is set only when CreateInstance returns a non-null
        /// control center, and it is cleared by Disconnect on the instance that holds the current
        /// shared control center.
        /// </summary>
        private static bool _sdkInitialized = false;
        private static AvigilonDotNet.AvigilonSdk _sharedSdk = null;
        private static AvigilonDotNet.IAvigilonControlCenter _sharedControlCenter = null;
        private static AvigilonDotNet.INvr _sharedNvr = null;
        /// <summary>
        /// Guards creating and resetting the shared SDK fields. The constructor's fast path reads
        /// those fields without taking it.
        /// </summary>
        private static readonly object _initLock = new object();
        
        /// <summary>
        /// Per-instance copies of the shared objects. Disconnect or Dispose on any one instance
        /// still tears down the objects the other instances hold.
        /// </summary>
        private AvigilonDotNet.AvigilonSdk _sdk = null;
        private AvigilonDotNet.IAvigilonControlCenter _controlCenter = null;
        private AvigilonDotNet.INvr _nvr = null;

        private bool _disposed = false;
        /// <summary>
        /// Stays null until SetAudioInstance is called. StopAllStreams uses the null-conditional
        /// call, so logging out with no audio instance does nothing here.
        /// </summary>
        private Driver.Audio _audioInstance = null;

        public void SetAudioInstance(proxyServer.AvigilonIntegration.Driver.Audio audioInstance)
        {
            _audioInstance = audioInstance;
        }
        /// <summary>
        /// Keyed by camera DisplayName. When two enabled cameras share a name, only the first one
        /// found is kept.
        /// </summary>
        private readonly IDictionary<string, IEntityCamera> _cameraMap = new Dictionary<string, IEntityCamera>();
        private readonly IDictionary<string, IAudioInStream> _audioStreamMap = new Dictionary<string, IAudioInStream>();
        /// <summary>
        /// Static, so an error recorded by any instance is what every instance's GetLastError
        /// reports.
        /// </summary>
        private static AvgError _lastError;
        private static readonly object _lastErrorLock = new object();
        private const int _waitSeconds = 10;
        /// <summary>
        /// These maps are filled by InitializeCameraMap. Cameras are keyed by DeviceId, while PTZ
        /// and digital-output entities are keyed by the display name of the last camera seen on the
        /// same device.
        /// </summary>
        public readonly IDictionary<string, IEntityCamera> _deviceIdCameraEntityMap = new Dictionary<string, IEntityCamera>();
        public readonly IDictionary<string, IEntityDigitalOutput> _deviceIdOutputEntityMap = new Dictionary<string, IEntityDigitalOutput>();
        public readonly IDictionary<string, IEntityPtz> _ptzEntityMap = new Dictionary<string, IEntityPtz>();

        /// <summary>
        /// Uses double-checked creation of the shared SDK. Any exception is swallowed, leaving _sdk
        /// and _controlCenter null, and GetHealthStatus then reports the instance as unhealthy.
        /// </summary>
        public SDKManager()
        {
            try
            {
                // This is the fast path once another instance has finished initialising; it takes
                // no lock.
                if (_sdkInitialized && _sharedControlCenter != null && _sharedSdk != null)
                {
                    _sdk = _sharedSdk;
                    _controlCenter = _sharedControlCenter;
                }
                else
                {
                    lock (_initLock)
                    {
                        // The state is checked again inside the lock because another thread may
                        // have initialised it while this one waited.
                        if (!_sdkInitialized || _sharedControlCenter == null || _sharedSdk == null)
                        {
                            var sdk = new AvigilonDotNet.AvigilonSdk();
                            var initParams = new SdkInitParams(6, 14)
                            {
                                AutoDiscoverNvrs = true,
                                ServiceMode = true
                            };

                            var controlCenter = sdk.CreateInstance(initParams);
                            // If the control center is null, nothing is published, so the next
                            // constructor tries again.
                            if (controlCenter != null)
                            {
                                _sharedSdk = sdk;
                                _sharedControlCenter = controlCenter;
                                _sdkInitialized = true;
                            }
                        }

                        // The instance copies whatever is shared after the attempt, which is null
                        // if creation failed.
                        _sdk = _sharedSdk;
                        _controlCenter = _sharedControlCenter;
                    }
                }
            }
            catch
            {
                // Silently fail - will be handled by caller
            }
        }

        /// <summary>
        /// All four maps are cleared before they are filled, so if no NVR is available or it has no
        /// devices, every lookup afterwards misses. If this instance's own NVR is null, the shared
        /// NVR is adopted as its own.
        /// </summary>
        public void InitializeCameraMap()
        {
            _cameraMap.Clear();
            _deviceIdCameraEntityMap.Clear();
            _deviceIdOutputEntityMap.Clear();
            _ptzEntityMap.Clear();
            if (_nvr == null)
            {
                _nvr = GetCurrentNVR();
            }
            if (_nvr != null && _nvr.HasDevices)
            {
                foreach (var device in _nvr.Devices)
                {
                    // Reset for each device and carried from that device's latest camera to the
                    // PTZ and output entities after it. For example, with camera "Lobby" followed
                    // by a PTZ, the PTZ is keyed "Lobby"; a PTZ listed before any camera is keyed
                    // by the empty string.
                    string displayName = "";
                    foreach (var entity in device.Entities)
                    {
                        if (entity.Type == AvigilonDotNet.EntityType.Camera)
                        {
                            var cameraEntity = entity as AvigilonDotNet.IEntityCamera;
                            displayName = cameraEntity.DisplayName;
                            // Disabled cameras are skipped, and for a duplicate name the first
                            // camera stays.
                            if (cameraEntity.Enabled && !_cameraMap.ContainsKey(cameraEntity.DisplayName))
                            {
                                _cameraMap.Add(cameraEntity.DisplayName, cameraEntity);
                            }

                            if (cameraEntity.Enabled && !_deviceIdCameraEntityMap.ContainsKey(cameraEntity.DeviceId))
                            {
                                _deviceIdCameraEntityMap.Add(cameraEntity.DeviceId, cameraEntity);
                            }
                        }
                        if (entity.Type == AvigilonDotNet.EntityType.PTZ)
                        {
                            var ptzEntity = entity as AvigilonDotNet.IEntityPtz;

                            // If two PTZ entities resolve to the same camera name, only the first
                            // is kept.
                            if (ptzEntity.Enabled && !_ptzEntityMap.ContainsKey(displayName))
                            {
                                _ptzEntityMap.Add(displayName, ptzEntity);
                            }
                        }
                        if (entity.Type == AvigilonDotNet.EntityType.DigitalOutput)
                        {
                            var ptzEntity = entity as AvigilonDotNet.IEntityDigitalOutput;

                            if (ptzEntity.Enabled && !_deviceIdOutputEntityMap.ContainsKey(displayName))
                            {
                                _deviceIdOutputEntityMap.Add(displayName, ptzEntity);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The instance's own NVR takes precedence, and the NVR last set by any instance is the
        /// fallback.
        /// </summary>
        public AvigilonDotNet.INvr GetCurrentNVR()
        {
            return _nvr ?? _sharedNvr;
        }

        /// <summary>
        /// Sets the current NVR
        /// </summary>
        public void SetNvr(INvr nvr)
        {
            // This does not rebuild the maps. Old entries stay until the next InitializeCameraMap
            // call, which a Find miss triggers.
            _nvr = nvr;
            _sharedNvr = nvr;
        }

        /// <summary>
        /// Throws if the name is still missing after one rebuild of the maps.
        /// </summary>
        public IEntityCamera GetCameraEntity(string cameraIdentifier)
        {
            return FindCameraEntity(cameraIdentifier);
        }

        public AvigilonDotNet.IAvigilonControlCenter GetControlCenter()
        {
            return _controlCenter;
        }

        /// <summary>
        /// Gets the last error from SDK operations
        /// </summary>
        public AvigilonErrorInfo GetLastError()
        {
            // A successful last error is reported as code 0 with an empty message; anything else
            // is translated by AvigilonErrorHelper.
            lock (_lastErrorLock)
            {
                if (ErrorHelper.IsSuccess(_lastError))
                {
                    return new AvigilonErrorInfo
                    {
                        ErrorCode = 0,
                        ErrorMessage = ""
                    };
                }

                return AvigilonErrorHelper.GetErrorInfo(_lastError);
            }
        }

        /// <summary>
        /// Sets the last error
        /// </summary>
        public void SetLastError(AvigilonDotNet.AvgError error)
        {
            lock (_lastErrorLock)
            {
                _lastError = error;
            }
        }

        /// <summary>
        /// Logs out and shuts down the Avigilon connection.
        /// </summary>
        public void Logout()
        {
            // Does nothing when this instance has no NVR of its own. Streams are stopped before
            // the NVR logout. If the logout fails, the error is recorded and thrown before the
            // maps or _nvr are cleared, so they keep their old values.
            if (_nvr != null)
            {
                StopAllStreams();
                var avgError = _nvr.Logout();
                if (ErrorHelper.IsError(avgError))
                {
                    SetLastError(avgError);
                    throw new Exception("Failed to logout from NVR. " + avgError.ToString());
                }
                _cameraMap.Clear();
                _deviceIdCameraEntityMap.Clear();
                _deviceIdOutputEntityMap.Clear();
                _ptzEntityMap.Clear();

                // The shared NVR is cleared only if it is this instance's NVR, so a newer NVR set
                // by another instance stays in place.
                if (_sharedNvr == _nvr)
                {
                    _sharedNvr = null;
                }
                _nvr = null;
            }
        }

        private void StopAllStreams()
        {
            // A failure while clearing the audio stream is written to the console and not
            // rethrown, so Logout carries on.
            _audioStreamMap.Clear();
            try
            {
                _audioInstance?.ClearAudioStream();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error clearing audio streams during logout: " + ex.Message);
            }
        }

        /// <summary>
        /// Disconnects from the Avigilon Control Center.
        /// </summary>
        public void Disconnect()
        {
            _nvr = null;
            _sharedNvr = null;
            // The control center is disposed before the SDK shuts down. Both are shared, so other
            // SDKManager instances lose their connection. The shared references and the
            // _sdkInitialized flag are reset, so a later constructor creates new shared objects.
            _controlCenter?.Dispose();
            lock (_initLock)
            {
                // Only the instance holding the current shared control center resets the shared
                // state. An instance with an older control center disposes its own copy but leaves
                // a newer shared one untouched.
                if (_controlCenter != null && _sharedControlCenter == _controlCenter)
                {
                    _sharedControlCenter = null;
                    _sharedSdk = null;
                    _sdkInitialized = false;
                }
            }

            // An SDK shutdown failure is recorded and thrown after the shared state has already
            // been reset.
            if (_sdk != null)
            {
                var avgError = _sdk.Shutdown();
                if (ErrorHelper.IsError(avgError))
                {
                    SetLastError(avgError);
                    throw new Exception("Failed to shutdown SDK. " + avgError.ToString());
                }
            }
        }

        /// <summary>
        /// Disconnects all existing control center connections.
        /// </summary>
        public void DisconnectAll()
        {
            Disconnect();
        }

        /// <summary>
        /// Gets health status of the Avigilon connection.
        /// </summary>
        public AvigilonHealthStatus GetHealthStatus()
        {
            try
            {
                // Both connection flags come from this instance's own NVR, not the shared
                // fallback. Health depends only on the SDK and the control center, so a manager
                // with no NVR can still report Healthy.
                var status = new AvigilonHealthStatus
                {
                    SDKInitialized = _sdk != null,
                    ControlCenterAvailable = _controlCenter != null,
                    IsConnected = _nvr != null,
                    NVRConnected = _nvr != null,
                };

                status.IsHealthy = status.SDKInitialized && 
                                   status.ControlCenterAvailable;
                
                status.Status = status.IsHealthy ? "Healthy" : "Unhealthy";
                
                return status;
            }
            catch (Exception ex)
            {
                return AvigilonHealthStatus.CreateUnhealthy("Health check failed", ex.Message);
            }
        }

        /// <summary>
        /// Gets current configuration.
        /// </summary>
        public AvigilonConfiguration GetConfiguration()
        {
            // Returns a freshly constructed configuration; nothing in this instance's state goes
            // into it.
            return new AvigilonConfiguration();
        }

        /// <summary>
        /// Disposes the SDK manager and releases resources.
        /// </summary>
        public void Dispose()
        {
            // _disposed is set only after Disconnect succeeds. If Disconnect throws, the exception
            // is swallowed, the flag stays false, and a later Dispose tries again.
            if (_disposed)
                return;

            try
            {
                // Disconnect and shut down the SDK
                Disconnect();

                _controlCenter = null;
                _sdk = null;

                _disposed = true;
            }
            catch
            {
                // Suppress disposal errors
            }
        }

        #region Private Methods

        private IEntityCamera FindCameraEntity(string cameraIdentifier)
        {
            // On a miss, all maps are rebuilt once. For example, asking for "Lobby" after the
            // camera is added on the NVR succeeds on the second check; asking for a name that is
            // still absent throws.
            if (!_cameraMap.ContainsKey(cameraIdentifier))
            {
                InitializeCameraMap();
                if (!_cameraMap.ContainsKey(cameraIdentifier))
                {
                    throw new Exception("Unable to find the camera entity with Uuid - " + cameraIdentifier);
                }
            }
            return _cameraMap[cameraIdentifier];
        }

        /// <summary>
        /// Looks up by the display name of the camera preceding the PTZ on its device, rebuilding
        /// every map once on a miss.
        /// </summary>
        public IEntityPtz FindPtzEntity(string cameraIdentifier)
        {
            if (!_ptzEntityMap.ContainsKey(cameraIdentifier))
            {
                InitializeCameraMap();
                if (!_ptzEntityMap.ContainsKey(cameraIdentifier))
                {
                    throw new Exception("Unable to find the camera entity with Uuid - " + cameraIdentifier);
                }
            }
            return _ptzEntityMap[cameraIdentifier];
        }

        #endregion
    }
}
