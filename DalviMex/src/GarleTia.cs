/*
 * Declares the managed side of a native video library's interface: numeric enums for data and
 * message codes, structs whose fields are laid out in declaration order with strings stored inline
 * as fixed-size character arrays, and callback delegates that several parameter structs carry as
 * function-pointer fields. A caller fills a parameter struct, including its delegate, and hands it
 * to native code, which later calls the delegate with a handle, type codes, a data pointer, its
 * length and the user pointer. Field order, field types and every SizeConst must stay as they are,
 * because native code reads the bytes by position.
 */
using System;
using System.Windows.Forms;

using System.Runtime.InteropServices;

namespace DalviMex
{
    #region GarleTia枚举

    /// <summary>
    /// The enums and structs have no access modifier, so they are internal to the assembly, while
    /// the delegates are public. Casting an int outside 1 to 3 to this enum still succeeds and
    /// gives an unnamed value, so a switch over it needs a default branch.
    /// </summary>
    enum DataType
    {
        NET_DVR_SYSHEAD = 1,
        NET_DVR_STREAMDATA = 2,
        NET_DVR_RECV_END = 3,
    }

    /// <summary>
    /// Values are explicit and sparse, so each member keeps its number despite the gaps. A new
    /// member added without a value would take the previous member's value plus one; for example,
    /// after INS_PLAY_ARCHIVE_END (5) it would become 6.
    /// </summary>
    enum MessageType
    {
        INS_PLAY_EXCEPTION = 0,
        INS_PLAY_RECONNECT = 1,
        INS_PLAY_RECONNECT_EXCEPTION = 2,
        INS_PLAY_START = 3,
        INS_PLAY_STOP = 4,
        INS_PLAY_ARCHIVE_END = 5,

        INS_DOWNLOAD_START = 13,
        INS_DOWNLOAD_STOP = 14,
        INS_DOWNLOAD_EXCEPTION = 15,

        INS_VOICETALK_START = 16,
        INS_VOICETALK_STOP = 17,
        INS_VOICETALK_EXCEPTION = 18,

        INS_PTZ_EXCEPTION = 19,

        INS_RECORD_FILE = 20,
        INS_RECORD_SEARCH_END = 21,
        INS_RECORD_SEARCH_FAILED = 22,

        INS_DEFENSE_SUCCESS = 23,
        INS_DEFENSE_FAILED = 24,

        INS_PLAY_ARCHIVE_EXCEPTION = 28,

        INS_PTZCTRL_SUCCESS = 46,
        INS_PTZCTRL_FAILED = 47,


        INS_USER_STOP_DOWNLOAD = 108,
    }

    /// 播放时间信息 
    struct ZALDAVO_PLAY_SYSTEM_TIME
    {
        /// <summary>
        /// Each field is a 64-bit unsigned integer, so the seven numbers take 56 bytes before
        /// szRes. The native structure must use 64-bit members in the same positions, or every
        /// later field is read at the wrong offset.
        /// </summary>
        public UInt64 dwYear;        // 年份1~9999
        public UInt64 dwMon;         // 月0~11
        public UInt64 dwDay;         // 日1~31
        public UInt64 dwHour;        // 小时0~23
        public UInt64 dwMin;         // 分钟0~59
        public UInt64 dwSec;         // 秒0~59
        public UInt64 dwMs;          // 毫秒

        /// <summary>
        /// ByValTStr with SizeConst 256 embeds a 256-character buffer in the struct. A longer
        /// string is cut so that the terminator still fits, and on the way back the text ends at
        /// the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;     //预留
    }

    struct ZALDAVO_RECT
    {
        public Int32 left;             /* x1 */
        public Int32 top;              /* y1 */
        public Int32 right;            /* x2 */
        public Int32 bottom;           /* y2 */
        /// <summary>
        /// With no StructLayout attribute, the struct uses sequential layout and ANSI strings by
        /// default, so these 256 inline characters follow the four 32-bit integers directly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;                /* 预留 */
    }

    // 配置类型
    enum ZaldaVo_LOCAL_CFG_TYPE
    {
        /// <summary>
        /// Explicit numbers fix each member's value, so reordering these lines does not change what
        /// any member means.
        /// </summary>
        ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR = 0,
        ZaldaVo_LOCAL_CFG_TYPE_ARC_AUTH = 1,
        ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE = 2, //串流模式
        ZaldaVo_LOCAL_CFG_TYPE_LOG = 3,
        ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH = 4,
    }

    struct ZaldaVo_LOG_CONFIG
    {
        public Int32 iLevel;                    // 0：关闭  1：错误日志  2：默认  3：详细 4:debug
        /// <summary>
        /// 260 characters hold a path of at most 259 characters plus its terminator. A longer path
        /// is truncated when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;                        // 日志存储路径
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;                        // 预留
    }

    struct ZaldaVo_PLATFORM_ADDR
    {
        /// <summary>
        /// The address and the reserved field each take 1024 inline characters, making this one of
        /// the largest structs here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szRes;                        // 预留
    }

    struct ZaldaVo_ARC_AUTH
    {
        /// <summary>
        /// 65 characters leave room for 64 characters plus the terminating null. The same holds for
        /// the two key fields of ZaldaVo_AK_AUTH.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szARCID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szARCKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szRes;                        // 预留
    }

