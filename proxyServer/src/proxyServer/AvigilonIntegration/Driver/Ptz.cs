/*
 * Turns numeric PTZ commands for a camera id into calls on the Avigilon SDK's PTZ entity.
 * Initialize must supply the SDK manager and NVR first. Every command then passes through one
 * generic executor: it checks initialization, finds the entity (refreshing the camera map once on
 * a miss), checks PTZ availability by reflection, runs a lambda, and maps the SDK result to a
 * bool. Failures and exceptions are logged and returned as false. Successful Move and Stop calls
 * record the last motion for each camera in a shared state dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using proxyServer.Common.DriverInterfaces;
using AvigilonDotNet;

namespace proxyServer.AvigilonIntegration.Driver
{
    /// <summary>
    /// Avigilon PTZ Driver - Clean Architecture
    /// Manages PTZ operations for a specific camera
    /// Follows Single Responsibility Principle - handles only PTZ operations
    /// </summary>
    public partial class Ptz : IPtz
    {
        /// <summary>
        /// Both this and _connectedNVR must be non-null, or every operation fails in
        /// ValidateInitialization.
        /// </summary>
        private SDKManager _sdkManager;
        private INvr _connectedNVR;
        /// <summary>
        /// Holds one entry per camera under the key "ptz_{cameraId}", holding the last successful
        /// Move or Stop. It is written without the lock.
        /// </summary>
        private readonly IDictionary<string, object> _ptzStates = new Dictionary<string, object>();
        /// <summary>
        /// Taken only by GetPresets.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public Ptz() { }

        /// <summary>
        /// Initialize PTZ driver with required components
        /// </summary>
        public void Initialize(SDKManager sdkManager, INvr connectedNVR)
        {
            // This can be called again to replace the components; nothing is reset.
            _sdkManager = sdkManager;
            _connectedNVR = connectedNVR;
        }

        #region IPtz Interface Implementation
        /// <summary>
        /// Move PTZ in the specified direction
        /// </summary>
        public bool Move(string cameraId, int direction, int speed)
        {
            // Unknown direction codes fail before any SDK call.
            if (!TryGetDirection(direction, out var directionEnum))
            {
                Logger.Log($"PTZ Move: Invalid direction {direction}", LogType.Warning);
                return false;
            }

            // For example, 5 becomes 0.5, while 0 or less becomes 0.1 and 10 or more becomes 0.9.
            var normalizedSpeed = NormalizeSpeed(speed);

            var result = ExecutePtzOperationWithErrorCheck(cameraId, "Move", (cameraEntity) =>
            {
                return cameraEntity.MovePanTilt(directionEnum, normalizedSpeed);
            });

            if (result)
            {
                // The state keeps the caller's raw direction code and speed, not the normalized
                // values.
                UpdatePtzState(cameraId, direction, speed, true);
            }

            return result;
        }

        /// <summary>
        /// Stop PTZ movement
        /// </summary>
        public bool Stop(string cameraId)
        {
            var result = ExecutePtzOperation(cameraId, "Stop", (cameraEntity) =>
            {
                var panTiltResult = cameraEntity.StopPanTilt();
                var zoomResult = cameraEntity.StopZoom();
                // The stop counts as successful if either pan/tilt or zoom stopped; the state is
                // then reset to not moving.
                return ErrorHelper.IsSuccess(panTiltResult) || ErrorHelper.IsSuccess(zoomResult);
            });

            if (result)
            {
                UpdatePtzState(cameraId, 0, 0, false);
            }

            return result;
        }

        /// <summary>
        /// Set PTZ preset
        /// </summary>
        public bool SetPreset(string cameraId, int presetNumber)
        {
            return ExecutePtzOperationWithErrorCheck(cameraId, "SetPreset", (cameraEntity) =>
            {
                // The cast keeps the low eight bits in the default unchecked context, so preset
                // 256 becomes 0 and 300 becomes 44.
                return cameraEntity.DoPtzPresetAction(PtzPresetAction.eCreate, (byte)presetNumber);
            });
        }

        /// <summary>
        /// Go to PTZ preset
        /// </summary>
        public bool GoToPreset(string cameraId, int presetNumber)
        {
            return ExecutePtzOperationWithErrorCheck(cameraId, "GoToPreset", (cameraEntity) =>
            {
                // The same byte truncation applies as for SetPreset.
                return cameraEntity.DoPtzPresetAction(PtzPresetAction.eGoto, (byte)presetNumber);
            });
        }

        /// <summary>
        /// Zoom in
        /// </summary>
        public bool ZoomIn(string cameraId, int speed)
        {
            return ExecutePtzOperationWithErrorCheck(cameraId, "ZoomIn", (cameraEntity) =>
            {
                // MoveZoom takes only the zoom direction.
                return cameraEntity.MoveZoom(true);
            });
        }

        /// <summary>
        /// Zoom out
        /// </summary>
        public bool ZoomOut(string cameraId, int speed)
        {
            return ExecutePtzOperationWithErrorCheck(cameraId, "ZoomOut", (cameraEntity) =>
            {
                return cameraEntity.MoveZoom(false);
            });
        }
        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Get camera entity for PTZ operations
        /// </summary>
        private IEntityPtz GetCameraEntity(string cameraId)
        {
            try
            {
                // Returning null here makes the operation log "entity not found".
                if (_sdkManager == null)
                {
                    Logger.Log("GetCameraEntity: SDK manager is null", LogType.Error);
                    return null;
                }

                // Try to find camera in PTZ entities
                var ptzEntity = _sdkManager.FindPtzEntity(cameraId);
                // Finding the entity on the first lookup avoids rebuilding the camera map.
                if (ptzEntity != null)
                {
                    return ptzEntity;
                }

                // If not found, refresh mapping
                _sdkManager.InitializeCameraMap();

                // Try again after refresh
                ptzEntity = _sdkManager.FindPtzEntity(cameraId);
                
                // Null if the camera is still absent after one map refresh.
                return ptzEntity;
            }
            catch (Exception ex)
            {
                Logger.Log($"GetCameraEntity: Exception - {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Check if PTZ is available for the camera entity
        /// </summary>
        private bool IsPtzAvailable(IEntityPtz ptzEntity)
        {
            try
            {
                if (ptzEntity == null)
                {
                    return false;
                }

                // Check if camera has PTZ capabilities
                var ptzControls = ptzEntity.GetType().GetProperty("PtzControlsAvailable");
                // The PtzControlsAvailable property is read from the entity's runtime type. If the
                // property is missing or not a bool, PTZ is assumed to be available.
                if (ptzControls != null)
                {
                    var available = ptzControls.GetValue(ptzEntity);
                    if (available is bool)
                    {
                        return (bool)available;
                    }
                }

                // Fallback: assume PTZ is available if we have a PTZ entity
                return true;
            }
            catch (Exception ex)
            {
                // A reflection failure counts as PTZ not available.
                Logger.Log($"IsPtzAvailable: Exception - {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Normalize speed value from 0-10 to 0.0-1.0 scale
        /// </summary>
        private float NormalizeSpeed(int speed)
        {
            // Avigilon SDK typically uses 0.0-1.0 scale
            // Convert from 0-10 scale to 0.0-1.0 scale
            
            if (speed <= 0)
            {
                // Speed 1 also maps to 0.1, so 0 and 1 give the same speed.
                return 0.1f; // Minimum speed
            }
            else if (speed >= 10)
            {
                return 0.9f; // Maximum speed (leave some headroom)
            }
            
            // For example, speed 3 becomes 0.3.
            return speed / 10.0f; // Convert from 0-10 to 0.0-1.0
        }

        /// <summary>
        /// Validate PTZ driver is properly initialized
        /// </summary>
        private bool ValidateInitialization(string operationName, out string errorMessage)
        {
            errorMessage = null;
            
            // Both components are required even though only the SDK manager is used for lookups.
            if (_sdkManager == null || _connectedNVR == null)
            {
                errorMessage = $"PTZ {operationName}: SDK manager or NVR not initialized";
                Logger.Log(errorMessage, LogType.Warning);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Get and validate camera entity for PTZ operations
        /// </summary>
        private IEntityPtz GetValidatedCameraEntity(string cameraId, string operationName, out string errorMessage)
        {
            errorMessage = null;
            
            // The lookup may rebuild the camera map as a side effect.
            var cameraEntity = GetCameraEntity(cameraId);
            if (cameraEntity == null)
            {
                errorMessage = $"PTZ {operationName}: Camera entity not found for ID: {cameraId}";
                Logger.Log(errorMessage, LogType.Warning);
                return null;
            }

            // An entity whose PtzControlsAvailable is false is rejected as unavailable rather than
            // as not found.
            if (!IsPtzAvailable(cameraEntity))
            {
                errorMessage = $"PTZ {operationName}: PTZ control not available for camera {cameraId}";
                Logger.Log(errorMessage, LogType.Warning);
                return null;
            }
            
            return cameraEntity;
        }

        /// <summary>
        /// Execute a PTZ operation with proper error handling and validation
        /// </summary>
        private bool ExecutePtzOperationWithErrorCheck(string cameraId, string operationName, Func<IEntityPtz, AvgError> operation)
        {
            // SDK-returning operations succeed only when ErrorHelper.IsSuccess accepts the
            // returned error.
            return ExecutePtzOperation(cameraId, operationName, operation, ErrorHelper.IsSuccess);
        }

        /// <summary>
        /// Validates the driver and the camera, then runs the operation; any exception counts as failure.
        /// </summary>
        private bool ExecutePtzOperation(string cameraId, string operationName, Func<IEntityPtz, bool> operation)
        {
            // Used by operations that compute their own bool, such as Stop.
            return ExecutePtzOperation(cameraId, operationName, operation, ok => ok);
        }

        /// <summary>
        /// Shared path for all PTZ commands. Validation failures return false after their own log.
        /// A rejected result is logged through its ToString, and exceptions are logged and become
        /// false.
        /// </summary>
        private bool ExecutePtzOperation<T>(string cameraId, string operationName, Func<IEntityPtz, T> operation, Func<T, bool> isSuccess)
        {
            try
            {
                if (!ValidateInitialization(operationName, out _))
                    return false;
                var cameraEntity = GetValidatedCameraEntity(cameraId, operationName, out _);
                if (cameraEntity == null)
                    return false;
                var result = operation(cameraEntity);
                if (isSuccess(result))
                    return true;
                // Logs an SDK error result here as well as a rejected bool.
                Logger.Log($"PTZ {operationName} failed for camera {cameraId}: {result}", LogType.Warning);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ {operationName} error for camera {cameraId}: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Move camera to a specified rectangle
        /// </summary>
        public bool MoveToRectangle(string cameraId, float x, float y, float width, float height)
        {
            // The rectangle is passed unchanged as the relative field of view.
            return ExecutePtzOperationWithErrorCheck(cameraId, "MoveToRectangle", (cameraEntity) =>
            {
                var rect = new RectangleF(x, y, width, height);
                return cameraEntity.PtzRelativeFov(rect);
            });
        }

        /// <summary>
        /// Get available PTZ presets for a camera
        /// </summary>
        public List<int> GetPresets(string cameraId)
        {
            try
            {
                // Every failure path returns an empty list, never null.
                if (!ValidateInitialization("GetPresets", out var errorMessage))
                {
                    return new List<int>();
                }

                // The lookup and the reflection reads run under the lock.
                lock (_lockObject)
                {
                    var cameraEntity = GetValidatedCameraEntity(cameraId, "GetPresets", out errorMessage);
                    if (cameraEntity == null)
                    {
                        return new List<int>();
                    }

                    // Read preset indices from the entity's preset list
                    var presetsProperty = cameraEntity.GetType().GetProperty("Presets");
                    // The preset list is read by reflection from a "Presets" property that yields
                    // an enumerable.
                    if (presetsProperty != null)
                    {
                        var presetsValue = presetsProperty.GetValue(cameraEntity);
                        if (presetsValue is System.Collections.IEnumerable presetItems)
                        {
                            var presets = new List<int>();
                            foreach (var preset in presetItems)
                            {
                                var indexProperty = preset.GetType().GetProperty("Index");
                                // Only items with an int "Index" property are included, and others
                                // are skipped silently.
                                if (indexProperty != null && indexProperty.GetValue(preset) is int index)
                                {
                                    presets.Add(index);
                                }
                            }

                            return presets;
                        }
                    }

                    // A missing or non-enumerable Presets property gives an empty list.
                    return new List<int>();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"GetPresets: Exception - {ex.Message}", LogType.Error);
                return new List<int>();
            }
        }
        
        /// <summary>
        /// Get PTZ states dictionary
        /// </summary>
        internal IDictionary<string, object> GetPTZStates()
        {
            // Returns the live dictionary, so callers see later updates.
            return _ptzStates;
        }

        #endregion

        #region Conversion helpers
        /// <summary>
        /// Codes 0–7 map through this fixed table, for example 1 is UpRight and 7 is UpLeft. Any
        /// other code sets eUp but returns false.
        /// </summary>
        private bool TryGetDirection(int direction, out PanTiltDirection directionEnum)
        {
            switch (direction)
            {
                case 0: directionEnum = PanTiltDirection.eUp; return true;
                case 1: directionEnum = PanTiltDirection.eUpRight; return true;
                case 2: directionEnum = PanTiltDirection.eLeft; return true;
                case 3: directionEnum = PanTiltDirection.eRight; return true;
                case 4: directionEnum = PanTiltDirection.eDown; return true;
                case 5: directionEnum = PanTiltDirection.eDownLeft; return true;
                case 6: directionEnum = PanTiltDirection.eDownRight; return true;
                case 7: directionEnum = PanTiltDirection.eUpLeft; return true;
                default: directionEnum = PanTiltDirection.eUp; return false;
            }
        }
        #endregion

        #region State update helpers
        private void UpdatePtzState(string cameraId, int direction, int speed, bool isMoving)
        {
            var stateKey = $"ptz_{cameraId}";
            // Replaces the previous entry for the camera with an anonymous object holding
            // direction, speed and isMoving.
            _ptzStates[stateKey] = new { direction, speed, isMoving };
        }
        #endregion
    }
}
