using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;
using Xunit;
using static Program.Tests.Honeywells35.S35Server;

namespace Program.Tests.Honeywells35
{
    /// <summary>The honeywells35 routes of the proxy server, driven against the native sdk.dll stand-in recorder.</summary>
    public class Honeywells35JobsTests
    {
        const string Window = "starttime=2024-05-01%2010:00:00&endtime=2024-05-01%2012:00:00";

        /// <summary>The options value of /playbackcontrol: a query string of its own.</summary>
        static string Options(params string[] nameValues) => "&options=" + Uri.EscapeDataString(string.Join("&",
            Enumerable.Range(0, nameValues.Length / 2).Select(i => nameValues[2 * i] + "=" + Uri.EscapeDataString(nameValues[2 * i + 1]))));

        [Fact]
        public void ConnectRefusesAWrongPasswordAndAcceptsTheRightOne()
        {
            using (var s35 = new S35Server(connect: false))
            {
                var refused = Expect("Connection failed", s35.Connect("wrong"), -1);
                Assert.True((bool)refused["errorFlag"]);
                Expect("Requested Identifier does not get connected", s35.Get("/getDeviceInfo"), -1);
                Assert.False((bool)Expect("Connected successfully", s35.Connect("s35admin"))["errorFlag"]);
            }
        }

        [Fact]
        public void HealthCapabilityStatusAndVersionAnswerForTheDevice()
        {
            using (var s35 = new S35Server())
            {
                Expect("Not Implemented", s35.Get("/health"), -1);
                Expect("Not implemented", s35.Get("/capability"), -1);
                Expect("Not implemented", s35.Get("/status"), -1);
                Assert.Equal("pong", (string)ProxyServerProcess.Response(s35.Get("/version"))["message"]);
            }
        }

        [Fact]
        public void LiveStreamSendsFramesStopsAndStartsAgain()
        {
            using (var s35 = new S35Server())
            {
                var live = s35.Get("/livestream?cameraid=1");
                Assert.Contains("S35 live ch=1", Frames((int)live["tcpPort"], "S35 live ch=1"));
                Expect("Not implemented", s35.Get("/livecontrol?streamingid=" + live["streamingid"]), -1);
                Expect("Streaming stopped successfully", s35.Get($"/livestream?cameraid=1&control=false&streamingid={live["streamingid"]}"));

                var again = s35.Get("/livestream?cameraid=1");
                Assert.Contains("S35 live ch=1", Frames((int)again["tcpPort"], "S35 live ch=1"));
            }
        }

        [Fact]
        public void PlaybackSendsRecordedFramesAndFollowsControlFlags()
        {
            using (var s35 = new S35Server())
            {
                var playback = s35.Get("/playback?cameraid=1&" + Window);
                int tcpPort = (int)playback["tcpPort"];
                Assert.Contains("time=2024-05-01 10:00:00", Frames(tcpPort, "time=2024-05-01 10:00:00"));

                string control = $"/playbackcontrol?cameraid=1&playbackid={playback["streamingid"]}&flag=";
                Expect("Playback paused successfully", s35.Get(control + 3));
                Expect("Playback resumed successfully", s35.Get(control + 4));
                Expect("Playback speed set successfully", s35.Get(control + 6 + Options("playrate", "4")));
                Expect("Playback seek successful", s35.Get(control + 5 + Options("seektime", "2024-05-01 11:10:00")));
                var frames = Frames(tcpPort, "time=2024-05-01 11:10:01");
                Assert.Contains("time=2024-05-01 11:10:00.400", frames);
                Assert.DoesNotContain("time=2024-05-01 11:10:00.100", frames);
                Expect("Playback stopped successfully", s35.Get(control + 2));

                Expect("Playback started successfully", s35.Get(control + 1 + Options("starttime", "2024-05-01 11:20:00", "endtime", "2024-05-01 12:00:00")));
                var restarted = s35.Get("/playback?cameraid=1&" + Window);
                Assert.Equal("Playback already exists", (string)restarted["response"]);
                Assert.Contains("time=2024-05-01 11:20:00", Frames((int)restarted["tcpPort"], "time=2024-05-01 11:20:00"));
            }
        }

        [Fact]
        public void ClipInfoListsTheRecordingsOfTheWindow()
        {
            using (var s35 = new S35Server())
            {
                var clips = ProxyServerProcess.Response(s35.Get("/clipinfo?cameraid=2&" + Window));
                Assert.Equal(new[] { "2024-05-01 10:15:00", "2024-05-01 11:15:00" }, clips["records"].Select(r => (string)r["start"]));
                Assert.Equal("2024-05-01 11:45:00", (string)clips["records"][1]["end"]);
                Expect("Not implemented", s35.Get("/clipdownload?cameraid=2&" + Window), -1);
            }
        }

