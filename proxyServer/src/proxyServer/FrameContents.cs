/*
 * Carries one received video frame between parts of the proxy: the raw bytes with their size,
 * dimensions, frame rate, sequence number and arrival time, plus optional timing, diagnosis and
 * streaming-mode data. The shorter constructor fills the core fields, and the longer one runs it
 * first and then sets the four extra properties.
 */
using System;


namespace proxyServer
{
    /*
     * @brief Structure for frame buffer. 
     */
    public class FrameContents
    {
        public byte[] pBuf;
        public string base64Image;
        public Int32 nSize;
        public Int32 nHeight;
        public Int32 nWidth;
        public Int32 nframeRate;
        public UInt32  nframeNo;
        public System.DateTime frameReceiveTime;
        /// <summary>
        /// Neither constructor sets this, so it stays 0 until a caller assigns it.
        /// </summary>
        public Int32 queueSize;

        public DateTime? FrameTime { get; set; }
        public DateTime? NextFrameTime { get; set; }
        public StreamDiagnosis Diagnosis { get; set; }
        public StreamingMode StreamingMode { get; set; }

        /// <summary>
        /// Chains through this(...) so the core fields, including the null base64Image, are set
        /// before the optional properties are assigned.
        /// </summary>
        public FrameContents(byte[] _pBuf, Int32 _nSize, Int32 _nHeight, Int32 _nWidth, Int32 _frameRate, UInt32 _frameNo, System.DateTime _frameReceiveTime,
            DateTime? _frameTime, DateTime? _nextFrameTime, StreamDiagnosis _diagnosis, StreamingMode _streamingMode)
            : this(_pBuf, _nSize, _nHeight, _nWidth, _frameRate, _frameNo, _frameReceiveTime)
        {
            this.FrameTime = _frameTime;
            this.NextFrameTime = _nextFrameTime;
            this.Diagnosis = _diagnosis;
            this.StreamingMode = _streamingMode;
        }

        public FrameContents(byte[] _pBuf, Int32 _nSize, Int32 _nHeight, Int32 _nWidth , Int32 _frameRate, UInt32 _frameNo, System.DateTime _frameReceiveTime)
        {
            this.pBuf = _pBuf;
            this.nSize = _nSize;
            this.nHeight = _nHeight;
            this.nWidth = _nWidth;
            this.nframeRate = _frameRate;
            this.nframeNo = _frameNo;
            this.frameReceiveTime = _frameReceiveTime;
            // Starts null, and nothing in this class fills it from pBuf.
            this.base64Image = null;
        }

    }

}
