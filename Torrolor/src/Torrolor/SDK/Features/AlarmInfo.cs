/*
 * Plain data holder for one alarm record: id, time text, channel, message, status and numeric
 * timestamp.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Torrolor.SDK.Features
{
    public class AlarmInfo
    {
        public long ID { get; set; }
        public string Time { get; set; }
        public int Channel { get; set; }
        public string Message { get; set; }
        public int Status { get; set; }
        public long TimeStamp { get; set; }
    }
}
