/*
 * Holds a response made of a DeviceCamera list plus code and msg strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace DalviMex
{
    public class DeviceCameraRootObject
    {
        public List<DeviceCamera> data { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
    }
}
