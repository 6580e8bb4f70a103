/*
 * Holds one camera's listing fields. GetCameraInfo fills them and sets serverName for each
 * recorder.
 */
using System;

namespace proxyServer.Milestone
{
    public class CameraList
    {
        public string name;
        public int enabled;
        public int channelId;
        public string sensorType;
        public Guid sensorID;
        public string serverName;
    }
}
