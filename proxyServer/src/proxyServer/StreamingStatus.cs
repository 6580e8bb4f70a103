namespace proxyServer
{
    /// <summary>
    /// Common streaming status enum shared across all proxy server implementations
    /// </summary>
    public enum StreamingStatus
    {
        /// <summary>
        /// Members have no explicit values. Inserting one shifts the number of every later member,
        /// which matters if statuses are sent as integers.
        /// </summary>
        DeviceConnecting,
        DeviceConnected,
        DeviceConnectFailed,
        DeviceDisconnected,
        StreamConnecting,
        StreamConnected,
        StreamConnectionFailed,
        StreamDisconnected,
        Motion,
        Recording,
        Warning,
        Info
    }
}