    struct ZaldaVo_AK_AUTH
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szAK;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string szSK;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szRes;                        // 预留
    }
    struct ZaldaVo_STREAM_MODE
    {
        public Int32 iMode;                          //0：P2P串流，1：直连  
        /// <summary>
        /// The reserved area is 128 characters here, not the 256 most other structs use, and the
        /// native layout must match that.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szRes;                     // 预留          
    }
    //用户管理
    enum ZaldaVo_USER_MRG_TYPE
    {
        /// <summary>
        /// Members run from 0 to 7 in declaration order, each with an explicit value, so inserting
        /// one between them would not shift the rest.
        /// </summary>
        ZaldaVo_USER_MRG_TYPE_ADD_ADMIN = 0,
        ZaldaVo_USER_MRG_TYPE_DEL_ADMIN = 1,
        ZaldaVo_USER_MRG_TYPE_RESET_PASSWORD = 2,
        ZaldaVo_USER_MRG_TYPE_CREAT = 3,
        ZaldaVo_USER_MRG_TYPE_MOD = 4,
        ZaldaVo_USER_MRG_TYPE_DELETE = 5,
        ZaldaVo_USER_MRG_TYPE_GET = 6,
        ZaldaVo_USER_MRG_TYPE_ERROR = 7,
    }

    struct ZaldaVo_SEARCH_PARAM
    {
        public Int32 iChannelNo;  //通道号
        /// <summary>
        /// The start and stop times are inline 24-character buffers, so the formatted time text may
        /// be at most 23 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;   //回放段起始时间
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;
        public Int32 iRecordType;    //录像类型  
        /// <summary>
        /// A delegate field is marshaled as a native function pointer. The delegate object must
        /// stay referenced in managed code for as long as native code may call it, or the garbage
        /// collector can reclaim it and leave the pointer dangling.
        /// </summary>
        public SearchFileCallBack pCallBack;   //设备searchFile返回结果的回调函数
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    struct ZaldaVo_PREVIEW_PARAM
    {
        /// <summary>
        /// IntPtr is pointer-sized, so this struct's size and the offsets of later fields differ
        /// between 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr hPlayWnd;    // 回放的窗口句柄,播放时为NULL
        public Int32 iStreamType; // 0表示主码流，1表示子码流
        /// <summary>
        /// The same lifetime rule applies: keep this delegate referenced while native code may
        /// still call it.
        /// </summary>
        public PreviewCallBack pDataCallBack;  // 码流回调函数,NULL表示不使用库显示
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;    //安全密钥
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;        //预留字段
    }

    struct ZaldaVo_PLAYBACK_PARAM
    {
        public IntPtr hPlayWnd;    // 回放的窗口句柄,下载的话设置为NULL
        public Int32 iChannelNo;
        /// <summary>
        /// The same lifetime rule applies as for the other delegate fields.
        /// </summary>
        public PlayBackCallBack pDataCallBack;  // 录像数据回调函数
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;    //安全密钥
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;  //预留字段
    }

    struct ZaldaVo_DOWNLOAD_PARAM
    {
        public Int32 iChannelNo;
        /// <summary>
        /// The same lifetime rule applies as for the other delegate fields.
        /// </summary>
        public DownloadCallBack pDataCallBack;  // 录像数据回调函数 跟下载保存文件多传一个
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string szStopTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szSafeKey;    //安全密钥
        /// <summary>
        /// As with the log path, at most 259 characters survive marshaling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szSaveFile;    //录像文件存储路径
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;
    }

    struct ZaldaVo_VOICETALK_STREAMTRANS_PARAM
    {
        public Int32 iChannelNo;  // 语音对讲的通道
        /// <summary>
        /// The same lifetime rule applies as for the other delegate fields.
        /// </summary>
        public VoiceTalkStreamTransportCallBack pCallBack;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;                /* 预留 */
    }

    struct ZaldaVo_VOICETALK_PARAM
    {
        public Int32 iChannelNo;  // 语音对讲的通道
        public VoiceTalkMsgCallBack pCallBack;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szRes;                /* 预留 */
    }


    enum PICTURE_TYPE
    {
        ZaldaVo_BMP = 0,             // BMP格式
        ZaldaVo_JPEG = 1,             // JPEG格式
    }

    #endregion

    #region GarleTia回调函数区
    /// <summary>
    /// These delegates carry no UnmanagedFunctionPointer attribute, so when marshaled they use the
    /// platform's default calling convention. AlarmDataCallBack, by contrast, states StdCall
    /// explicitly.
    /// </summary>
    public delegate void SearchFileCallBack(int iSearchHandle, int iType, IntPtr pData, int iLen, IntPtr pUser);

    public delegate void PreviewCallBack(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    public delegate void PlayBackCallBack(int iPlayBackHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    public delegate void VoiceTalkStreamTransportCallBack(int iVoiceTalkHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);

    /// <summary>
    /// Unlike the other callbacks, this one receives no data pointer or length, only the handle, a
    /// sub-type code and the user pointer.
    /// </summary>
    public delegate void VoiceTalkMsgCallBack(int iVoiceTalkHandle, int iSubType, IntPtr pUser);
    #endregion
}    
