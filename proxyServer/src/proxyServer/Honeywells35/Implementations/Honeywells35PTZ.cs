/*
 * Forwards pan, tilt, zoom, focus, iris, preset and speed commands to native SDK functions, one
 * native call per method. The class has no fields, so nothing is remembered between calls,
 * including whether PTZ was opened. Every method except ClosePTZ rejects a zero handle with
 * InvalidOperationException before making any native call. The SDK takes the handle as a uint, so
 * the IntPtr is converted at each call. The caller chooses the channel for every per-channel
 * operation.
 */
using proxyServer.Honeywells35.Interfaces;
using System;
using System.Runtime.InteropServices;

namespace proxyServer.Honeywells35.Implementations
{
    /// <summary>
    /// Thin wrappers over SDK pan, tilt and zoom calls. Operation codes, speeds and preset IDs are
    /// passed through unchecked, and any nonzero result throws.
    /// </summary>
    public class Honeywells35PTZ : IHoneywells35PTZ
    {
        /// <summary>
        /// Opens PTZ control on the device. Whether the other calls need this first is not enforced
        /// here.
        /// </summary>
        public void OpenPTZ(IntPtr deviceHandle)
        {
            // IntPtr.Zero is the only handle rejected here. Any other value, including one that
            // was already closed, goes to the SDK, which decides whether it is valid.
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            // Takes only the device handle and no channel, as ClosePTZ does. The methods below
            // each name a channel.
            int result = Honeywells35SDKImports.sdks_dev_ptz_open((uint)deviceHandle);
            if (result != 0)
            {
                // A plain Exception carries the SDK code only in its message, so callers cannot
                // tell failures apart by exception type.
                throw new Exception($"Failed to open PTZ. Error code: {result}");
            }
        }

        /// <summary>
        /// Never throws. A zero handle is ignored and SDK errors are logged, so this suits cleanup
        /// paths.
        /// </summary>
        public void ClosePTZ(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The return code is not checked, so only an exception raised by the call itself
                // reaches the catch and the log below.
                Honeywells35SDKImports.sdks_dev_ptz_close((uint)deviceHandle);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error closing PTZ: {ex.Message}", LogType.Error);
            }
        }

        public void StopPTZ(IntPtr deviceHandle, int channel)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_stop((uint)deviceHandle, channel);
            if (result != 0)
            {
                throw new Exception($"Failed to stop PTZ. Error code: {result}");
            }
        }

        public void RotatePTZ(IntPtr deviceHandle, int channel, int operation, int speed)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_rotate((uint)deviceHandle, channel, operation, speed);
            if (result != 0)
            {
                throw new Exception($"Failed to rotate PTZ. Error code: {result}");
            }
        }

        public void ZoomPTZ(IntPtr deviceHandle, int channel, int operation, int speed)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_zoom((uint)deviceHandle, channel, operation, speed);
            if (result != 0)
            {
                throw new Exception($"Failed to zoom PTZ. Error code: {result}");
            }
        }

        /// <summary>
        /// Focus and iris take an operation code but no speed, unlike rotate and zoom.
        /// </summary>
        public void FocusPTZ(IntPtr deviceHandle, int channel, int operation)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_focus((uint)deviceHandle, channel, operation);
            if (result != 0)
            {
                throw new Exception($"Failed to focus PTZ. Error code: {result}");
            }
        }

        public void IrisPTZ(IntPtr deviceHandle, int channel, int operation)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_iris((uint)deviceHandle, channel, operation);
            if (result != 0)
            {
                throw new Exception($"Failed to adjust iris. Error code: {result}");
            }
        }

        public void PresetPTZ(IntPtr deviceHandle, int channel, int presetId, int operation)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            // presetId comes before operation in both this method and the SDK call. Both are int,
            // so swapping them would still compile and would send the wrong values.
            int result = Honeywells35SDKImports.sdks_dev_ptz_preset((uint)deviceHandle, channel, presetId, operation);
            if (result != 0)
            {
                throw new Exception($"Failed to execute PTZ preset. Error code: {result}");
            }
        }

        /// <summary>
        /// The position text is allocated by the SDK. It is copied into a managed string before
        /// sdks_free_result releases it.
        /// </summary>
        public string GetPTZPosition(IntPtr deviceHandle, int channel)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            int result = Honeywells35SDKImports.sdks_dev_ptz_get_pos((uint)deviceHandle, channel, out IntPtr resultPtr);
            // A zero pointer also counts as failure, even when the result code is 0.
            if (result != 0 || resultPtr == IntPtr.Zero)
            {
                throw new Exception($"Failed to get PTZ position. Error code: {result}");
            }

            // PtrToStringAnsi reads bytes up to the first zero byte and decodes them with the
            // system ANSI code page, so the SDK text must be null-terminated.
            string response = Marshal.PtrToStringAnsi(resultPtr);
            Honeywells35SDKImports.sdks_free_result(resultPtr);
            return response;
        }

        public void SetPTZSpeed(IntPtr deviceHandle, int channel, int speed)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Invalid device handle");
            }

            // Sets a speed for the channel as a separate call, while RotatePTZ and ZoomPTZ also
            // take their own speed on every call.
            int result = Honeywells35SDKImports.sdks_dev_ptz_set_speed((uint)deviceHandle, channel, speed);
            if (result != 0)
            {
                throw new Exception($"Failed to set PTZ speed. Error code: {result}");
            }
        }
    }
}
