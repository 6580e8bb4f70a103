/*
 * Models a device list response: errorCode and message strings, with data holding totalNum,
 * matchNum and a list of DeviceInfo entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalviMex
{
    /// <summary>
    /// One device record; category, online status and subscription are kept as raw ints, and the
    /// add time stays a string.
    /// </summary>
    public class DeviceInfo
    {
        public string deviceName { get; set; }
        public string deviceSerial { get; set; }
        public string deviceType { get; set; }
        public string deviceVersion { get; set; }
        public int mainCategory { get; set; }
        public int subCategory { get; set; }
        public int deviceOnlineStatus { get; set; }
        public int isSubscribed { get; set; }
        public string deviceAddTime { get; set; }
    }

    public class DeviceData
    {
        public int totalNum { get; set; }
        public int matchNum { get; set; }
        public List<DeviceInfo> list { get; set; }
    }

    public class DeviceRootObject
    {
        public string errorCode { get; set; }
        public string message { get; set; }
        public DeviceData data { get; set; }
    }

}
