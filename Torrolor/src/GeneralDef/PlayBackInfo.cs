/*
 * Keeps one playback session's state: device handle, found playback records, the selected channel
 * and device, and a 500 ms timer.
 */
namespace GeneralDef {
    public class PlayBackInfo
    {
        public int m_nextPlayBackPanelIndex;
        /// <summary>
        /// Stays IntPtr.Zero until a handle is assigned.
        /// </summary>
        public System.IntPtr m_devHandle = System.IntPtr.Zero;
        public System.Collections.Generic.List<NETSDKHelper.NETDEV_FINDDATA_S> m_findPlayBackDataList = new System.Collections.Generic.List<NETSDKHelper.NETDEV_FINDDATA_S>();
        public int m_curSelectedChannelID = -1;
        public int m_curSelectedDeviceIndex = -1;
        /// <summary>
        /// The interval is 500 milliseconds; System.Timers.Timer does not start until enabled.
        /// </summary>
        public System.Timers.Timer m_timer = new System.Timers.Timer(500);
    }
}
