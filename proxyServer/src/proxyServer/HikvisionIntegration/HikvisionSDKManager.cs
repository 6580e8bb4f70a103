/*
 * Wraps one device connection made through the CHCNetSDK native calls. It first runs a
 * process-wide SDK initialisation guarded by a lock. Once a caller supplies the login user id and
 * device info, it builds a table that maps zero-based camera indexes to device channel numbers.
 * SetUserId must run before the lookup methods give useful results, because it fills that table;
 * for devices with digital channels it also reads IP channel configuration from the device using
 * the stored user id. Request handlers then call ValidateAndResolveChannel, which chains the
 * connection check, parsing of the camera id and the table lookup, and returns null on success or
 * a HikvisionErrorInfo describing the first failure.
 */
using System;
using proxyServer.HikvisionIntegration.Models;
using System.Runtime.InteropServices;

namespace proxyServer.HikvisionIntegration
{
    public class HikvisionSDKManager : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so the native SDK is initialised at most once per process no
        /// matter how many managers are created.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Stays false after a failed NET_DVR_Init, so the next EnsureSDKInitialized call tries
        /// again.
        /// </summary>
        private static bool _sdkInitialized = false;
        private bool _disposed = false;
        /// <summary>
        /// Copy of the login device info; SetUserId derives the analog and digital channel counts
        /// from it.
        /// </summary>
        private CHCNetSDK.NET_DVR_DEVICEINFO_V30 _deviceInfo;
        private uint _dwAChanTotalNum;
        private uint _dwDChanTotalNum;
        /// <summary>
        /// Filled from the device by InitializeIPChannelInfo; its struStreamMode entries describe
        /// how each digital channel gets its stream.
        /// </summary>
        private CHCNetSDK.NET_DVR_IPPARACFG_V40 _struIpParaCfgV40;
        private CHCNetSDK.NET_DVR_IPCHANINFO _struChanInfo;
        private CHCNetSDK.NET_DVR_IPCHANINFO_V40 _struChanInfoV40;

        /// <summary>
        /// -1 means no login; IsConnected treats any value of 0 or more as connected.
        /// </summary>
        private int _userId = -1;
        /// <summary>
        /// Indexed by zero-based camera index, with analog channels first and digital ones after
        /// them; slots that are never written keep the value 0.
        /// </summary>
        int[] _iChannelNum = new int[96]; //预览通道号
        /// <summary>
        /// Holds, per digital channel, the zero-based IP device id that InitializeIPChannelInfo
        /// derives from the stream info.
        /// </summary>
        int[] _iIPDevID = new int[96];



        public HikvisionSDKManager()
        {
            EnsureSDKInitialized();
        }

        /// <summary>
        /// Returns true when the SDK is ready; it can be called repeatedly, since NET_DVR_Init is
        /// called again only while no earlier call has succeeded.
        /// </summary>
        public static bool EnsureSDKInitialized()
        {
            lock (_initLock)
            {
                if (!_sdkInitialized)
                {
                    _sdkInitialized = CHCNetSDK.NET_DVR_Init();
                    if (!_sdkInitialized)
                    {
                        Logger.Log("Failed to initialize Hikvision SDK", LogType.Error);
                        return false;
                    }
                    Logger.Log("Hikvision SDK initialized successfully", LogType.Default);
                }
                return _sdkInitialized;
            }
        }

        /// <summary>
        /// Set user ID and initialize IP channel info after device connection.
        /// </summary>
        public void SetUserId(int userId, CHCNetSDK.NET_DVR_DEVICEINFO_V30 deviceInfo)
        {
            _userId = userId;
            _deviceInfo = deviceInfo;
            _dwAChanTotalNum = _deviceInfo.byChanNum;
            // The digital channel count is split across a low and a high byte: byIPChanNum 4 with
            // byHighDChanNum 1 gives 4 + 256 = 260.
            _dwDChanTotalNum = _deviceInfo.byIPChanNum + 256 * (uint)_deviceInfo.byHighDChanNum;

            // _userId must already be set at this point, because InitializeIPChannelInfo queries
            // the device with it.
            if (_dwDChanTotalNum > 0)
            {
                InitializeIPChannelInfo();
            }
            else
            {
                // On an analog-only device, camera index i maps to byStartChan + i, so with
                // byStartChan 1, index 0 becomes channel 1.
                for (int i = 0; i < _dwAChanTotalNum; i++)
                {
                    _iChannelNum[i] = i + _deviceInfo.byStartChan;
                }
            }
        }

