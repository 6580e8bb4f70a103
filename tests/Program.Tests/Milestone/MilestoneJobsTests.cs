using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using Xunit;
using static Program.Tests.Milestone.MilestoneClient;

namespace Program.Tests.Milestone
{
    /// <summary>The milestonenvr jobs, through the running proxy server against the VideoOS stand-in's site.</summary>
    public class MilestoneJobsTests : IDisposable
    {
        readonly ProxyServerProcess server = new ProxyServerProcess();

        public void Dispose() => server.Dispose();

        JObject Connect(string identifier = "m1") => server.Get(ConnectQuery(identifier));

        [Fact]
        public void ConnectRefusesWrongPasswordAndUnknownHostAndAcceptsTheSiteByHostName()
        {
            var wrong = server.Get(ConnectQuery("m1", password: "nope"));
            Assert.Equal("true", (string)wrong["error"]);
            Assert.Contains("Invalid credentials", (string)wrong["message"]);
            var unknown = server.Get(ConnectQuery("m1", host: "camhost.example"));
            Assert.Contains("Server not found", (string)unknown["message"]);
            var reply = Connect();
            Assert.Equal("false", (string)reply["error"]);
            Assert.Equal("Device connected", (string)reply["message"]);
        }

        [Fact]
        public void LiveStreamDeliversFramesAtTheAskedSizeChangesAndStops()
        {
            Connect();
            using (var frames = StartLive(server, "m1", PtzCamera, out var sid))
            {
                var first = frames.Next();
                Assert.Equal(0, first.Mode);
                Assert.Equal(320, (int)first.Diagnosis["Width"]);
                Assert.Equal("live", first["mode"]);
                Assert.Equal(PtzCamera, first["camera"]);

                var change = server.Get($"/livestream?identifier=m1&camid={PtzCamera}&streamingid={sid}&width=160&height=90&fps=5");
                Assert.Equal(sid, (string)change["streamingid"]);
                Assert.NotNull(frames.Next(f => (int)f.Diagnosis["Width"] == 160 && (int)f.Diagnosis["FPS"] == 5));

                Assert.Contains("stopped", (string)server.Get($"/livestream?identifier=m1&camid={PtzCamera}&streamingid={sid}&control=false")["errorMessage"]);
                Assert.True(frames.Quiet(1500));
            }
        }

        [Fact]
        public void ControlsPausesPlaysAndChangesTheProfileOfALiveStream()
        {
            Connect();
            using (var frames = StartLive(server, "m1", PtzCamera, out var sid))
            using (var controls = new ControlsClient(server.Port))
            {
                JObject Command(string command, string profile = null) =>
                    controls.Send(new JObject { ["command"] = command, ["identifier"] = "m1", ["streamingid"] = sid, ["camid"] = PtzCamera, ["profile"] = profile });
                var before = frames.Next();
                Assert.True((bool)Command("LIVE_PAUSE")["responseData"]);
                Assert.True(frames.Quiet(1500));
                Assert.Equal("LIVE_PLAY", (string)Command("LIVE_PLAY")["response"]["command"]);
                Assert.NotNull(frames.Next());

                Assert.Contains("Profile change applied for Live", (string)Command("LIVE_PROFILE_CHANGE", "95")["responseData"]);
                Assert.NotNull(frames.Next(f => f.Length < before.Length / 2));
                Assert.Equal("Command not supported.", (string)Command("LIVE_ZOOM")["responseData"]);
            }
        }

