/*
 * Implements the device-level S35 operations over the native SDK: starting and quitting it,
 * opening a connection, and reading channel info, media address and snapshot bytes. Initialize and
 * Cleanup share one static flag, so however many instances exist, the SDK is initialized once
 * until Cleanup clears the flag, and DisconnectDevice quits it for all. Each query validates the
 * handle, calls the SDK and turns a non-zero status into an Exception. It then copies the native
 * result into managed memory and frees the native buffer in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace proxyServer.Honeywells35.Implementations
{
    public class Honeywells35Device : Interfaces.IHoneywells35Device
    {
        /// <summary>
        /// Static and shared by every instance; true only between a successful sdks_dev_init and
        /// the next Cleanup.
        /// </summary>
        private static bool _isInitialized = false;

        public bool Initialize()
        {
            if (_isInitialized)
            {
                return true;
            }

            try
            {
                // IntPtr.Zero passes no init parameters, and 0 is the only status taken as
                // success.
                int result = Honeywells35SDKImports.sdks_dev_init(IntPtr.Zero);
                if (result != 0)
                {
                    throw new Exception($"Failed to initialize SDK. Error code: {result}");
                }

                _isInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                // The throw above also lands here, so both a non-zero status and a load or
                // marshaling error such as DllNotFoundException are logged and reported as false
                // rather than thrown.
                Logger.Log("Failed to initialize Honeywell S35 SDK: " + ex.Message, LogType.Error);
                Cleanup();
                return false;
            }
        }

        public void Cleanup()
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                Honeywells35SDKImports.sdks_dev_quit();
            }
            catch (Exception ex)
            {
                Logger.Log("Error during SDK cleanup: " + ex.Message, LogType.Error);
            }
            finally
            {
                // Cleared in finally so that a throwing sdks_dev_quit still leaves the flag false,
                // letting a later Initialize call sdks_dev_init again.
                _isInitialized = false;
            }
        }

        public IntPtr ConnectDevice(string ip, int port, string username, string password)
        {
            if (string.IsNullOrEmpty(ip))
                throw new ArgumentException("IP address cannot be null or empty");

            // The bounds 1 to 65535 make the ushort cast below lossless. For example, 8443 passes
            // through unchanged, while 70000 would otherwise wrap to 4464.
            if (port <= 0 || port > 65535)
                throw new ArgumentException("Invalid port number");

            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Username cannot be null or empty");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password cannot be null or empty");

            uint deviceHandle = Honeywells35SDKImports.sdks_dev_conn_ssl(ip, (ushort)port, username, password,
                Honeywells35SDKImports.disconnCallback, IntPtr.Zero, IntPtr.Zero);

            if (deviceHandle == 0)
                throw new Exception("Failed to connect to device");

            // The uint handle is widened into an IntPtr, and the query methods cast it back, so
            // handle 7 becomes IntPtr 7 and then (uint)7 again.
            return new IntPtr(deviceHandle);
        }

        /// <summary>
        /// The handle is ignored; this quits the whole SDK, so a later Initialize starts it again.
        /// </summary>
        public void DisconnectDevice(IntPtr deviceHandle)
        {
            Cleanup();
        }

        public string GetDeviceInfo(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            IntPtr pResult = IntPtr.Zero;
            try
            {
                int result = Honeywells35SDKImports.sdks_dev_get_chn_info((uint)deviceHandle.ToInt32(), out pResult);
                if (result != 0)
                    throw new Exception($"Failed to get device info: {result}");

                // PtrToStringAnsi copies the text before the finally block frees the native
                // result, so the returned string does not depend on that buffer.
                return Marshal.PtrToStringAnsi(pResult);
            }
            finally
            {
                // Runs after success and after a non-zero status alike, releasing any result
                // pointer the SDK set.
                if (pResult != IntPtr.Zero)
                    Honeywells35SDKImports.sdks_free_result(pResult);
            }
        }

        public string GetMediaAddress(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            IntPtr pResult = IntPtr.Zero;
            try
            {
                int result = Honeywells35SDKImports.sdks_dev_addr_req((uint)deviceHandle.ToInt32(), 0, out pResult);
                if (result != 0)
                    throw new Exception($"Failed to get media address: {result}");

                return Marshal.PtrToStringAnsi(pResult);
            }
            finally
            {
                if (pResult != IntPtr.Zero)
                    Honeywells35SDKImports.sdks_free_result(pResult);
            }
        }

        public byte[] GetSnapData(IntPtr deviceHandle, int channel, int timeout,
            int quality)
        {
            if (deviceHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid device handle");

            IntPtr pBuffer = IntPtr.Zero;
            int bufferSize = 0;
            int height = 0, width = 0;

            try
            {
                // Passes the IntPtr handle directly instead of the uint cast the sdks_ calls use.
                int result = Honeywells35SDKImports.S35_GetSnapData(deviceHandle, channel, timeout,
                    quality, ref pBuffer, ref bufferSize, ref height, ref width);

                if (result != 0)
                    throw new Exception($"Failed to get snapshot data: {result}");

                // A zero status with a null buffer or a size of 0 or less is also rejected, so the
                // caller never receives an empty array.
                if (pBuffer == IntPtr.Zero || bufferSize <= 0)
                    throw new Exception("Invalid snapshot data");

                byte[] imageData = new byte[bufferSize];
                Marshal.Copy(pBuffer, imageData, 0, bufferSize);
                return imageData;
            }
            finally
            {
                // S35_FreeBuffer, not sdks_free_result, is the release used for this S35_ buffer,
                // and it runs even when a check above throws.
                if (pBuffer != IntPtr.Zero)
                    Honeywells35SDKImports.S35_FreeBuffer(pBuffer);
            }
        }
    }
}
