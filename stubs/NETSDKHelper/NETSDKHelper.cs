// Stand-in for the NETDEV camera SDK wrapper (namespace NETSDKHelper, static class NETDEVSDK) that Torrolor calls; not the
// vendor's library. It simulates one camera/recorder in process: login with user "admin" and password "Stand1n!" (any IP and
// port) gives a handle; three video channels (1 and 2 online, 2 with PTZ, 3 offline); two alarm inputs and two relay outputs
// whose states NETDEV_SetDevConfig changes; recordings on every channel over the last 24 hours (each hour: a continuous clip
// from :00 to :30 and a motion clip from :40 to :42); voice-talk handles; and for a login that registered an alarm callback,
// a motion alarm raised on its own thread one second after registration and every 10 seconds after that.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace NETSDKHelper
{
    public struct NETDEV_DEVICE_LOGIN_INFO_S { public string szIPAddr; public int dwPort; public string szUserName, szPassword; public int dwLoginProto; }
    public struct NETDEV_SELOG_INFO_S { }
    public struct NETDEV_DISCOVERY_DEVINFO_S { }
    public struct NETDEV_EVENT_RES_S { public int dwResType; }
    public struct NETDEV_EVENT_INFO_S { public int dwSize; public NETDEV_EVENT_RES_S[] astEventRes; public int dwEventActionType; }
    public struct NETDEV_ALARM_INFO_S { public long tAlarmTimeStamp; public int dwAlarmType; public int dwChannelID; }
    public struct NETDEV_REPORT_INFO_S { public int dwReportType; public NETDEV_EVENT_INFO_S stEventInfo; public NETDEV_ALARM_INFO_S stAlarmInfo; }
    public struct NETDEV_TMS_FACE_SNAPSHOT_PIC_INFO_S { }
    public enum NETDEV_ALARM_REPORT_INFO_TYPE_E { NETDEV_ALARM_REPORT_INFO_TYPE_ALARM = 0, NETDEV_ALARM_REPORT_INFO_TYPE_EVENT = 1 }
    public enum NETDEV_EVENT_ALARM_RES_E { NETDEV_EVENT_ALARM_RES_PARKING_TYPE, NETDEV_EVENT_ALARM_RES_TMS_TYPE }
    public enum NETDEV_EVENT_ACTION_TYPE_E { NETDEV_EVENT_ACTION_TYPE_UNOCCUPIED, NETDEV_EVENT_ACTION_TYPE_OCCUPIED, NETDEV_EVENT_ACTION_TYPE_IN, NETDEV_EVENT_ACTION_TYPE_OUT, NETDEV_EVENT_ACTION_TYPE_INSIDE }
    public enum NETDEV_TMSIAG_TYPE_E { NETDEV_TMSIAG_TYPE_OCCUPY_OBJ, NETDEV_TMSIAG_TYPE_UNOCCUPY_OBJ, NETDEV_TMSIAG_TYPE_SHOW_TRACE, NETDEV_TMSIAG_TYPE_ALARMTIMEOUT, NETDEV_TMSIAG_TYPE_SCENE_CHANGE }
    public struct NETDEV_VIDEO_CHL_DETAIL_INFO_S { public int dwChannelID; public int bPtzSupported; public int enStatus; public int dwStreamNum; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szChnName; }
    public struct NETDEV_ALARM_INPUT_INFO_S { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szName; }
    public struct NETDEV_ALARM_INPUT_LIST_S { public int dwSize; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NETDEV_ALARM_INPUT_INFO_S[] astAlarmInputInfo; }
    public struct NETDEV_ALARM_OUTPUT_INFO_S { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szName; public int enDefaultStatus; }
    public struct NETDEV_ALARM_OUTPUT_LIST_S { public int dwSize; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NETDEV_ALARM_OUTPUT_INFO_S[] astAlarmOutputInfo; }
    public enum NETDEV_CONFIG_EMUN { NETDEV_GET_ALARMIN_CFG = 1, NETDEV_GET_ALARMOUT_CFG = 2 }
    public enum NETDEV_CONFIG_TYPE_E { NETDEV_CFG_TRIGGERALARMOUTCFG = 3 }
    /// <summary>0: the relay is closed (active), 1: it is open (at rest).</summary>
    public enum NETDEV_RELAYOUTPUT_STATE_E { NETDEV_RELAYOUTPUT_STATE_CLOSE = 0, NETDEV_RELAYOUTPUT_STATE_OPEN = 1 }
    public struct NETDEV_TRIGGER_ALARM_OUTPUT_S { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szName; public NETDEV_RELAYOUTPUT_STATE_E enOutputState; }
    public struct NETDEV_FILECOND_S { public long tBeginTime, tEndTime; public int dwFileType, dwChannelID, dwStreamType; }
    public struct NETDEV_FINDDATA_S { public long tBeginTime, tEndTime; public byte byFileType; }
    public enum NETDEV_PTZ_E { NETDEV_PTZ_STOP, NETDEV_PTZ_LEFT, NETDEV_PTZ_RIGHT, NETDEV_PTZ_UP, NETDEV_PTZ_DOWN, NETDEV_PTZ_ZOOMIN, NETDEV_PTZ_ZOOMOUT, NETDEV_PTZ_FOCUSNEAR, NETDEV_PTZ_FOCUSFAR, NETDEV_PTZ_IRISOPEN, NETDEV_PTZ_IRISCLOSE }
    public enum NETDEV_PTZ_PRESETCMD_E { NETDEV_PTZ_GOTO_PRESET = 1 }
    // Named only by GeneralDef/VmsDevice.cs.
    public struct NETDEV_DEV_CHN_ENCODE_INFO_S { }
    public struct NETDEV_CRUISE_LIST_S { }
    public struct NETDEV_DEV_BASIC_INFO_S { }
    public struct NETDEV_ORG_INFO_S { }
    public struct NETDEV_TIME_CFG_S { }

    public static class NETDEVSDK
    {
        public delegate void NETDEV_DISCOVERY_CALLBACK_PF(IntPtr pstDevInfo, IntPtr lpUserData);
        public delegate void NETDEV_AlarmMessCallBack_PF_V30(IntPtr lpUserID, ref NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData);
        public delegate void NETDEV_AlarmMessCallBack_PF(IntPtr lpUserID, int dwChannelID, NETDEV_ALARM_INFO_S stAlarmInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData);
        public delegate void NETDEV_ExceptionCallBack_PF(IntPtr lpUserID, int dwType, IntPtr lpExpHandle, IntPtr lpUserData);
        public delegate void NETDEV_FaceSnapshotCallBack_PF(IntPtr lpUserID, ref NETDEV_TMS_FACE_SNAPSHOT_PIC_INFO_S pstFaceSnapShotData, IntPtr lpUserParam);
        public delegate void NETDEV_PassengerFlowStatisticCallBack_PF(IntPtr lpUserID, IntPtr pstPassengerFlowData, IntPtr lpUserData);

        public const string StandInUser = "admin", StandInPassword = "Stand1n!";
        // Error codes of this stand-in, returned by NETDEV_GetLastError.
        const int E_NOT_INIT = 101, E_BAD_LOGIN = 102, E_BAD_HANDLE = 103, E_BAD_PARAM = 104, E_NO_FILE = 105, E_NOT_SUPPORTED = 106;
        const int AlarmMotion = 1;

        static readonly object sync = new object();
        static bool initialized;
        static int lastError, nextHandle = 1000;
        static readonly HashSet<IntPtr> logins = new HashSet<IntPtr>();
        static readonly Dictionary<IntPtr, int> talks = new Dictionary<IntPtr, int>();
        static readonly Dictionary<IntPtr, Queue<NETDEV_FINDDATA_S>> finds = new Dictionary<IntPtr, Queue<NETDEV_FINDDATA_S>>();
        static readonly Dictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30> alarmCallbacks = new Dictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30>();
        static readonly Dictionary<IntPtr, NETDEV_AlarmMessCallBack_PF> legacyAlarmCallbacks = new Dictionary<IntPtr, NETDEV_AlarmMessCallBack_PF>();
        static readonly Dictionary<IntPtr, Timer> alarmTimers = new Dictionary<IntPtr, Timer>();
        static NETDEV_ExceptionCallBack_PF exceptionCallback;

        static readonly NETDEV_VIDEO_CHL_DETAIL_INFO_S[] channels =
        {
            new NETDEV_VIDEO_CHL_DETAIL_INFO_S { dwChannelID = 1, szChnName = "Entrance", enStatus = 1, bPtzSupported = 0, dwStreamNum = 2 },
            new NETDEV_VIDEO_CHL_DETAIL_INFO_S { dwChannelID = 2, szChnName = "Yard PTZ", enStatus = 1, bPtzSupported = 1, dwStreamNum = 3 },
            new NETDEV_VIDEO_CHL_DETAIL_INFO_S { dwChannelID = 3, szChnName = "Garage", enStatus = 0, bPtzSupported = 0, dwStreamNum = 2 },
        };
        static readonly string[] inputs = { "Door contact", "Motion sensor" };
        static readonly string[] relays = { "Siren", "Gate" };
        static readonly int[] relayStates = { (int)NETDEV_RELAYOUTPUT_STATE_E.NETDEV_RELAYOUTPUT_STATE_OPEN, (int)NETDEV_RELAYOUTPUT_STATE_E.NETDEV_RELAYOUTPUT_STATE_OPEN };
        static readonly int[] ptzPositions = new int[channels.Length + 1];

        static int Fail(int error) { lastError = error; return 0; }
        static IntPtr FailHandle(int error) { lastError = error; return IntPtr.Zero; }
        static IntPtr NewHandle() => new IntPtr(Interlocked.Increment(ref nextHandle));
        static bool LoggedIn(IntPtr h) { lock (sync) return initialized && logins.Contains(h); }
        static bool ChannelExists(int ch) => ch >= 1 && ch <= channels.Length;

        public static int NETDEV_GetLastError() => lastError;

        public static int NETDEV_Init() { lock (sync) initialized = true; return 1; }

        public static int NETDEV_Cleanup()
        {
            lock (sync)
            {
                foreach (var t in alarmTimers.Values) t.Dispose();
                alarmTimers.Clear(); alarmCallbacks.Clear(); legacyAlarmCallbacks.Clear();
                logins.Clear(); talks.Clear(); finds.Clear();
                initialized = false;
            }
            return 1;
        }

        public static IntPtr NETDEV_Login_V30(ref NETDEV_DEVICE_LOGIN_INFO_S pstDevLoginInfo, ref NETDEV_SELOG_INFO_S pstSELogInfo)
        {
            lock (sync)
            {
                if (!initialized) return FailHandle(E_NOT_INIT);
                if (string.IsNullOrEmpty(pstDevLoginInfo.szIPAddr) || pstDevLoginInfo.dwPort <= 0) return FailHandle(E_BAD_PARAM);
                if (pstDevLoginInfo.szUserName != StandInUser || pstDevLoginInfo.szPassword != StandInPassword) return FailHandle(E_BAD_LOGIN);
                IntPtr h = NewHandle();
                logins.Add(h);
                return h;
            }
        }

        public static int NETDEV_Logout(IntPtr lpUserID)
        {
            lock (sync)
            {
                if (!logins.Remove(lpUserID)) return Fail(E_BAD_HANDLE);
                if (alarmTimers.TryGetValue(lpUserID, out Timer t)) { t.Dispose(); alarmTimers.Remove(lpUserID); }
                alarmCallbacks.Remove(lpUserID); legacyAlarmCallbacks.Remove(lpUserID);
                return 1;
            }
        }

        public static int NETDEV_QueryVideoChlDetailList(IntPtr lpUserID, ref int pdwChlCount, IntPtr pstVideoChlList)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            if (pstVideoChlList == IntPtr.Zero || pdwChlCount < channels.Length) return Fail(E_BAD_PARAM);
            int size = Marshal.SizeOf(typeof(NETDEV_VIDEO_CHL_DETAIL_INFO_S));
            for (int i = 0; i < channels.Length; i++)
                Marshal.StructureToPtr(channels[i], new IntPtr(pstVideoChlList.ToInt64() + i * size), false);
            pdwChlCount = channels.Length;
            return 1;
        }

        public static int NETDEV_GetDevConfig(IntPtr lpUserID, int dwChannelID, int dwCommand, ref NETDEV_ALARM_INPUT_LIST_S pOutBuffer, int dwOutBufferSize, ref int pdwBytesReturned)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            if (dwCommand != (int)NETDEV_CONFIG_EMUN.NETDEV_GET_ALARMIN_CFG || pOutBuffer.astAlarmInputInfo == null) return Fail(E_BAD_PARAM);
            for (int i = 0; i < inputs.Length; i++) pOutBuffer.astAlarmInputInfo[i].szName = inputs[i];
            pOutBuffer.dwSize = inputs.Length;
            pdwBytesReturned = dwOutBufferSize;
            return 1;
        }

        /// <summary>Reports each relay's present state in enDefaultStatus.</summary>
        public static int NETDEV_GetDevConfig(IntPtr lpUserID, int dwChannelID, int dwCommand, ref NETDEV_ALARM_OUTPUT_LIST_S pOutBuffer, int dwOutBufferSize, ref int pdwBytesReturned)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            if (dwCommand != (int)NETDEV_CONFIG_EMUN.NETDEV_GET_ALARMOUT_CFG || pOutBuffer.astAlarmOutputInfo == null) return Fail(E_BAD_PARAM);
            lock (sync)
                for (int i = 0; i < relays.Length; i++)
                {
                    pOutBuffer.astAlarmOutputInfo[i].szName = relays[i];
                    pOutBuffer.astAlarmOutputInfo[i].enDefaultStatus = relayStates[i];
                }
            pOutBuffer.dwSize = relays.Length;
            pdwBytesReturned = dwOutBufferSize;
            return 1;
        }

        /// <summary>Sets the relay named in the trigger to the asked state.</summary>
        public static int NETDEV_SetDevConfig(IntPtr lpUserID, int dwChannelID, int dwCommand, ref NETDEV_TRIGGER_ALARM_OUTPUT_S pInBuffer, int dwInBufferSize)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            int relay = Array.IndexOf(relays, pInBuffer.szName);
            if (dwCommand != (int)NETDEV_CONFIG_TYPE_E.NETDEV_CFG_TRIGGERALARMOUTCFG || relay < 0) return Fail(E_BAD_PARAM);
            lock (sync) relayStates[relay] = (int)pInBuffer.enOutputState;
            return 1;
        }

        public static IntPtr NETDEV_StartVoiceCom(IntPtr lpUserID, int dwChannelID, IntPtr cbPlayDataCallBack, IntPtr lpUserData)
        {
            if (!LoggedIn(lpUserID)) return FailHandle(E_BAD_HANDLE);
            if (!ChannelExists(dwChannelID) || channels[dwChannelID - 1].enStatus != 1) return FailHandle(E_BAD_PARAM);
            IntPtr h = NewHandle();
            lock (sync) talks[h] = dwChannelID;
            return h;
        }

        public static int NETDEV_StopVoiceCom(IntPtr lpPlayHandle)
        {
            lock (sync) return talks.Remove(lpPlayHandle) ? 1 : Fail(E_BAD_HANDLE);
        }

        public static int NETDEV_PTZControl(IntPtr lpUserID, int dwChannelID, int dwPTZCommand, int dwSpeed)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            if (!ChannelExists(dwChannelID) || dwSpeed < 1 || dwSpeed > 9 || !Enum.IsDefined(typeof(NETDEV_PTZ_E), dwPTZCommand)) return Fail(E_BAD_PARAM);
            if (channels[dwChannelID - 1].bPtzSupported != 1) return Fail(E_NOT_SUPPORTED);
            return 1;
        }

        /// <summary>Moves the head to a preset; presets 1 to 16 are stored on each PTZ channel.</summary>
        public static int NETDEV_PTZPreset(IntPtr lpUserID, int dwChannelID, int dwPTZPresetCmd, int dwPresetID)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            if (!ChannelExists(dwChannelID) || dwPTZPresetCmd != (int)NETDEV_PTZ_PRESETCMD_E.NETDEV_PTZ_GOTO_PRESET || dwPresetID < 1 || dwPresetID > 16) return Fail(E_BAD_PARAM);
            if (channels[dwChannelID - 1].bPtzSupported != 1) return Fail(E_NOT_SUPPORTED);
            lock (sync) ptzPositions[dwChannelID] = dwPresetID;
            return 1;
        }

        /// <summary>
        /// Lists the clips of the channel that overlap the asked range (times in epoch seconds); file type 0 asks for all,
        /// another type for clips of that type (4: motion).
        /// </summary>
        public static IntPtr NETDEV_FindFile(IntPtr lpUserID, ref NETDEV_FILECOND_S pstFindCond)
        {
            if (!LoggedIn(lpUserID)) return FailHandle(E_BAD_HANDLE);
            if (!ChannelExists(pstFindCond.dwChannelID) || pstFindCond.tBeginTime >= pstFindCond.tEndTime) return FailHandle(E_BAD_PARAM);
            var found = new Queue<NETDEV_FINDDATA_S>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (long hour = now - now % 3600 - 24 * 3600; hour <= now; hour += 3600)
            {
                var clips = new[] {
                    new NETDEV_FINDDATA_S { tBeginTime = hour, tEndTime = hour + 1800, byFileType = 0 },
                    new NETDEV_FINDDATA_S { tBeginTime = hour + 2400, tEndTime = hour + 2520, byFileType = 4 } };
                foreach (var c in clips)
                    if (c.tBeginTime < Math.Min(pstFindCond.tEndTime, now) && c.tEndTime > pstFindCond.tBeginTime
                        && (pstFindCond.dwFileType == 0 || pstFindCond.dwFileType == c.byFileType))
                        found.Enqueue(c);
            }
            if (found.Count == 0) return FailHandle(E_NO_FILE);
            IntPtr h = NewHandle();
            lock (sync) finds[h] = found;
            return h;
        }

        /// <summary>Gives the next clip and 1, or 0 once the list is done.</summary>
        public static int NETDEV_FindNextFile(IntPtr lpFindHandle, ref NETDEV_FINDDATA_S pstFindData)
        {
            lock (sync)
            {
                if (!finds.TryGetValue(lpFindHandle, out var queue)) return Fail(E_BAD_HANDLE);
                if (queue.Count == 0) return Fail(E_NO_FILE);
                pstFindData = queue.Dequeue();
                return 1;
            }
        }

        /// <summary>Closes the search handle: 1, or 0 for a handle that is not open.</summary>
        public static int NETDEV_FindClose(IntPtr lpFindHandle)
        {
            lock (sync) return finds.Remove(lpFindHandle) ? 1 : Fail(E_BAD_HANDLE);
        }

        /// <summary>Keeps the callback for the login and starts its simulated motion alarms.</summary>
        public static int NETDEV_SetAlarmCallBack_V30(IntPtr lpUserID, NETDEV_AlarmMessCallBack_PF_V30 cbAlarmMessCallBack, IntPtr lpUserData)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            lock (sync)
            {
                alarmCallbacks[lpUserID] = cbAlarmMessCallBack;
                if (!alarmTimers.ContainsKey(lpUserID))
                {
                    int count = 0;
                    alarmTimers[lpUserID] = new Timer(_ => RaiseMotion(lpUserID, lpUserData, count++), null, 1000, 10000);
                }
            }
            return 1;
        }

        public static int NETDEV_SetAlarmCallBack(IntPtr lpUserID, NETDEV_AlarmMessCallBack_PF cbAlarmMessCallBack, IntPtr lpUserData)
        {
            if (!LoggedIn(lpUserID)) return Fail(E_BAD_HANDLE);
            lock (sync) legacyAlarmCallbacks[lpUserID] = cbAlarmMessCallBack;
            return 1;
        }

        public static int NETDEV_SetExceptionCallBack(NETDEV_ExceptionCallBack_PF cbExceptionCallBack, IntPtr lpUserData)
        {
            lock (sync) exceptionCallback = cbExceptionCallBack;
            return 1;
        }

        public static int NETDEV_SetFaceSnapshotCallBack(IntPtr lpUserID, NETDEV_FaceSnapshotCallBack_PF cbFaceSnapshotCallBack, IntPtr lpUserData)
        {
            // The simulated channels have no face detection.
            return LoggedIn(lpUserID) ? 1 : Fail(E_BAD_HANDLE);
        }

        /// <summary>Motion on the online channels in turn, reported to the callbacks of the login.</summary>
        static void RaiseMotion(IntPtr login, IntPtr userData, int count)
        {
            NETDEV_AlarmMessCallBack_PF_V30 cb; NETDEV_AlarmMessCallBack_PF legacy;
            lock (sync)
            {
                alarmCallbacks.TryGetValue(login, out cb);
                legacyAlarmCallbacks.TryGetValue(login, out legacy);
            }
            var alarm = new NETDEV_ALARM_INFO_S { tAlarmTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), dwAlarmType = AlarmMotion, dwChannelID = 1 + count % 2 };
            var report = new NETDEV_REPORT_INFO_S { dwReportType = (int)NETDEV_ALARM_REPORT_INFO_TYPE_E.NETDEV_ALARM_REPORT_INFO_TYPE_ALARM, stAlarmInfo = alarm };
            cb?.Invoke(login, ref report, IntPtr.Zero, 0, userData);
            legacy?.Invoke(login, alarm.dwChannelID, alarm, IntPtr.Zero, 0, userData);
        }
    }
}
