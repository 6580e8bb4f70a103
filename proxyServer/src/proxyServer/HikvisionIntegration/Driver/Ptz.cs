/*
 * Sends pan, tilt, zoom and preset commands for one camera channel through the Hikvision SDK. Each
 * public method resolves cameraId to a channel through the SDK manager given to Initialize, issues
 * one SDK call with the manager's user id and logs the outcome. It returns success as a bool and
 * turns any exception into false. Move, ZoomIn and ZoomOut remember the last command per camera so
 * that Stop can end that exact motion. When nothing is remembered, Stop sends a stop for a fixed
 * set of directions and zooms instead; preset calls are never remembered.
 */
using System;
using System.Collections.Concurrent;
using proxyServer.Common.DriverInterfaces;
using proxyServer.HikvisionIntegration.Models;
using static proxyServer.HikvisionIntegration.Models.CHCNetSDK;

namespace proxyServer.HikvisionIntegration.Driver
{
    /// <summary>
    /// Hikvision PTZ implementation for DriverInterfaces.IPtz
    /// Handles camera PTZ control operations
    /// </summary>
    public class Ptz : IPtz
    {
        /// <summary>
        /// SDK command codes passed as the command argument. GetPTZCommand reaches the direction
        /// codes, zoom and stop use the zoom codes directly, and the two preset codes go only to
        /// NET_DVR_PTZPreset_Other.
        /// </summary>
        private const uint PtzUp = 21;
        private const uint PtzDown = 22;
        private const uint PtzLeft = 23;
        private const uint PtzRight = 24;
        private const uint PtzUpLeft = 25;
        private const uint PtzUpRight = 26;
        private const uint PtzDownLeft = 27;
        private const uint PtzDownRight = 28;
        private const uint PtzZoomIn = 11;
        private const uint PtzZoomOut = 12;
        private const uint PtzSetPreset = 8;
        private const uint PtzGotoPreset = 39;

        private readonly Device _owner;
        /// <summary>
        /// Null until Initialize runs. Without it, the resolve call yields null, the later
        /// GetUserId call throws, and every command returns false from its catch block.
        /// </summary>
        private HikvisionSDKManager _sdkManager;
        /// <summary>
        /// Last successful motion per camera id. Move, ZoomIn and ZoomOut write it, and Stop reads
        /// and clears it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PtzAction> _lastPtzActions;

        /// <summary>
        /// Leaves the owner device null. No method here reads the owner, so the instance still
        /// works once Initialize supplies the manager.
        /// </summary>
        public Ptz()
        {
            _lastPtzActions = new ConcurrentDictionary<string, PtzAction>();
        }
        
        public Ptz(Device owner)
        {
            _owner = owner;
            _lastPtzActions = new ConcurrentDictionary<string, PtzAction>();
        }

