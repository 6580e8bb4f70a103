/*
 * Builds a nested tree of SDK records. The device info holds the system time and its
 * organizations. Each organization holds its devices, each device holds its channels, and each
 * channel holds encode, cruise and image data.
 */
namespace GeneralDef {
    public class NETDEMO_VMS_DEV_CHANNEL_INFO_S
    {
	    public NETSDKHelper.NETDEV_DEV_CHN_ENCODE_INFO_S stChnInfo;
	    public NETSDKHelper.NETDEV_CRUISE_LIST_S stCruiseList;
	    public NETDEMO_IMAGE_INFO_S  m_imageInfo;
    };
    public class NETDEMO_VMS_DEV_BASIC_INFO_S
    {
        public NETSDKHelper.NETDEV_DEV_BASIC_INFO_S stDevBasicInfo;
        /// <summary>
        /// Each list starts empty rather than null, so callers can Add to it at once.
        /// </summary>
        public System.Collections.Generic.List<NETDEMO_VMS_DEV_CHANNEL_INFO_S> stChnInfoList = new System.Collections.Generic.List<NETDEMO_VMS_DEV_CHANNEL_INFO_S>();
    };
    public class NETDEMO_VMS_ORG_INFO_S
    {
        public NETSDKHelper.NETDEV_ORG_INFO_S stOrgInfo;
        public System.Collections.Generic.List<NETDEMO_VMS_DEV_BASIC_INFO_S> stVmsDevBasicInfoList = new System.Collections.Generic.List<NETDEMO_VMS_DEV_BASIC_INFO_S>();
    };
    public class NETDEMO_VMS_DEVICE_INFO_S
    {
        public NETSDKHelper.NETDEV_TIME_CFG_S stSystemTime;
        public System.Collections.Generic.List<NETDEMO_VMS_ORG_INFO_S> stOrgInfoList = new System.Collections.Generic.List<NETDEMO_VMS_ORG_INFO_S>();
    };
}
