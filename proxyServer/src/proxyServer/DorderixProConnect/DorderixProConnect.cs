using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace proxyServer.DorderixProConnect
{
    #region Callback Delegates

    /// <summary>
    /// Alarm data callback delegate
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public delegate void AlarmDataCallBack(int nType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Media file download data callback delegate
    /// </summary>
    public delegate void DownloadCallBack(int iDownloadHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Media file playback data callback delegate
    /// </summary>
    public delegate void PlayBackCallBack(int iPlayBackHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Real-time preview data callback delegate
    /// </summary>
    public delegate void PreviewCallBack(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Remote media file search callback delegate
    /// </summary>
    public delegate void SearchFileCallBack(int iSearchHandle, int iType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Voice talk message callback delegate
    /// </summary>
    public delegate void VoiceTalkMsgCallBack(int iVoiceTalkHandle, int iSubType, IntPtr pUser);

    /// <summary>
    /// Voice talk stream data callback delegate
    /// </summary>
    public delegate void VoiceTalkStreamTransportCallBack(int iVoiceTalkHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    #endregion

    #region Data Structures

    /// <summary>
    /// Stream data type
    /// </summary>
    internal enum DataType
    {
        /// <summary>
        /// The numbers are defined by the native SDK and must not change.
        /// </summary>
        NET_DVR_SYSHEAD = 1,
        NET_DVR_STREAMDATA = 2,
        NET_DVR_RECV_END = 3
    }

    /// <summary>
    /// File position structure (unit: ms)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZALDAVO_PLAY_SYSTEM_TIME
    {
        /// <summary>
        /// Each field is declared as ulong, which is 8 bytes in managed layout; the layout must
        /// match the native struct byte for byte.
        /// </summary>
        public ulong dwYear;   // Year
        public ulong dwMon;    // Month
        public ulong dwDay;    // Day
        public ulong dwHour;   // Hour (in 24-hour format)
        public ulong dwMin;    // Minute
        public ulong dwSec;    // Second
        public ulong dwMs;     // Millisecond
        /// <summary>
        /// For ByValTStr, SizeConst counts characters including the terminator, so longer strings
        /// are truncated to SizeConst-1 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// AK authentication information structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_AK_AUTH
    {
        /// <summary>
        /// 65 characters holds 64 characters plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szAK;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szSK;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szRes;
    }

    /// <summary>
    /// ARC authentication information structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_ARC_AUTH
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szARCID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szARCKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szRes;
    }

    /// <summary>
    /// Rectangle structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZALDAVO_RECT
    {
        public int left;    // Left offset
        public int top;     // Top offset
        public int right;   // Right offset
        public int bottom;  // Bottom offset
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Log configuration structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_LOG_CONFIG
    {
        public int iLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;  // Path support UTF-8 code
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Platform network address structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_PLATFORM_ADDR
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szRes;
    }

    /// <summary>
    /// Preview parameter structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_PREVIEW_PARAM
    {
        /// <summary>
        /// Sequential layout follows declaration order, so fields must not be reordered.
        /// </summary>
        public IntPtr hPlayWnd;                     // Window handle for display
        public int iStreamType;                     // 0 - Main stream, 1 - Sub stream
        /// <summary>
        /// The delegate is marshaled as a native function pointer. Keep the delegate instance
        /// referenced for as long as native code may call it, or the garbage collector can collect
        /// it.
        /// </summary>
        public PreviewCallBack pDataCallBack;       // Callback function
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Playback parameter structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_PLAYBACK_PARAM
    {
        public IntPtr hPlayWnd;                     // Window handle for display
        public int iChannelNo;                      // Channel ID
        public PlayBackCallBack pDataCallBack;      // Callback function
        /// <summary>
        /// The fixed size is 24 characters including the terminator, so time strings must fit in 23
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;                  // Start time
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;                   // End time
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;                    // Verification Code
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Search remote media file parameter structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_SEARCH_PARAM
    {
        public int iChannelNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;
        public int iRecordType;
        /// <summary>
        /// As with other callback fields, the caller must keep this delegate alive until the search
        /// ends.
        /// </summary>
        public SearchFileCallBack pCallBack;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Remote media file download parameters structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_DOWNLOAD_PARAM
    {
        public int iChannelNo;
        public DownloadCallBack pDataCallBack;      // Callback function
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;                  // Start time
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;                   // End time
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;                    // Verification Code
        /// <summary>
        /// 260 characters is the classic Windows path length limit; longer save paths are
        /// truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szSaveFile;                   // Thedownloaded filename
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Voice talk parameter structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_VOICETALK_PARAM
    {
        public int iChannelNo;                  // Channel ID
        public VoiceTalkMsgCallBack pCallBack;  // Callback function
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Voice talk audio stream parameter structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_VOICETALK_STREAMTRANS_PARAM
    {
        public int iChannelNo;                              // Channel ID
        public VoiceTalkStreamTransportCallBack pCallBack;  // Callback function
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    /// <summary>
    /// Stream Mode structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ZaldaVo_STREAM_MODE
    {
        // Stream Mode.
        // 0-Mixed stream(Default), contains audio, video and metadata. 
        // 1-Video stream only.
        // 2-Metadata stream only..
        // 3-Audio stream only. Only preview, voice broadcast, and file playback support audio stream playing.
        public int iMode;
        /// <summary>
        /// The reserved block pads the struct to the size the native SDK expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szRes;
    }

    /// <summary>
    /// Local configuration type
    /// </summary>
    internal enum ZaldaVo_LOCAL_CFG_TYPE
    {
        /// <summary>
        /// Each config type names the struct that must be passed with it; a mismatched struct
        /// yields a wrong native layout.
        /// </summary>
        ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR = 0,  // Platform address: ZaldaVo_PLATFORM_ADDR
        ZaldaVo_LOCAL_CFG_TYPE_ARC_AUTH = 1,       // ARC authentication information: ZaldaVo_ARC_AUTH
        ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE = 2,    // Stream Mode: ZaldaVo_STREAM_MODE
        ZaldaVo_LOCAL_CFG_TYPE_LOG = 3,            // Log configuration: ZaldaVo_LOG_CONFIG
        ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH = 4         // AK authentication information: ZaldaVo_AK_AUTH
    };

    /// <summary>
    /// Types of user management operations
    /// </summary>
    internal enum ZaldaVo_USER_MRG_TYPE
    {
        ZaldaVo_USER_MRG_TYPE_ADD_ADMIN = 0,     // Adding administrator
        ZaldaVo_USER_MRG_TYPE_DEL_ADMIN = 1,     // Deleting administrator
        ZaldaVo_USER_MRG_TYPE_RESET_PASSWORD = 2,// Resetting password
        ZaldaVo_USER_MRG_TYPE_CREAT = 3,         // Creating user
        ZaldaVo_USER_MRG_TYPE_MOD = 4,           // Modifying user
        ZaldaVo_USER_MRG_TYPE_DELETE = 5,        // Deleting user
        ZaldaVo_USER_MRG_TYPE_GET = 6,           // Getting user infomation
        ZaldaVo_USER_MRG_TYPE_ERROR = 7          // Exception respond
    };

    /// <summary>
    /// PICTURE type
    /// </summary>
    internal enum PICTURE_TYPE
    {
        /// <summary>
        /// The numbers are defined by the SDK.
        /// </summary>
        ZaldaVo_BMP = 0,      // Bmp
        ZaldaVo_JPEG = 1      // JPEG
    };

    #endregion
}
