/*
 * Metadata for one audio or video frame, with an unmanaged pointer to the frame bytes and their
 * length.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace proxyServer.Honeywells35.Implementations
{
    #region av_frame_data
    public struct tagAVFrameData
    {
        public int nStreamFormat;
        public int nESStreamType;
        public int nEncoderType;
        public int nCameraNo;
        public uint nSequenceId;
        public int nFrameType;

        public long nAbsoluteTimeStamp;
        public long nRelativeTimeStamp;

        /// <summary>
        /// This is a raw pointer, so the struct is only usable from unsafe code, and the bytes it
        /// points to are not managed memory.
        /// </summary>
        unsafe public char* pszData;
        public uint nDataLength;

        public int nFrameRate;
        public int nBitRate;

        // video only
        public int nImageFormatId;
        public int nImageWidth;
        public int nImageHeight;
        public int nVideoSystem;
        public uint nFrameBufLen;
        public int nStreamId;

        public int nTimezone;
        public int nDaylightSavingTime;
    };
    #endregion av_frame_data
}
