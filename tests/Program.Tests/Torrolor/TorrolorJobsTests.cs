using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Torrolor
{
    /// <summary>
    /// Each test starts Torrolor.exe as its start command says and drives one job over HTTP.
    /// </summary>
    public class TorrolorJobsTests
    {
        [Theory]
        [InlineData(TorrolorAgent.Password, false, "Device connected", "8000")]
        [InlineData(TorrolorAgent.Password, false, "Device connected", "40000")]
        [InlineData("wrong", true, "Connection failed. Error code", "8000")]
        public void StartupPostsConnectResult(string password, bool error, string message, string devicePort)
        {
            using (var agent = new TorrolorAgent(password, devicePort: devicePort))
            {
                var post = agent.WaitPost(p => p["connect"] != null);
                Assert.NotNull(post);
                Assert.Equal(error, (bool)post["error"]);
                Assert.StartsWith(message, (string)post["message"]);
                Assert.Equal("dev1", (string)post["DeviceID"]);
            }
        }

        [Fact]
        public void GetHealthListsChannelsInputsAndOutputs()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                var data = agent.Get("/getHealth")["data"];
                Assert.Equal(3, data["Health"]["cameraList"].Count());
                Assert.Equal(2, (int)data["Health"]["activeCameraCount"]);
                Assert.Equal(1, (int)data["Health"]["cameraList"][1]["ptzSupported"]);
                Assert.Equal(2, data["IO"]["input"].Count());
                Assert.Equal("Gate", (string)data["IO"]["output"][1]["name"]);
            }
        }

        [Fact]
        public void DeviceAudioStartsAndStops()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                Assert.Equal(0, (int)agent.Get("/deviceAudio?cameraNumber=1&action=true")["data"]["errorCode"]);
                Assert.Equal(0, (int)agent.Get("/deviceAudio?cameraNumber=1&action=false")["data"]["errorCode"]);
            }
        }

        [Fact]
        public void PtzControlMovesOnlyAPtzChannel()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                Assert.Equal(0, (int)agent.Get("/ptzcontrol?camid=2&action=L&argument=5")["data"]["errorCode"]);
                Assert.Equal(0, (int)agent.Get("/ptzcontrol?camid=2&action=preset&argument=3")["data"]["errorCode"]);
                Assert.Equal(-1, (int)agent.Get("/ptzcontrol?camid=1&action=L")["data"]["errorCode"]);
            }
        }

        [Fact]
        public void ClipInfoListGivesTheRecordingsOfTheRange()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                long end = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), start = end - 3 * 3600;
                var all = (JArray)agent.Get($"/clipInfoList?index=1&type=0&starttime={start}&endtime={end}")["data"]["data"];
                Assert.Contains(all, c => (string)c["recordtype"] == "continuous");
                Assert.All(all, c => Assert.True((long)c["endtime"] > start && (long)c["starttime"] < end));
                var events = (JArray)agent.Get($"/clipInfoList?index=1&type=1&starttime={start}&endtime={end}")["data"]["data"];
                Assert.NotEmpty(events);
                Assert.All(events, c => Assert.Equal("event", (string)c["recordtype"]));
            }
        }

        [Fact]
        public void ExecuteCommandSwitchesTheRelayWithoutAPriorHealthCall()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                const string relay = "/executeCommand?index=0&relay=1&action=";
                Assert.False((bool)agent.Get(relay + "info")["data"]["state"]);
                Assert.Equal(0, (int)agent.Get(relay + "on")["data"]["errorCode"]);
                Assert.True((bool)agent.Get(relay + "info")["data"]["state"]);
                Assert.Equal(0, (int)agent.Get(relay + "on")["data"]["errorCode"]);
                Assert.True((bool)agent.Get(relay + "info")["data"]["state"]);
                Assert.Equal(0, (int)agent.Get(relay + "off")["data"]["errorCode"]);
                Assert.False((bool)agent.Get(relay + "info")["data"]["state"]);
            }
        }

        [Fact]
        public void RequestThatFailsIsAnsweredWithAnError()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                var e = Assert.Throws<WebException>(() => agent.Send("GET", "/getHealth?index=5"));
                Assert.Equal(WebExceptionStatus.ProtocolError, e.Status);
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
                Assert.NotNull(agent.WaitPost(p => ((string)p["message"] ?? "").StartsWith("unhandled exception:")));
            }
        }

        [Fact]
        public void GetVersionGivesTheAssemblyVersion()
        {
            using (var agent = new TorrolorAgent().Connected())
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)agent.Get("/getVersion")["Version"]);
        }

        [Fact]
        public void ShutdownEndsTheProcess()
        {
            using (var agent = new TorrolorAgent().Connected())
            {
                try { agent.Send("POST", "/shutdown"); }
                catch (WebException) { } // the process ends before it answers
                Assert.True(agent.Process.WaitForExit(5000));
            }
        }

        [Fact]
        public void AlarmOfTheDeviceReachesTheCallback()
        {
            using (var agent = new TorrolorAgent(events: true))
            {
                var alarm = agent.WaitPost(p => p["isEvent"] != null);
                Assert.NotNull(alarm);
                Assert.Equal("Motion detected", (string)alarm["Event"]);
                Assert.Equal("dev1", (string)alarm["DeviceID"]);
            }
        }

        [Fact]
        public void FewerThanEightArgumentsPrintTheJsonError()
        {
            using (var agent = new TorrolorAgent(args: new[] { "dev1", "20000", "http://127.0.0.1:20001/" }))
            {
                var output = JObject.Parse(agent.Process.StandardOutput.ReadToEnd());
                Assert.True((bool)output["error"]);
                Assert.Equal("Not enough arguments", (string)output["message"]);
            }
        }
    }
}
