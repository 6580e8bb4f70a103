/*
 * Declares the P/Invoke surface of the native S35 SDK: callback delegate types, the exported
 * functions, and static delegate instances handed to the SDK. Every import uses the cdecl
 * convention and loads from one relative DLL path. Honeywells35Device treats a non-zero int status
 * from its calls as failure. It frees result pointers from the sdks_ queries with sdks_free_result
 * and the snapshot buffer with S35_FreeBuffer. The static delegate fields at the end keep
 * callbacks reachable while native code holds their pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace proxyServer.Honeywells35
{
    public static class Honeywells35SDKImports
    {
        /// <summary>
        /// The first call to any import loads the DLL from this relative path; if it cannot be
        /// found, that call throws DllNotFoundException.
        /// </summary>
        private const string SDK_NAME = "./Honeywells35/sdk.dll";

        // Callback delegate types
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DisconnectCallback(uint handle, IntPtr pUser);

        /// <summary>
        /// Like DisconnectCallback, each delegate type carries Cdecl so the function pointer
        /// marshaled to native code matches the convention the SDK calls back with.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StreamCallback(uint handle, IntPtr pData, uint dataLen, IntPtr pUser);

        /// <summary>
        /// Unlike the other callbacks, this one carries a stream id and an opaque data pointer with
        /// no length. It is the type taken by both sdks_dev_live_start and sdks_dev_pb_start.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SDK_STREAM_CB(uint handle, int stream_id, IntPtr p_data, IntPtr p_obj);

        /// <summary>
        /// IntercomCallback and MicrophoneCallback share StreamCallback's shape of handle, data
        /// pointer, byte length and user pointer. They are the types taken by sdks_dev_talk_start
        /// and sdks_dev_mic_open.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void IntercomCallback(uint handle, IntPtr pData, uint dataLen, IntPtr pUser);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MicrophoneCallback(uint handle, IntPtr pData, uint dataLen, IntPtr pUser);

        // Core SDK Functions
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_init")]
        public static extern int sdks_dev_init(IntPtr pInitParam);

        /// <summary>
        /// Returns nothing; Honeywells35Device.Cleanup wraps it in try/catch and clears its init
        /// flag whether or not it throws.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_quit")]
        public static extern void sdks_dev_quit();

        /// <summary>
        /// Strings go out with the default ANSI marshaling. Honeywells35Device treats a return of 0
        /// as a failed connection and any other value as the handle it later passes back as uint.
        /// The shown caller sets pUser and pParam to IntPtr.Zero.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_conn_ssl")]
        public static extern uint sdks_dev_conn_ssl(string ip, ushort port, string username, string password,
            DisconnectCallback callback, IntPtr pUser, IntPtr pParam);

        /// <summary>
        /// The SDK allocates the result pointer; Honeywells35Device reads it as an ANSI string and
        /// then releases it with sdks_free_result.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_get_chn_info")]
        public static extern int sdks_dev_get_chn_info(uint handle, out IntPtr pResult);

        /// <summary>
        /// Honeywells35Device calls this with type 0 and handles the result the same way as
        /// sdks_dev_get_chn_info.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_addr_req")]
        public static extern int sdks_dev_addr_req(uint handle, int type, out IntPtr pResult);

        /// <summary>
        /// Takes the handle as IntPtr, not uint like the sdks_ functions. The ref parameters are
        /// outputs: buffer pointer, byte size, height and width. Honeywells35Device copies size
        /// bytes out and frees the buffer with S35_FreeBuffer.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "S35_GetSnapData")]
        public static extern int S35_GetSnapData(IntPtr deviceHandle, int channel, int timeout,
            int quality, ref IntPtr pBuf, ref int nSize, ref int nHeight, ref int nWidth);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "S35_GetMediaAddress")]
        public static extern int S35_GetMediaAddress(IntPtr deviceHandle, ref IntPtr pBuf);

        /// <summary>
        /// Honeywells35Device uses S35_FreeBuffer only for the S35_ snapshot buffer and
        /// sdks_free_result only for the sdks_ out results.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "S35_FreeBuffer")]
        public static extern void S35_FreeBuffer(IntPtr pBuf);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_free_result")]
        public static extern void sdks_free_result(IntPtr pResult);

        // Playback Functions
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_date_list")]
        public static extern int sdks_dev_pb_date_list(uint handle, int channel, int mode, string startDate,
            string endDate, out IntPtr pResult);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_chns_in_date")]
        public static extern int sdks_dev_pb_chns_in_date(uint handle, string date, out IntPtr pResult);

        /// <summary>
        /// The playback query imports follow the sdks_dev_get_chn_info pattern: an int status plus
        /// a native result pointer through out. Dates and times travel as ANSI strings in whatever
        /// format the SDK expects.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_get_rec_list")]
        public static extern int sdks_dev_pb_get_rec_list(uint handle, int channel, int mode, string date,
            out IntPtr pResult);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_get_rec_date_list")]
        public static extern int sdks_dev_pb_get_rec_date_list(uint handle, int channel, int mode,
            string startTime, string endTime, out IntPtr pResult);

        /// <summary>
        /// Takes the same SDK_STREAM_CB type as sdks_dev_live_start. The delegate passed must stay
        /// referenced on the managed side for as long as the SDK may call it, or the garbage
        /// collector can reclaim it and leave native code with a dangling pointer.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_start")]
        public static extern int sdks_dev_pb_start(uint handle, int channel, int streamType, string startTime,
            string endTime, SDK_STREAM_CB callback, IntPtr pUser);

        /// <summary>
        /// The stop call returns void, while pause, resume, seek and speed return an int status.
        /// All of them name the stream by handle plus streamId.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_stop")]
        public static extern void sdks_dev_pb_stop(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_pause")]
        public static extern int sdks_dev_pb_pause(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_resume")]
        public static extern int sdks_dev_pb_resume(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_seek")]
        public static extern int sdks_dev_pb_seek(uint handle, int streamId, string time);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_pb_video_speed")]
        public static extern int sdks_dev_pb_video_speed(uint handle, int streamId, int rate);

        // PTZ Functions
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_open")]
        public static extern int sdks_dev_ptz_open(uint handle);

        /// <summary>
        /// sdks_dev_ptz_open and sdks_dev_ptz_close take only the handle, while every movement and
        /// query call below also takes a channel.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_close")]
        public static extern void sdks_dev_ptz_close(uint handle);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_stop")]
        public static extern int sdks_dev_ptz_stop(uint handle, int channel);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_rotate")]
        public static extern int sdks_dev_ptz_rotate(uint handle, int channel, int flag, int speed);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_zoom")]
        public static extern int sdks_dev_ptz_zoom(uint handle, int channel, int flag, int speed);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_focus")]
        public static extern int sdks_dev_ptz_focus(uint handle, int channel, int flag);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_iris")]
        public static extern int sdks_dev_ptz_iris(uint handle, int channel, int flag);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_preset")]
        public static extern int sdks_dev_ptz_preset(uint handle, int channel, int presetId, int flag);

        /// <summary>
        /// The position comes back through an out result pointer, like the other sdks_ queries.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_get_pos")]
        public static extern int sdks_dev_ptz_get_pos(uint handle, int channel, out IntPtr pResult);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_ptz_set_speed")]
        public static extern int sdks_dev_ptz_set_speed(uint handle, int channel, int speed);

        // Streaming Functions
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_live_start")]
        public static extern int sdks_dev_live_start(uint handle, int channel, int streamType,
            SDK_STREAM_CB callback, IntPtr pUser);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_live_stop")]
        public static extern void sdks_dev_live_stop(uint handle, int streamId);

        /// <summary>
        /// The audio and metadata start functions take a streamId rather than a channel and
        /// register no callback of their own.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_audio_start")]
        public static extern int sdks_dev_audio_start(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_audio_stop")]
        public static extern void sdks_dev_audio_stop(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_metadata_start")]
        public static extern int sdks_dev_metadata_start(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_metadata_stop")]
        public static extern void sdks_dev_metadata_stop(uint handle, int streamId);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_set_iframe_video")]
        public static extern int sdks_set_iframe_video(uint handle, int streamId);

        /// <summary>
        /// Like sdks_set_iframe_video, this returns an int, whereas the live, audio and metadata
        /// stop functions return void.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_chg_stream")]
        public static extern int sdks_dev_chg_stream(uint handle, int streamId, int newStreamType);

        // Audio Functions
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_talk_start")]
        public static extern int sdks_dev_talk_start(uint handle, int channel, IntercomCallback callback, IntPtr pUser);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_talk_stop")]
        public static extern void sdks_dev_talk_stop(uint handle, int channel);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_mic_open")]
        public static extern int sdks_dev_mic_open(uint handle, int channel, MicrophoneCallback callback,
            IntPtr pUser);

        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_mic_close")]
        public static extern void sdks_dev_mic_close(uint handle, int channel);

        /// <summary>
        /// The byte array is marshaled as a pointer to its elements for the call. dataLen is passed
        /// separately, so it must not exceed data.Length.
        /// </summary>
        [DllImport(SDK_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sdks_dev_mic_send_data")]
        public static extern int sdks_dev_mic_send_data(uint handle, int channel, byte[] data, int dataLen);

        // Static callback methods with the exact signatures required by the DLL
        private static void OnDisconnect(uint handle, IntPtr pUser)
        {
            // Only logs and ignores pUser; it runs on whichever thread the SDK calls back from.
            Logger.Log($"Device disconnected: {handle}", LogType.Default);
        }

        private static void OnStreamData(uint handle, IntPtr pData, uint dataLen, IntPtr pUser)
        {
            // Logs the length only; pData is not read here, and the bytes behind it are not
            // copied.
            Logger.Log($"SDK OnStreamData called - Handle: {handle}, DataLen: {dataLen}", LogType.Default);
        }

        private static void OnIntercomData(uint handle, IntPtr pData, uint dataLen, IntPtr pUser)
        {
        }

        private static void OnMicrophoneData(uint handle, IntPtr pData, uint dataLen, IntPtr pUser)
        {
        }

        // Create static delegate references that persist for the lifetime of the application
        public static readonly DisconnectCallback disconnCallback = OnDisconnect;
        /// <summary>
        /// Each static readonly field holds one delegate instance, so the function pointer given to
        /// native code stays valid. Passing a method group inline would create a temporary delegate
        /// that the garbage collector could reclaim while the SDK still holds its pointer.
        /// </summary>
        public static readonly StreamCallback streamCallback = OnStreamData;
        public static readonly IntercomCallback intercomCallback = OnIntercomData;
        public static readonly MicrophoneCallback microphoneCallback = OnMicrophoneData;
    }
}
