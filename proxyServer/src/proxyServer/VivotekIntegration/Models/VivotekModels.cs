namespace proxyServer.VivotekIntegration.Models
{
    /// <summary>
    /// One recorded segment; start and end times are Unix epoch milliseconds.
    /// </summary>
    public class ClipInfo
    {
        public string identifier;
        public string camid;
        public string recordtype;
        public double starttime;
        public double endtime;
    }

    /// <summary>
    /// One camera of the device list reply.
    /// </summary>
    public class CameraEntry
    {
        public int chn;
        public int status;
        public string name;
        public string deviceId;
    }
}