        public void Initialize(HikvisionSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        public bool Move(string cameraId, int direction, int speed)
        {
            try
            {
                int channel = -1;
                // A non-null result means the camera could not be resolved. The method then
                // returns false with no SDK call, and channel keeps its value of -1.
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                // Convert direction to Hikvision PTZ command
                uint ptzCommand = GetPTZCommand(direction);
                // Speed is cast with no range check. In an unchecked context a negative value
                // wraps, so -1 becomes 4294967295.
                uint speedValue = (uint)speed;

                // The fourth argument is 0 here. Stop later sends the same command with 1 to end
                // the motion, which is why the command is cached below only after the call
                // succeeds.
                if (!NET_DVR_PTZControlWithSpeed_Other(_sdkManager.GetUserId(), channel, ptzCommand, 0, speedValue))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"PTZ Move failed. Camera: {cameraId}, Direction: {direction}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                // Cache the last PTZ action
                _lastPtzActions[cameraId] = new PtzAction
                {
                    Command = ptzCommand,
                    Speed = speed,
                    Timestamp = DateTime.UtcNow
                };
                
                Logger.Log($"PTZ Move succeeded. Camera: {cameraId}, Direction: {direction}, Speed: {speed}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ Move error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public bool Stop(string cameraId)
        {
            try
            {
                int channel = -1;
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                // Stop all PTZ movements using the last executed command
                bool result = false;
                
                // With a cached action, the stop is sent for that exact command at speed 0. The
                // entry is removed only when the stop succeeds, so a failed stop can be retried
                // with the same command.
                if (_lastPtzActions.TryGetValue(cameraId, out var lastAction))
                {
                    result = NET_DVR_PTZControlWithSpeed_Other(_sdkManager.GetUserId(), channel, lastAction.Command, 1, 0);
                    if (result)
                    {
                        _lastPtzActions.TryRemove(cameraId, out _);
                        Logger.Log($"PTZ Stop succeeded for last action. Camera: {cameraId}, Command: {lastAction.Command}", LogType.Default);
                    }
                    else
                    {
                        var errorInfo = _sdkManager.GetLastError();
                        Logger.Log($"PTZ Stop failed for last action. Camera: {cameraId}, Command: {lastAction.Command}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Warning);
                    }
                }
                else
                {
                    // Fallback to stop common directions if no action was cached
                    uint[] stopCommands = {
                        PtzUp, PtzDown, PtzLeft, 
                        PtzRight, PtzZoomIn, PtzZoomOut
                    };
                    // The fallback covers the four straight directions and both zooms, but not the
                    // diagonals. The result is true if at least one stop call succeeds; for
                    // example, only the left stop succeeding still returns true. Nothing is cached
                    // or cleared on this path.
                    bool fallbackResult = false;
                    foreach (uint ptzCmd in stopCommands)
                    {
                        if (NET_DVR_PTZControlWithSpeed_Other(_sdkManager.GetUserId(), channel, ptzCmd, 1, 0))
                        {
                            fallbackResult = true;
                        }
                    }
                    result = fallbackResult;
                    Logger.Log($"PTZ Stop (generic) executed. Camera: {cameraId}, Success: {result}", LogType.Default);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ Stop error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public bool ZoomIn(string cameraId, int speed)
        {
            try
            {
                int channel = -1;
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                uint speedValue = (uint)speed;
                // Follows the same start-and-cache pattern as Move, with the zoom code fixed
                // instead of derived from a direction.
                if (!NET_DVR_PTZControlWithSpeed_Other(_sdkManager.GetUserId(), channel, PtzZoomIn, 0, speedValue))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"PTZ ZoomIn failed. Camera: {cameraId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                // Cache the last PTZ action
                _lastPtzActions[cameraId] = new PtzAction
                {
                    Command = PtzZoomIn,
                    Speed = speed,
                    Timestamp = DateTime.UtcNow
                };

                Logger.Log($"PTZ ZoomIn succeeded. Camera: {cameraId}, Speed: {speed}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ ZoomIn error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public bool ZoomOut(string cameraId, int speed)
        {
            try
            {
                int channel = -1;
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                uint speedValue = (uint)speed;
                // Mirrors ZoomIn. Caching the zoom-out code lets Stop end this zoom rather than
                // using the generic set.
                if (!NET_DVR_PTZControlWithSpeed_Other(_sdkManager.GetUserId(), channel, PtzZoomOut, 0, speedValue))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"PTZ ZoomOut failed. Camera: {cameraId}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                // Cache the last PTZ action
                _lastPtzActions[cameraId] = new PtzAction
                {
                    Command = PtzZoomOut,
                    Speed = speed,
                    Timestamp = DateTime.UtcNow
                };

                Logger.Log($"PTZ ZoomOut succeeded. Camera: {cameraId}, Speed: {speed}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ ZoomOut error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public bool SetPreset(string cameraId, int presetNumber)
        {
            try
            {
                int channel = -1;
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                // The preset number is cast to uint with no range check. Preset calls cache
                // nothing, so they do not change what a later Stop sends.
                if (!NET_DVR_PTZPreset_Other(_sdkManager.GetUserId(), channel, PtzSetPreset, (uint)presetNumber))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"PTZ SetPreset failed. Camera: {cameraId}, Preset: {presetNumber}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                Logger.Log($"PTZ SetPreset succeeded. Camera: {cameraId}, Preset: {presetNumber}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ SetPreset error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public bool GoToPreset(string cameraId, int presetNumber)
        {
            try
            {
                int channel = -1;
                var resolveError = _sdkManager?.ValidateAndResolveChannel("PTZ", cameraId, out channel);
                if (resolveError != null) return false;

                // Uses the same preset call as SetPreset and differs only in the command code.
                if (!NET_DVR_PTZPreset_Other(_sdkManager.GetUserId(), channel, PtzGotoPreset, (uint)presetNumber))
                {
                    var errorInfo = _sdkManager.GetLastError();
                    Logger.Log($"PTZ GoToPreset failed. Camera: {cameraId}, Preset: {presetNumber}, Error: [{errorInfo.ErrorCode}] {errorInfo.ErrorMessage}", LogType.Error);
                    return false;
                }
                
                Logger.Log($"PTZ GoToPreset succeeded. Camera: {cameraId}, Preset: {presetNumber}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"PTZ GoToPreset error: {ex.Message}", LogType.Error);
                return false;
            }
        }
        

        /// <summary>
        /// Convert direction code to Hikvision PTZ command
        /// </summary>
        private uint GetPTZCommand(int direction)
        {
            // Codes 0 to 7 map to the eight directions. Any other value, such as 8 or -1, falls
            // back to left instead of failing, so an invalid direction still moves the camera.
            switch (direction)
            {
                case 0: return PtzUp;      // Up
                case 1: return PtzDown;    // Down
                case 2: return PtzLeft;    // Left
                case 3: return PtzRight;   // Right
                case 4: return PtzUpLeft;     // Up-Left
                case 5: return PtzUpRight;    // Up-Right
                case 6: return PtzDownLeft;   // Down-Left
                case 7: return PtzDownRight;  // Down-Right
                default: return PtzLeft; // Default to left
            }
        }
    }
}