        [Fact]
        public void PlaybackPlaysPausesStepsAndGoesToATimeOfTheNamedStream()
        {
            Connect();
            var start = DateTime.UtcNow.AddMinutes(-30);
            // a live stream of the same camera comes first in the port list; control must still reach the playback
            using (StartLive(server, "m1", PtzCamera, out _))
            {
                var reply = server.Get($"/playback?identifier=m1&camid={PtzCamera}&starttime={UnixMs(start)}&width=160&height=90");
                string sid = (string)reply["streamingId"];
                using (var frames = new FrameReader(server.Port, "m1", sid))
                {
                    var first = frames.Next();
                    Assert.Equal(1, first.Mode);
                    Assert.InRange(first.Time, start.AddSeconds(-9), start.AddSeconds(-7));
                    string control = $"/playbackcontrol?identifier=m1&camid={PtzCamera}&streamingid={sid}&speed=1&action=";

                    server.Get(control + "PLAYBACK_PAUSE");
                    Assert.True(frames.Quiet(1500));
                    server.Get(control + "PLAYBACK_STEP_FORWARD");
                    var step = frames.Next(timeoutMs: 3000);
                    Assert.Equal(3, step.Mode);

                    var target = start.AddHours(-1);
                    server.Get(control + "PLAYBACK_FORWARD&starttime=" + UnixMs(target));
                    Assert.NotNull(frames.Next(f => f.Mode == 1 && Math.Abs((f.Time - target).TotalSeconds) < 2));
                }
            }
        }

        [Fact]
        public void PlaybackStopsAtItsEndTime()
        {
            Connect();
            var start = DateTime.UtcNow.AddMinutes(-30);
            // the playback starts 8 seconds before starttime, so this end time gives one second of video
            var reply = server.Get($"/playback?identifier=m1&camid={PtzCamera}&starttime={UnixMs(start)}&endtime={UnixMs(start.AddSeconds(-7))}&width=160&height=90");
            string sid = (string)reply["streamingId"];
            using (var frames = new FrameReader(server.Port, "m1", sid))
            {
                Assert.NotNull(frames.Next());
                Assert.True(frames.Quiet(1500));
                // the controls still reach the playback, and a move back into its span plays again
                server.Get($"/playbackcontrol?identifier=m1&camid={PtzCamera}&streamingid={sid}&speed=1&action=PLAYBACK_FORWARD&starttime={UnixMs(start.AddSeconds(-8))}");
                Assert.NotNull(frames.Next());
            }
        }

        [Fact]
        public void AControlSentBeforeAnyPlaybackLeavesALaterPlaybackControllable()
        {
            Connect();
            server.Get($"/playbackcontrol?identifier=m1&camid={FixedCamera}&speed=1&action=PLAYBACK_PAUSE");
            var reply = server.Get($"/playback?identifier=m1&camid={PtzCamera}&starttime={UnixMs(DateTime.UtcNow.AddMinutes(-30))}&width=160&height=90");
            string sid = (string)reply["streamingId"];
            using (var frames = new FrameReader(server.Port, "m1", sid))
            {
                Assert.NotNull(frames.Next());
                string control = $"/playbackcontrol?identifier=m1&camid={PtzCamera}&streamingid={sid}&speed=1&action=";
                server.Get(control + "PLAYBACK_PAUSE");
                Assert.True(frames.Quiet(1500));
                Assert.Equal(0, (int)server.Get(control + "PLAYBACK_FORWARD")["errorCode"]);
                Assert.NotNull(frames.Next());
            }
        }

        [Fact]
        public void ClipInfoListsMotionAndContinuousClipsOfTheSpan()
        {
            Connect();
            var end = DateTime.UtcNow;
            var reply = JArray.Parse(server.Send("GET", $"/clipinfo?identifier=m1&camid=1&externalSensorId={PtzCamera}&sensorId=s1&starttime={UnixMs(end.AddMinutes(-30))}&endtime={UnixMs(end)}"));
            var events = reply.Where(c => (string)c["recordtype"] == "event").ToList();
            Assert.Equal(3, events.Count);
            Assert.All(events, c => Assert.Equal(20000, (double)c["endtime"] - (double)c["starttime"]));
            var continuous = reply.Single(c => (string)c["recordtype"] == "continuous");
            Assert.True((double)continuous["starttime"] < UnixMs(end.AddMinutes(-30)));
            Assert.Equal(PtzCamera, (string)continuous["camid"]);
        }

