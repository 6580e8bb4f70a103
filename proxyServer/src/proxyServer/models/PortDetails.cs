/*
 * Carries the settings for one streaming session: live or seek mode, camera, media type, socket
 * endpoint or TCP helper, and optional video parameters such as size, frame rate, compression and
 * key-frame-only mode. A constructor with mostly optional arguments fills them.
 */
using System;
using System.Net;

namespace proxyServer.models
{
    public class PortDetails
    {
        public bool IsLive { get; set; }
        public object JPEGSource { get; set; }
        public bool IsStreamingSocketOpen { get; set; }
        public string CamID { get; set; }
        public StreamingMediaType StreamingMediaType { get; set; }
        public IPEndPoint EndPoint { get; set; }
        public TCPHelper TCPHelper { get; set; }
        public int TCPPort { get; set; }
        public bool isFileDump { get; set; }
        public DateTime? SeekTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? FPS { get; set; }
        public int? Compression { get; set; }
        public bool? NoTransmit { get; set; }
        public bool? KeyFramesOnly { get; set; }
        public string SensorName { get; set; }
        public bool? Diagnostics { get; set; }

        /// <summary>
        /// TCPPort becomes 0 when tcpPort is null, and IsStreamingSocketOpen always starts false.
        /// EndTime is not a parameter, so it stays null until set through its property. The other
        /// nullable settings keep null when omitted.
        /// </summary>
        public PortDetails(bool isLive, object jpegSource, string camid, StreamingMediaType streamingMediaType, bool fileDump, TCPHelper _tcpHelper = null, IPEndPoint ipEndPoint = null, DateTime? seektime = null, int? tcpPort = null, int? Width = null, int? Height = null, int? FPS = null, int? Compression = null, bool? NoTransmit = null, bool? KeyFramesOnly = null, string SensorName = null, bool? diagnostics = null)
        {
            IsLive = isLive;
            JPEGSource = jpegSource;
            IsStreamingSocketOpen = false;
            CamID = camid;
            EndPoint = ipEndPoint;
            TCPHelper = _tcpHelper;
            isFileDump = fileDump;
            SeekTime = seektime;
            this.TCPPort = tcpPort == null ? 0 : (int)tcpPort;
            this.StreamingMediaType = streamingMediaType;
            this.Width = Width;
            this.Height = Height;
            this.FPS = FPS;
            this.Compression = Compression;
            this.NoTransmit = NoTransmit;
            this.KeyFramesOnly = KeyFramesOnly;
            this.SensorName = SensorName;
            this.Diagnostics = diagnostics;
        }
    }
}
