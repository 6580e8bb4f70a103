using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.Avigilon
{
    /// <summary>The Avigilon jobs through the running proxyServer, against the stand-in's NVR connected once for the class.</summary>
    public class AvigilonJobsTests : IClassFixture<AvigilonSite>
    {
        static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF }, H264Sps = { 0, 0, 0, 1, 0x67 };
        readonly AvigilonSite site;

        public AvigilonJobsTests(AvigilonSite site) { this.site = site; }

        [Fact]
        public void LiveStreamSendsFramesOnItsTcpPortUntilStopped()
        {
            var jpeg = site.Get("/livestream", ("camid", "1"));
            var h264 = site.Get("/livestream", ("camid", "2"));
            Assert.True(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)jpeg["tcpPort"]), Jpeg));
            Assert.True(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)h264["tcpPort"]), H264Sps));

            var stop = site.Get("/livestream", ("camid", "1"), ("control", "false"), ("streamingid", (string)jpeg["streamingid"]));
            Assert.False((bool)stop["errorFlag"]);
            Assert.False(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)jpeg["tcpPort"], 500), Jpeg));
        }

        [Fact]
        public void ClipInfoListsTheMotionClipsOfTheSpan()
        {
            // Clip search looks up channel camid - 1: camid 2 is Cam1, with motion at every full 10 minutes for 30 s.
            var start = DateTime.UtcNow.AddHours(-24);
            var reply = site.Get("/clipinfo", ("camid", "2"), ("starttime", AvigilonSite.EpochMs(start).ToString()), ("endtime", AvigilonSite.EpochMs(start.AddHours(24)).ToString()));
            var clips = (JArray)ProxyServerProcess.Response(reply);
            Assert.InRange(clips.Count, 143, 144);
            Assert.All(clips, c => Assert.Equal(30000, (long)c["endtime"] - (long)c["starttime"]));
            Assert.All(clips, c => Assert.Equal(0, (long)c["starttime"] % 600000));
        }

        [Fact]
        public void PtzControlMovesZoomsStopsAndGoesToPresetsAndRectangles()
        {
            foreach (var action in new[] { "L", "R", "U", "D", "Z+", "Z-", "L_STOP", "D_STOP", "Z+_STOP" })
                Assert.False((bool)site.Get("/ptzcontrol", ("camid", "1"), ("action", action), ("momentSpeed", "5"))["errorFlag"], action);
            Assert.False((bool)site.Get("/ptzcontrol", ("camid", "1"), ("preset", "2"))["errorFlag"]);
            foreach (var action in new[] { "RECTANGLE", "CENTER" })
                Assert.False((bool)site.Get("/ptzcontrol", ("camid", "1"), ("action", action),
                    ("rectanglePTZ", "{\"RefWidth\":640,\"RefHeight\":480,\"Left\":160,\"Top\":120,\"Right\":480,\"Bottom\":360}"))["errorFlag"], action);

            var moves = site.Journal().Split('\n').Where(l => l.Contains("MovePanTilt")).Select(l => l.Split(' ')[4]).ToArray();
            Assert.Equal(new[] { "eLeft", "eRight", "eUp", "eDown" }, moves);
            Assert.Contains("Preset eGoto 2", site.Journal());
            Assert.Contains("PtzRelativeFov 0.25 0.25 0.5 0.5", site.Journal());
        }

        [Fact]
        public void SnapshotLiveAndAtATimeIsABase64Jpeg()
        {
            var live = site.Get("/getsnapshot", ("cameraid", "1"), ("uniqueIdFromExternalSensor", "1001"));
            var past = site.Get("/getsnapshot", ("cameraid", "2"), ("uniqueIdFromExternalSensor", "1002"),
                ("time", AvigilonSite.EpochMs(DateTime.UtcNow.AddMinutes(-10)).ToString()));
            foreach (var reply in new[] { live, past })
                Assert.Equal(Jpeg, Convert.FromBase64String((string)reply["response"]).Take(3));
        }

        [Fact]
        public void AudioTalkAndMicrophoneOpenAndAudioBytesReachTheSpeaker()
        {
            Assert.False((bool)site.Get("/audiotalk", ("cameraNumber", "1"), ("action", "1"), ("isCloudOnly", "false"))["errorFlag"]);
            Assert.False((bool)site.Get("/audiotalk", ("cameraNumber", "1"), ("action", "1"), ("isCloudOnly", "true"))["errorFlag"]);

            using (var ws = new WebSocket($"ws://127.0.0.1:{site.Server.Port}/audioStream"))
            {
                ws.Connect();
                ws.Send(new JObject { ["rawdata"] = new JArray(Enumerable.Range(0, 320).Select(i => i % 256)),
                    ["data"] = new JObject { ["identifier"] = AvigilonSite.Id, ["streamingId"] = "1", ["sensorId"] = "1" } }.ToString());
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline && !site.Journal().Contains("Cam1 speaker played 160 bytes")) Thread.Sleep(100);
            }
            Assert.Contains("Cam1 speaker played 160 bytes", site.Journal());
        }

        [Fact]
        public void RelayTriggersTheCamerasDigitalOutput()
        {
            var reply = site.Get("/relay", ("uniqueIdFromExternalSensor", "1001"), ("action", "on"));
            Assert.False((bool)reply["errorFlag"]);
            Assert.Contains("Cam1 Relay Trigger", site.Journal());
        }

        [Fact]
        public void DeviceInfoListsTheNvrCamerasPtzAndOutputs()
        {
            // Cam3, on device 1003, connects two seconds after the NVR is found.
            var info = site.Get("/getDeviceInfo");
            for (var deadline = DateTime.UtcNow.AddSeconds(5); (int)info["device"]["count"] < 3 && DateTime.UtcNow < deadline; info = site.Get("/getDeviceInfo")) Thread.Sleep(200);
            Assert.Equal(3, (int)info["device"]["count"]);
            Assert.Equal(new[] { "Cam1", "Cam2", "Cam3" }, info["cameras"].Select(c => (string)c["name"]));
            Assert.Equal("Cam1 PTZ", (string)info["ptz"][0]["name"]);
            Assert.Equal("Cam1 Relay", (string)info["outputs"][0]["name"]);
        }

        [Fact]
        public void ControlsMicrophoneOnAndOffAnswerAndOffStopsTheTimer()
        {
            var live = site.Get("/livestream", ("camid", "1"));
            using (var controls = new ControlsClient(site.Server.Port))
            {
                JObject Command(string command) => controls.Send(AvigilonSite.MicCommand(command, live), 3000);
                var on = Command("AUDIO_MIC_ON");
                Assert.Equal("AUDIO_MIC_ON", (string)on["response"]["command"]);
                Assert.False((bool)JObject.Parse((string)on["responseData"])["errorFlag"]);
                var off = Command("AUDIO_MIC_OFF");
                Assert.Equal("AUDIO_MIC_OFF", (string)off["response"]["command"]);
                Assert.False((bool)JObject.Parse((string)off["responseData"])["errorFlag"]);
                // The timer went with the first off, so the microphone counts as off and nothing answers.
                Assert.Null(Command("AUDIO_MIC_OFF"));
            }
            site.Get("/livestream", ("camid", "1"), ("control", "false"), ("streamingid", (string)live["streamingid"]));
        }

        [Fact]
        public void EventSubscriptionsAfterTheMicrophoneEachPostTheirAlarm()
        {
            var live = site.Get("/livestream", ("camid", "1"));
            using (var controls = new ControlsClient(site.Server.Port))
                foreach (var command in new[] { "AUDIO_MIC_ON", "AUDIO_MIC_OFF" })
                    Assert.NotNull(controls.Send(AvigilonSite.MicCommand(command, live), 3000));
            site.Get("/livestream", ("camid", "1"), ("control", "false"), ("streamingid", (string)live["streamingid"]));

            // The microphone's panel leaves no WinForms context on the server's threads to hold a later poll: each hour's window posts its alarm.
            var now = DateTime.UtcNow;
            for (var hour = 0; hour < 10; hour++)
            {
                Assert.False((bool)site.SubscribeAlarms(false, 3600, now.AddHours(-hour - 1), now.AddHours(-hour))["errorFlag"]);
                Assert.NotNull(site.Server.Callback.WaitFor("\"TimeStamp\":\"" + now.AddHours(-hour).ToString("yyyy-MM-dd'T'HH':00:00'"), 5000));
            }
        }

        [Fact]
        public void EventSubscribePushesFilteredEventsAndUnsubscribeStopsThem()
        {
            Assert.True((bool)site.Get("/eventSubscribe")["errorFlag"]);

            var now = DateTime.UtcNow;
            JObject Subscribe(bool continuous, int interval) => site.SubscribeAlarms(continuous, interval, now.AddHours(-6), now);
            // One fixed window of 6 hours is one query over more than 50 of the site's events: the six hourly alarms arrive.
            Assert.False((bool)Subscribe(false, 6 * 3600)["errorFlag"]);
            var alarms = Enumerable.Range(0, 6).Select(_ => site.Server.Callback.WaitFor("\"msgType\":\"AlarmTriggered\"")).TakeWhile(alarm => alarm != null).ToList();
            Assert.All(alarms, alarm => Assert.Contains("\"deviceId\":\"1001\"", alarm));
            Assert.Equal(6, alarms.Distinct().Count());

            Assert.False((bool)Subscribe(true, 5)["errorFlag"]);
            Assert.Equal("Event subscription stopped successfully", (string)site.Server.Post("/eventUnsubscribe", new { identifier = AvigilonSite.Id })["response"]);
            Assert.Equal("No active event subscription found", (string)site.Server.Post("/eventUnsubscribe", new { identifier = AvigilonSite.Id })["errorMessage"]);
        }

        [Fact]
        public void EventSubscribeFiltersMatchTypeAndCategoryNamesInAnyCase()
        {
            var now = DateTime.UtcNow;
            Assert.False((bool)site.Server.Post("/eventSubscribe", new JObject
            {
                ["identifier"] = AvigilonSite.Id, ["continuousPolling"] = false, ["pollingInterval"] = 3600,
                ["eventfilters"] = new JObject { ["EventTypes"] = new JArray("alarmtriggered"), ["EventCategories"] = new JArray("alarm") },
                ["eventIntervals"] = new JObject { ["StartEpochMs"] = AvigilonSite.EpochMs(now.AddHours(-13)).ToString(), ["EndEpochMs"] = AvigilonSite.EpochMs(now.AddHours(-12)).ToString() }
            })["errorFlag"]);
            Assert.NotNull(site.Server.Callback.WaitFor("\"TimeStamp\":\"" + now.AddHours(-12).ToString("yyyy-MM-dd'T'HH':00:00'"), 5000));
        }
    }
}
