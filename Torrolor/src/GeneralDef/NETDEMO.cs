namespace GeneralDef
{
    public class NETDEMO
    {
        public enum NETDEMO_DEVICE_TYPE_E
        {
            NETDEMO_DEVICE_IPC_OR_NVR = 0,
            NETDEMO_DEVICE_VMS = 1
        }

        public struct NETDEMO_ALARM_INFO_S
        {
            public int alarmType;
            public string reportAlarm;
            public NETDEMO_ALARM_INFO_S(int type, string text) { alarmType = type; reportAlarm = text; }
        }

        /// <summary>
        /// Alarm code to text; codes missing here read "Unknown alarm".
        /// </summary>
        public static NETDEMO_ALARM_INFO_S[] gastNETDemoAlarmInfo =
        {
            new NETDEMO_ALARM_INFO_S(1, "Motion detected"),
            new NETDEMO_ALARM_INFO_S(2, "Motion cleared"),
            new NETDEMO_ALARM_INFO_S(3, "Video loss"),
            new NETDEMO_ALARM_INFO_S(4, "Video restored"),
            new NETDEMO_ALARM_INFO_S(5, "Alarm input triggered"),
            new NETDEMO_ALARM_INFO_S(6, "Alarm input cleared"),
            new NETDEMO_ALARM_INFO_S(7, "Camera tampering"),
            new NETDEMO_ALARM_INFO_S(8, "Disk error")
        };
    }

    public class NETDEMO_IMAGE_INFO_S
    {
    }

    public static class BaseDef
    {
        public const int TRUE = 1;
    }
}