        public void ClearUserId()
        {
            _userId = -1;
        }

        /// <summary>
        /// Reads NET_DVR_IPPARACFG_V40 for group 0 through unmanaged memory, then lays out the
        /// channel table with analog channels at the front followed by up to 64 digital channels.
        /// Failures are logged and leave the table as it was.
        /// </summary>
        private void InitializeIPChannelInfo()
        {
            try
            {
                // The structure goes into a native buffer because NET_DVR_GetDVRConfig writes its
                // result through a pointer, limited to the given size.
                uint dwSize = (uint)Marshal.SizeOf(_struIpParaCfgV40);
                IntPtr ptrIpParaCfgV40 = Marshal.AllocHGlobal((Int32)dwSize);
                Marshal.StructureToPtr(_struIpParaCfgV40, ptrIpParaCfgV40, false);

                uint dwReturn = 0;
                // Only group 0 is read, so the group offset subtracted in the id formulas below is
                // zero.
                int iGroupNo = 0;

                if (!CHCNetSDK.NET_DVR_GetDVRConfig(_userId, CHCNetSDK.NET_DVR_GET_IPPARACFG_V40, iGroupNo, ptrIpParaCfgV40, dwSize, ref dwReturn))
                {
                    uint iErrCode = CHCNetSDK.NET_DVR_GetLastError();
                    Logger.Log($"NET_DVR_GET_IPPARACFG_V40 failed, error code= {iErrCode}", LogType.Warning);
                }
                else
                {
                    _struIpParaCfgV40 = (CHCNetSDK.NET_DVR_IPPARACFG_V40)Marshal.PtrToStructure(ptrIpParaCfgV40, typeof(CHCNetSDK.NET_DVR_IPPARACFG_V40));

                    for (int i = 0; i < _dwAChanTotalNum; i++)
                    {
                        _iChannelNum[i] = i + _deviceInfo.byStartChan;
                    }

                    byte byStreamType = 0;
                    // At most 64 digital channels are mapped from this one group, so a device
                    // reporting 260 still gets 64.
                    uint dwLoopCount = 64;
                    if (_dwDChanTotalNum < 64)
                    {
                        dwLoopCount = _dwDChanTotalNum;
                    }
                    for (int i = 0; i < dwLoopCount; i++)
                    {
                        // Digital channels follow the analog ones: with 4 analog channels and
                        // dwStartDChan 33, index 4 maps to 33 and index 5 to 34.
                        _iChannelNum[i + (int)_dwAChanTotalNum] = i + (int)_struIpParaCfgV40.dwStartDChan;

                        byStreamType = _struIpParaCfgV40.struStreamMode[i].byGetStreamType;
                        // uGetStream is a union; its bytes are copied out and reinterpreted as
                        // whichever structure byGetStreamType selects.
                        dwSize = (uint)Marshal.SizeOf(_struIpParaCfgV40.struStreamMode[i].uGetStream);
                        switch (byStreamType)
                        {
                            // Type 0 reads the union as NET_DVR_IPCHANINFO, whose device id is
                            // split into low and high bytes: byIPID 3 with byIPIDHigh 0 gives 3 -
                            // 1 = 2.
                            case 0:
                                IntPtr ptrChanInfo = Marshal.AllocHGlobal((Int32)dwSize);
                                Marshal.StructureToPtr(_struIpParaCfgV40.struStreamMode[i].uGetStream, ptrChanInfo, false);
                                _struChanInfo = (CHCNetSDK.NET_DVR_IPCHANINFO)Marshal.PtrToStructure(ptrChanInfo, typeof(CHCNetSDK.NET_DVR_IPCHANINFO));
                                _iIPDevID[i] = _struChanInfo.byIPID + _struChanInfo.byIPIDHigh * 256 - iGroupNo * 64 - 1;
                                Marshal.FreeHGlobal(ptrChanInfo);
                                break;
                            // Type 6 reads it as NET_DVR_IPCHANINFO_V40, whose 16-bit wIPID is
                            // likewise made zero-based by subtracting 1.
                            case 6:
                                IntPtr ptrChanInfoV40 = Marshal.AllocHGlobal((Int32)dwSize);
                                Marshal.StructureToPtr(_struIpParaCfgV40.struStreamMode[i].uGetStream, ptrChanInfoV40, false);
                                _struChanInfoV40 = (CHCNetSDK.NET_DVR_IPCHANINFO_V40)Marshal.PtrToStructure(ptrChanInfoV40, typeof(CHCNetSDK.NET_DVR_IPCHANINFO_V40));
                                _iIPDevID[i] = _struChanInfoV40.wIPID - iGroupNo * 64 - 1;
                                Marshal.FreeHGlobal(ptrChanInfoV40);
                                break;
                            // Any other stream type leaves _iIPDevID for that channel unchanged.
                            default:
                                break;
                        }
                    }
                }
                Marshal.FreeHGlobal(ptrIpParaCfgV40);
            }
            catch (Exception e)
            {
                Logger.Log("Error initializing IP channel info: " + e.Message, LogType.Error);
            }
        }

