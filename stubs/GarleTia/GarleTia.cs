// Stand-in for the hikproconnect cloud SDK wrapper class GarleTia (ZaldaVo_* functions); not the vendor's code.
// One source compiled into proxyServer (namespace proxyServer.DorderixProConnect) and into DalviMex (DALVIMEX defined,
// namespace DalviMex), since the parameter structs it takes are internal to each program.
using System;
#if DALVIMEX
namespace DalviMex
#else
namespace proxyServer.DorderixProConnect
#endif
{
    internal static class GarleTia
    {
        public static bool ZaldaVo_Init(string id, string key) => false;
        public static int ZaldaVo_GetLastError() => 0;
        public static bool ZaldaVo_Fini() => true;
        public static bool ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE t, IntPtr p) => false;
        public static int ZaldaVo_StartRealPlay(string dev, int ch, ref ZaldaVo_PREVIEW_PARAM p, IntPtr u) => -1;
        public static bool ZaldaVo_StopRealPlay(int h) => false;
        public static int ZaldaVo_StartPlayBack(string dev, ref ZaldaVo_PLAYBACK_PARAM p, IntPtr u) => -1;
        public static bool ZaldaVo_StopPlayBack(int h) => false;
        public static bool ZaldaVo_PlayBackPause(int h) => false;
        public static bool ZaldaVo_PlayBackResume(int h) => false;
        public static bool ZaldaVo_SetPlayBackScale(int h, int s) => false;
        public static bool ZaldaVo_PlayBackManualSnap(int h, PICTURE_TYPE t, out IntPtr buf, ref int size) { buf = IntPtr.Zero; return false; }
        public static void ZaldaVo_FreeBuf(IntPtr p) { }
        public static int ZaldaVo_StartSearchFile(string dev, ref ZaldaVo_SEARCH_PARAM p, IntPtr u) => -1;
        public static bool ZaldaVo_StopSearchFile(int h) => false;
        public static int ZaldaVo_StartDownloadFile(string dev, ref ZaldaVo_DOWNLOAD_PARAM p, IntPtr u) => -1;
        public static int ZaldaVo_StartVoiceTalkStreamTransport(string dev, ref ZaldaVo_VOICETALK_STREAMTRANS_PARAM p, IntPtr u, ref int st) => -1;
        public static bool ZaldaVo_StopVoiceTalkStreamTransport(int h) => false;
        public static bool ZaldaVo_SendVoiceTalkStreamData(int h, byte[] d, int len) => false;
        public static int ZaldaVo_GetSDKVersion(byte[] v) => 0;
        public static bool ZaldaVo_GetLocalConfig(out IntPtr p, ZaldaVo_LOCAL_CFG_TYPE t) { p = IntPtr.Zero; return false; }
        public static bool ZaldaVo_CmdWH(string url, string method, string body, out IntPtr ret, ref int len) { ret = IntPtr.Zero; return false; }
        public static bool ZaldaVo_CmdWE(string url, string method, string body, out IntPtr ret, ref int len) { ret = IntPtr.Zero; return false; }
        public static bool ZaldaVo_StopDownloadFile(int h) => true;
        public static bool ZaldaVo_OpenPlayBackSound(int h) => true;
        public static bool ZaldaVo_ClosePlayBackSound(int h) => true;
        public static bool ZaldaVo_GetPlayBackPictureSize(int h, ref int w, ref int hh) => true;
        public static bool ZaldaVo_PlayBackZoomIn(int h, int a, IntPtr o, IntPtr i, bool e) => true;
        public static bool ZaldaVo_GetPlayCtrlSystemTime(int h, ref ZALDAVO_PLAY_SYSTEM_TIME t) => true;
    }
}
