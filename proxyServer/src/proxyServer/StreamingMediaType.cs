namespace proxyServer
{
    /// <summary>
    /// Media type for streaming responses.
    /// </summary>
    public enum StreamingMediaType
    {
        /// <summary>Undecoded / raw access units</summary>
        RAW = 0,
        /// <summary>JPEG (supported profiles)</summary>
        JPEG = 1,
        MJPEG = 2,
        MJPG = MJPEG,
        H264 = 3,
        VideoAudio = 4
    }
}
