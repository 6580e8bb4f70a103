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
        JPEG = 1
    }
}
