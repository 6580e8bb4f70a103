namespace GeneralDef
{
    /// <summary>
    /// One video channel and the alarm inputs and outputs read for it.
    /// </summary>
    public class ChannelInfo
    {
        public NETSDKHelper.NETDEV_VIDEO_CHL_DETAIL_INFO_S m_devVideoChlInfo;
        public IOInfo m_IOInfo = new IOInfo();
    }

    public class IOInfo
    {
        public NETSDKHelper.NETDEV_ALARM_INPUT_LIST_S stInPutInfo;
        public NETSDKHelper.NETDEV_ALARM_OUTPUT_LIST_S stOutPutInfo;
    }
}
