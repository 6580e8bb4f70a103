using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using Xunit;

namespace Program.Tests.Vivotek
{
    /// <summary>type=vivotekonpremise against the PlatformSDK stand-in (admin / Vivo1! at 127.0.0.1).</summary>
    public class VivotekJobsTests : IDisposable
    {
        readonly ProxyServerProcess server = new ProxyServerProcess();

        public void Dispose() => server.Dispose();

        JObject Connect(string identifier, string password = "Vivo1!", string firstSensor = "C_0001") =>
            server.Get($"/connect?type=vivotekonpremise&identifier={identifier}&ipaddress=127.0.0.1&httpport=3454&user=admin&password={WebUtility.UrlEncode(password)}" +
                       "&sensorList=" + WebUtility.UrlEncode($"[{{\"channelId\":1,\"uniqueIdFromExternalSensor\":\"{firstSensor}\"}}]"));

        [Fact]
        public void ConnectRefusesWrongPasswordAndAnIpFirstSensor()
        {
            var wrong = Connect("v1", "bad");
            Assert.True((bool)wrong["errorFlag"]);
            Assert.Contains("Login failed", (string)wrong["response"]);
            Assert.Equal("Vivotek: Connect failed try to ip camera", (string)Connect("v1", firstSensor: "IP")["response"]);
            Assert.False((bool)Connect("v1")["errorFlag"]);
        }

        [Fact]
        public void DeviceInfoListsTheCameras()
        {
            Connect("v1");
            var cameras = (JArray)ProxyServerProcess.Response(server.Get("/getDeviceInfo?identifier=v1"))["data"];
            Assert.Equal(new[] { "C_0001", "C_0002" }, cameras.Select(c => (string)c["deviceId"]));
            Assert.Equal("Entrance", (string)cameras[0]["name"]);
        }

        [Fact]
        public void PtzMovesAndStopsThePtzCameraOnly()
        {
            Connect("v1");
            foreach (var action in new[] { "L", "R", "U", "D", "STOP" })
                Assert.False((bool)server.Get($"/ptzcontrol?identifier=v1&camid=1&action={action}")["errorFlag"]);
            var fixedCamera = server.Get("/ptzcontrol?identifier=v1&camid=0&action=L");
            Assert.True((bool)fixedCamera["errorFlag"]);
        }

        [Fact]
        public void ClipInfoListsTheRecordingsOfTheSpan()
        {
            Connect("v1");
            long end = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), start = end - 3 * 3600 * 1000;
            var clips = JArray.Parse(server.Send("GET", $"/clipinfo?identifier=v1&camid=C_0001&starttime={start}&endtime={end}"));
            Assert.InRange(clips.Count, 3, 4);
            Assert.All(clips, c => Assert.InRange((double)c["starttime"], start - 1000, end));
            Assert.All(clips, c => Assert.Equal("continuous", (string)c["recordtype"]));
        }

        [Fact]
        public void DisconnectLogsOut()
        {
            Connect("v1");
            Assert.False((bool)server.Get("/disconnect?identifier=v1")["errorFlag"]);
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get("/getDeviceInfo?identifier=v1")["response"]);
        }
    }
}