        /// <summary>
        /// Resolve a camera index to the actual Hikvision channel number.
        /// Handles both analog and digital (IP) channels.
        /// </summary>
        /// <param name="cameraIndex">Zero-based camera index</param>
        /// <returns>Hikvision channel number, or -1 if invalid</returns>
        public int ResolveChannel(int cameraIndex)
        {
            // Only the array bounds 0 to 95 are checked here.
            if (cameraIndex < 0 || cameraIndex >= _iChannelNum.Length)
            {
                Logger.Log($"Invalid camera index: {cameraIndex}", LogType.Warning);
                return -1;
            }
            return _iChannelNum[cameraIndex];
        }

        public int GetUserId() => _userId;
        public CHCNetSDK.NET_DVR_DEVICEINFO_V30 GetDeviceInfo() => _deviceInfo;
        public bool IsConnected() => _userId >= 0;

        /// <summary>
        /// Get the last Hikvision SDK error as a structured object.
        /// </summary>
        public proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo GetLastError()
        {
            // Reads the error left by the most recent SDK call, so it belongs directly after the
            // failing call.
            uint dwErrorCode = CHCNetSDK.NET_DVR_GetLastError();
            return proxyServer.HikvisionIntegration.Models.HikvisionErrorCodes.GetErrorInfo(dwErrorCode);
        }

        /// <summary>
        /// Validate that the SDK manager has an active connection.
        /// </summary>
        public proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo ValidateConnection(string context)
        {
            // Returns null when connected; callers test for a non-null result rather than a bool.
            if (!IsConnected())
            {
                Logger.Log($"{context}: SDK Manager not connected", LogType.Error);
                return new proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo { ErrorCode = -1, ErrorMessage = "Not connected to device" };
            }
            return null;
        }

        /// <summary>
        /// Validate connection and resolve camera ID from request to Hikvision channel number.
        /// </summary>
        public proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo ValidateAndResolveChannel(string context, string cameraId, out int resolvedChannel)
        {
            // Set before any check so that every failure path leaves the out value at -1.
            resolvedChannel = -1;
            var err = ValidateConnection(context);
            if (err != null) return err;

            // The camera id must be a zero-based decimal index such as "0"; text like "cam1" fails
            // here.
            if (!int.TryParse(cameraId, out int cameraInt))
            {
                Logger.Log($"{context}: Invalid camera ID: {cameraId}", LogType.Error);
                return new proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo { ErrorCode = -1, ErrorMessage = $"Invalid camera ID: {cameraId}" };
            }

            resolvedChannel = ResolveChannel(cameraInt);
            if (resolvedChannel < 0)
            {
                Logger.Log($"{context}: Invalid camera index: {cameraInt}", LogType.Error);
                return new proxyServer.HikvisionIntegration.Models.HikvisionErrorInfo { ErrorCode = -1, ErrorMessage = $"Invalid camera index: {cameraInt}" };
            }

            return null;
        }

        /// <summary>
        /// Returns true when the device reports no digital channels and false when it has at least
        /// one.
        /// </summary>
        public bool GetIpCameraInfo()
        {
            if (_dwDChanTotalNum < 1)
            {
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            // A repeated Dispose call returns here at once.
            if (_disposed)
                return;

            try
            {
                
                _disposed = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error during disposal: " + ex.Message, LogType.Error);
            }
        }
    }
}
