/*
 * Holds organization, device, sub-device and channel identifiers for a tree node, each starting at
 * -1.
 */
namespace GeneralDef
{
    public class TreeNodeInfo
    {
        public int dwOrgID = -1;
        public int dwDeviceIndex = -1;
        public int dwSubDeviceID = -1;
        public int dwChannelID = -1;
    }
}
