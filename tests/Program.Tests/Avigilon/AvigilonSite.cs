using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;

namespace Program.Tests.Avigilon
{
    /// <summary>
    /// A proxyServer process with the Avigilon stand-in's NVR connected as "av1" (sensor channels 1 and 2 are Cam1 and Cam2, events
    /// pushed to the callback listener), and what the stand-in's devices did (its journal file).
    /// </summary>
    public sealed class AvigilonSite : IDisposable
    {
        public const string Id = "av1";
        public readonly ProxyServerProcess Server = new ProxyServerProcess();

        public AvigilonSite()
        {
            var reply = Connect("avigilon");
            if ((bool)reply["errorFlag"]) throw new InvalidOperationException(reply.ToString());
        }

        public JObject Connect(string password) => Server.Get("/connect?" + Join(
            ("identifier", Id), ("type", "avigilon"), ("ipaddress", "127.0.0.1"), ("userName", "admin"), ("password", password),
            ("sensorList", "[{\"channelId\":\"1\",\"uniqueIdFromExternalSensor\":\"1001\",\"commercialName\":\"Cam1\"}," +
                           "{\"channelId\":\"2\",\"uniqueIdFromExternalSensor\":\"1002\",\"commercialName\":\"Cam2\"}]"),
            ("eventpush", Server.Callback.Url)));

        public JObject Get(string route, params (string key, string value)[] query) => Server.Get(route + "?" + Join(query.Prepend(("identifier", Id)).ToArray()));

        /// <summary>POSTs /eventSubscribe for the AlarmTriggered events of the span.</summary>
        public JObject SubscribeAlarms(bool continuous, int interval, DateTime start, DateTime end) => Server.Post("/eventSubscribe", new JObject
        {
            ["identifier"] = Id, ["continuousPolling"] = continuous, ["pollingInterval"] = interval,
            ["eventfilters"] = new JObject { ["EventTypes"] = new JArray("AlarmTriggered") },
            ["eventIntervals"] = new JObject { ["StartEpochMs"] = EpochMs(start).ToString(), ["EndEpochMs"] = EpochMs(end).ToString() }
        });

        /// <summary>A /controls microphone command for Cam1 (sensor 1) of the live stream.</summary>
        public static JObject MicCommand(string command, JObject live) =>
            new JObject { ["command"] = command, ["identifier"] = Id, ["streamingid"] = live["streamingid"], ["sensorId"] = "1" };

        static string Join(params (string key, string value)[] query) => string.Join("&", query.Select(q => q.key + "=" + Uri.EscapeDataString(q.value)));

        string JournalPath => Path.Combine(Path.GetTempPath(), "AvigilonDotNet-" + Server.Process.Id + ".log");
        public string Journal() => File.Exists(JournalPath) ? File.ReadAllText(JournalPath) : "";

        /// <summary>The bytes a stream's TCP port gives within the time, or null when nothing listens there.</summary>
        public static byte[] ReadTcp(int port, int ms = 1500)
        {
            try { return ProxyServerProcess.ReadTcp(port, ms); }
            catch (SocketException) { return null; }
        }

        public static bool Contains(byte[] data, params byte[] marker) =>
            data != null && Enumerable.Range(0, Math.Max(0, data.Length - marker.Length + 1)).Any(i => !marker.Where((b, j) => data[i + j] != b).Any());

        public static long EpochMs(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

        public void Dispose()
        {
            Server.Dispose();
            try { File.Delete(JournalPath); } catch (IOException) { }
        }
    }
}