        [Fact]
        public void PtzActionsAndPresetReachTheDome()
        {
            using (var s35 = new S35Server())
            {
                foreach (var action in new[] { "L", "UR", "Z%2B", "F-", "I%2B", "STOP" })
                    Expect("PTZ control successful", s35.Get("/ptzcontrol?camid=1&momentSpeed=0.5&action=" + action));
                Assert.NotNull(s35.DeviceLine("ptz rotate ch=1 flag=3 value=16"));
                Assert.NotNull(s35.DeviceLine("ptz stop ch=1"));
                Expect("PTZ preset control successful", s35.Get("/ptzcontrol?camid=1&preset=3"));
                Assert.NotNull(s35.DeviceLine("ptz preset ch=1 flag=16 value=3"));
                Expect("Failed to control PTZ: Failed to rotate PTZ. Error code: -1", s35.Get("/ptzcontrol?camid=2&action=L"), -1);
                Expect("Not implemented", s35.Get("/getconfig?camid=1"), -1);
            }
        }

        [Fact]
        public void SnapshotIsAJpegOfTheChannel()
        {
            using (var s35 = new S35Server())
            {
                var jpeg = Convert.FromBase64String((string)s35.Get("/getsnapshot?cameraid=2")["response"]);
                Assert.Equal(new byte[] { 0xff, 0xd8 }, jpeg.Take(2));
                Assert.Equal(new byte[] { 0xff, 0xd9 }, jpeg.Skip(jpeg.Length - 2));
                Expect("Failed to get snapshot: Failed to get snapshot data: -1", s35.Get("/getsnapshot?cameraid=3"), -1);
                Expect("Not implemented", s35.Get("/quadpicture?cameraid=1"), -1);
            }
        }

        [Fact]
        public void TalkFileAndAudioStreamReachTheSpeaker()
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var s35 = new S35Server())
                {
                    var live = s35.Get("/livestream?cameraid=1");
                    Expect("Audio announcement started successfully", s35.Get("/audiotalk?cameraid=1&state=true"));
                    File.WriteAllBytes(file, Enumerable.Repeat((byte)1, 640).ToArray());
                    Expect("Audio playback started successfully", s35.Get("/audioplay?cameraid=1&state=true&filepath=" + Uri.EscapeDataString(file)));
                    Assert.NotNull(s35.DeviceLine("speaker played 640 bytes on channel 1 (sum 640)"));

                    using (var ws = new WebSocket($"ws://127.0.0.1:{s35.Server.Port}/audioStream"))
                    {
                        ws.Connect();
                        var data = new JObject { ["identifier"] = Id, ["streamingId"] = live["streamingid"], ["sensorId"] = "1" };
                        ws.Send(new JObject { ["data"] = data, ["rawdata"] = new JArray(Enumerable.Repeat(3, 320)) }.ToString());
                        Assert.NotNull(s35.DeviceLine("speaker played 320 bytes on channel 1 (sum 960)"));
                    }
                    Expect("Audio announcement stopped successfully", s35.Get("/audiotalk?cameraid=1&state=false"));
                }
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ArmingRelayAndExecuteAnswerNotImplemented()
        {
            using (var s35 = new S35Server())
                foreach (var route in new[] { "/arming?flag=1", "/relay?relayid=1", "/execute?command=x" })
                    Expect("Not implemented", s35.Get(route), -1);
        }

        [Fact]
        public void DeviceInfoListsChannelsAndDiagnosticsCountTheDevice()
        {
            using (var s35 = new S35Server())
            {
                var info = ProxyServerProcess.Response(s35.Get("/getDeviceInfo"));
                Assert.Equal(2, (int)info["chnNum"]);
                Assert.Equal(1, (int)info["chns"][0]["ptz"]);
                var diagnostics = JObject.Parse(s35.Server.Send("GET", "/diagnostics"));
                Assert.Equal(1, (int)diagnostics["TotalDevices"]);
                Assert.Equal("honeywells35", (string)diagnostics["DeviceDetails"][Id]["DeviceType"]);
                Expect("Not implemented", s35.Get("/diagnostics"), -1);
            }
        }

        [Fact]
        public void DisconnectEndsTheSessionAndAllowsAReconnect()
        {
            using (var s35 = new S35Server())
            {
                Expect("Disconnected successfully", s35.Get("/disconnect"));
                Expect("Requested Identifier does not get connected", s35.Get("/getDeviceInfo"), -1);
                Expect("Connected successfully", s35.Connect("s35admin"));
                Assert.Equal(2, (int)ProxyServerProcess.Response(s35.Get("/getDeviceInfo"))["chnNum"]);
            }
        }

        [Fact]
        public void EachLiveAndPlaybackStreamGetsOnlyItsOwnChannel()
        {
            using (var s35 = new S35Server())
            {
                foreach (var route in new[] { "/livestream?", "/playback?" + Window + "&" })
                {
                    var ports = new[] { 1, 2 }.Select(camera => (int)s35.Get(route + "cameraid=" + camera)["tcpPort"]).ToArray();
                    var kind = route.StartsWith("/live") ? "live" : "playback";
                    for (int camera = 1; camera <= 2; camera++)
                    {
                        var frames = Frames(ports[camera - 1], null, 1500);
                        Assert.Contains($"S35 {kind} ch={camera}", frames);
                        Assert.DoesNotContain($"S35 {kind} ch={3 - camera}", frames);
                    }
                }
            }
        }
    }
}
