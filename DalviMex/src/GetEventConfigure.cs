/*
 * Describes one device event by serial, times, type and description, all as strings, once with
 * properties and once with public fields.
 */
namespace DalviMex
{
    public class EventData
    {
        public string deviceSerial { get; set; }
        public string dateTime { get; set; }
        public string triggerTime { get; set; }
        public string eventType { get; set; }
        public string eventDescription { get; set; }
    }

    public class EventDataDetail
    {
        public string deviceSerial;
        public string dateTime;
        public string triggerTime;
        public string eventType;
        public string eventDescription;
        /// <summary>
        /// Starts as an empty string, so the detail is not null unless someone assigns null.
        /// </summary>
        public string dataDetail = string.Empty;
    }

}
