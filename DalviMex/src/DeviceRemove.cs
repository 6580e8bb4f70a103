/*
 * Request and response shapes for removing devices: the request carries a list of serial numbers,
 * each wrapped in its own object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalviMex
{
    public class DeviceRemoveReqList
    {
        public string deviceSerial { get; set; }
    }

    public class DeviceRemoveReqRootObject
    {
        public List<DeviceRemoveReqList> deviceList { get; set; }
    }

    /// <summary>
    /// Pairs one serial with its own subErrorCode.
    /// </summary>
    public class DeviceRemoveRspData
    {
        public string deviceSerial { get; set; }
        public int subErrorCode { get; set; }
    }

    public class DeviceRemoveRspRootObject
    {
        public string errorCode { get; set; }
        public string message { get; set; }
    }
}
