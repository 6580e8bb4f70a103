namespace GeneralDef
{
    /// <summary>
    /// One logged-in device: its address and credentials, the login handle and the channels read
    /// from it.
    /// </summary>
    public class DeviceInfo
    {
        public string m_ip;
        public int m_port;
        public string m_userName;
        public string m_password;
        public NETDEMO.NETDEMO_DEVICE_TYPE_E m_eDeviceType;
        public System.IntPtr m_lpDevHandle = System.IntPtr.Zero;
        public int m_channelNumber;
        public System.Collections.Generic.List<ChannelInfo> m_channelInfoList = new System.Collections.Generic.List<ChannelInfo>();
    }
}
