namespace DalviMex
{
    /// <summary>
    /// One camera channel of a device, as listed by the camera list request.
    /// </summary>
    public class DeviceCamera
    {
        public string deviceSerial { get; set; }
        public int channelNo { get; set; }
        public string channelName { get; set; }
    }
}