        [Fact]
        public void ClipInfoOfACameraNumberNotInTheSensorListAnswersInvalidCommand()
        {
            Connect();
            var end = DateTime.UtcNow;
            var reply = server.Get($"/clipinfo?identifier=m1&camid=9&starttime={UnixMs(end.AddMinutes(-30))}&endtime={UnixMs(end)}");
            Assert.Equal("Invalid Command", (string)reply["errorMessage"]);
        }

        [Fact]
        public void PtzMovesTheCameraAndRecallsPresetsAndAFixedCameraRefuses()
        {
            Connect();
            using (var frames = StartLive(server, "m1", PtzCamera, out _))
            {
                Assert.Equal("Ptz success", (string)server.Get($"/ptzcontrol?identifier=m1&camid={PtzCamera}&action=R")["message"]);
                Assert.NotNull(frames.Next(f => f["pan"] == "0.10"));
                Assert.Equal("Preset triggered", (string)server.Get($"/ptzcontrol?identifier=m1&camid={PtzCamera}&preset=2")["message"]);
                Assert.NotNull(frames.Next(f => f["preset"] == "Gate" && f["pan"] == "-0.50"));
            }
            Assert.Equal("Ptz not support", (string)server.Get($"/ptzcontrol?identifier=m1&camid={FixedCamera}&action=L")["message"]);
        }

        [Fact]
        public void GetConfigGivesPresetNamesAndSpeeds()
        {
            Connect();
            var reply = server.Get("/getconfig?identifier=m1&camid=1");
            Assert.Equal(new[] { "Home", "Gate", "Parking" }, reply["message1"].ToObject<string[]>());
            Assert.Contains("1x", reply["message2"].ToObject<string[]>());
        }

        [Fact]
        public void AudioTalkOpensAndClosesTheMicrophone()
        {
            Connect();
            Assert.Equal(0, (int)server.Get($"/audiotalk?identifier=m1&action=1&cameraNumber={PtzCamera}&timeoutSeconds=5")["response"]);
            Assert.Equal(0, (int)server.Get($"/audiotalk?identifier=m1&action=0&cameraNumber={PtzCamera}")["response"]);
        }

        [Fact]
        public void DiagnosticsIncludesTheStreamsOfTheDevice()
        {
            Connect();
            using (StartLive(server, "m1", PtzCamera, out var sid))
            {
                var stream = JObject.Parse(server.Send("GET", "/diagnostics"))["DeviceDetails"]["m1"]["CustomDiagnostics"]["$values"].Single();
                Assert.Equal(sid, (string)stream["StreamID"]);
                Assert.Equal("PTZ Camera 1", (string)stream["SensorName"]);
                Assert.Equal(320, (int)stream["Width"]);
            }
        }

        [Fact]
        public void DisconnectLogsOutAndStopsTheStreams()
        {
            Connect();
            using (var frames = StartLive(server, "m1", PtzCamera, out _))
            {
                Assert.NotNull(frames.Next());
                server.Send("GET", "/disconnect?identifier=m1");
                Assert.True(frames.Quiet(1500));
            }
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get($"/livestream?identifier=m1&camid={PtzCamera}")["response"]);
        }

        [Fact]
        public void LiveStatusIsQueuedUnderTheStreamingId()
        {
            var query = new NameValueCollection();
            foreach (var pair in ConnectQuery("status").Split('?')[1].Split('&'))
                query.Add(pair.Split('=')[0], Uri.UnescapeDataString(pair.Split('=')[1]));
            using (var device = new proxyServer.MilestoneReceiver(query))
            {
                bool connected = false;
                device.Connect(false, ref connected);
                Assert.True(connected);
                string sid = (string)JObject.Parse(device.LiveStream(new NameValueCollection { { "identifier", "status" }, { "camid", PtzCamera } }))["streamingid"];
                for (int i = 0; i < 30 && !(device.statusQueues[sid] is Queue q && q.Count > 0); i++) Thread.Sleep(100);
                Assert.True(device.statusQueues[sid] is Queue queue && queue.Count > 0);
                device.Disconnect(ref connected);
            }
        }
    }
}
