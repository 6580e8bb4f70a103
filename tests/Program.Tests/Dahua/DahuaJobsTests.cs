using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using Xunit;

namespace Program.Tests.Dahua
{
    /// <summary>The type=dahua jobs through the running proxyServer, against the NetSDKCS stand-in's recorder (admin / admin123 at 127.0.0.1:37777).</summary>
    public class DahuaJobsTests : IDisposable
    {
        const string Login = "/connect?identifier=d1&type=dahua&ipaddress=127.0.0.1&sdkport=37777&userName=admin&password=";
        readonly ProxyServerProcess server = new ProxyServerProcess();

        public void Dispose() => server.Dispose();

        JObject Connect() => server.Get(Login + "admin123");

        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Bytes read from the TCP port until at least min arrived or the timeout passed.</summary>
        static byte[] Read(TcpClient client, int min, int timeoutMs)
        {
            var stream = client.GetStream();
            var data = new MemoryStream();
            var buf = new byte[4096];
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (data.Length < min && DateTime.UtcNow < deadline)
            {
                if (client.Available == 0) { Thread.Sleep(20); continue; }
                data.Write(buf, 0, stream.Read(buf, 0, buf.Length));
            }
            return data.ToArray();
        }

        static TcpClient Media(JObject reply) => new TcpClient("127.0.0.1", new Uri((string)reply["url_media"]).Port);

        static void AssertAnnexB(byte[] data)
        {
            Assert.True(data.Length >= 100, "no frames");
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, data.Take(4).ToArray());
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordWithTheLoginError()
        {
            var refused = server.Get(Login + "wrong");
            Assert.True((bool)refused["errorFlag"]);
            Assert.Equal("Connection failed:2", (string)refused["response"]);
            var reply = Connect();
            Assert.False((bool)reply["errorFlag"]);
            Assert.Equal("Device connected", (string)reply["response"]);
        }

        [Fact]
        public void HealthStatusAndVersionAnswerTheRecordersChannelsDisksAndVersion()
        {
            Connect();
            var health = server.Get("/health?identifier=d1&pullHealth=true")["Health"];
            Assert.Equal(4, (int)health["cameraCount"]);
            Assert.Equal(3, (int)health["activeCameraCount"]);
            Assert.Equal("Gate", (string)health["cameraList"][0]["name"]);
            Assert.Equal(2, (int)health["diskDetails"]["diskCount"]);
            Assert.Equal(25.0, (double)health["diskDetails"]["diskFree"]);
            var status = server.Get("/status?identifier=d1")["Device"];
            Assert.Equal(4, status.Count());
            Assert.Equal("Lobby", (string)status[1]["szDevName"]);
            var version = ProxyServerProcess.Response(server.Get("/version?identifier=d1&type=Dahua"));
            Assert.Equal("2.840.0000000.9.R", (string)version["firmwareVersion"]);
        }

        [Fact]
        public void LiveStreamSendsFramesUntilStopped()
        {
            Connect();
            var reply = server.Get("/livestream?identifier=d1&camid=1");
            using (var client = Media(reply))
            {
                AssertAnnexB(Read(client, 200, 5000));
                var stop = server.Get($"/livestream?identifier=d1&camid=1&control=false&streamingid={reply["uid"]}");
                Assert.Equal("Streaming request stopped", (string)stop["errorMessage"]);
                Read(client, int.MaxValue, 300);
                Assert.Empty(Read(client, 1, 500));
            }
        }

        [Fact]
        public void ASecondLiveStreamOfTheCameraStopsTheFirst()
        {
            Connect();
            var first = server.Get("/livestream?identifier=d1&camid=1");
            using (var client = Media(first))
            {
                AssertAnnexB(Read(client, 200, 5000));
                var second = server.Get("/livestream?identifier=d1&camid=1");
                Assert.Null(second["isExistingStream"]);
                Assert.NotEqual((string)first["uid"], (string)second["uid"]);
                Read(client, int.MaxValue, 300);
                Assert.Empty(Read(client, 1, 500));
            }
        }

        [Fact]
        public void LiveStreamsOfTwoCamerasRunAtOnce()
        {
            Connect();
            var second = server.Get("/livestream?identifier=d1&camid=2");
            var first = server.Get("/livestream?identifier=d1&camid=1");
            using (var client1 = Media(first))
            using (var client2 = Media(second))
            {
                AssertAnnexB(Read(client1, 200, 5000));
                AssertAnnexB(Read(client2, 200, 5000));
            }
        }

        [Fact]
        public void PlaybackFromAStartTimeSendsFrames()
        {
            Connect();
            var reply = server.Get($"/playback?identifier=d1&camid=1&starttime={NowMs - 3600000}");
            using (var client = Media(reply)) AssertAnnexB(Read(client, 200, 5000));
        }

        [Fact]
        public void ClipInfoListsTheSpanAndClipDownloadWritesTheClip()
        {
            var output = new BlockingCollection<string>();
            server.Process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            Connect();
            long from = NowMs - 3600000, to = NowMs - 1800000;
            var clips = JArray.Parse(server.Send("GET", $"/clipinfo?identifier=d1&camid=1&startTime={from}&endTime={to}"));
            Assert.InRange(clips.Count, 3, 4);
            Assert.All(clips, c => Assert.True((long)c["starttime"] < to && (long)c["endtime"] > from && (int)c["camid"] == 1));
            var none = server.Get($"/clipinfo?identifier=d1&camid=1&startTime={NowMs - 36000000}&endTime={NowMs - 32400000}");
            Assert.Equal("No Record file!", (string)none["errorMessage"]);

            long s = NowMs / 1000 - 600;
            var reply = server.Get($"/clipdownload?identifier=d1&cameraid=1&starttime={s}&endtime={s + 60}&eventid=dahua-test-{s}");
            Assert.Equal(0, (int)reply["errorCode"]);
            var path = (string)reply["eventID"];
            try
            {
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (output.TryTake(out var line, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)) && !line.Contains("Download End")) { }
                Assert.True(DateTime.UtcNow < deadline, "the download's end was not reported");
                Assert.Equal(60 * 32, new FileInfo(path).Length);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ClipInfoAndClipDownloadWithoutAnEndTimeAreRefused()
        {
            Connect();
            Assert.Equal("Invalid arguments", (string)server.Get($"/clipinfo?identifier=d1&camid=1&startTime={NowMs - 3600000}")["response"]);
            Assert.Equal("Invalid arguments", (string)server.Get($"/clipdownload?identifier=d1&cameraid=1&starttime={NowMs / 1000 - 600}&eventid=x")["response"]);
        }

        [Fact]
        public void SnapshotReturnsTheJpegAsBase64()
        {
            Connect();
            var image = Convert.FromBase64String((string)JArray.Parse(server.Send("GET", "/getsnapshot?identifier=d1&cameraid=1"))[0]["buffer"]);
            Assert.True(image.Length > 100);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2).ToArray());
        }

        [Fact]
        public void PtzActionsAndPresetAreAccepted()
        {
            var commands = new BlockingCollection<string>();
            server.Process.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("stand-in: ptz")) commands.Add(e.Data); };
            Connect();
            foreach (var query in new[] { "action=L", "action=L_STOP", "action=Z-", "action=Z%2B", "preset=3" })
                Assert.Equal(0, (int)server.Get($"/ptzcontrol?identifier=d1&camid=1&{query}")["errorCode"]);
            string line = "";
            while (!line.Contains("ZOOM_ADD_CONTROL stop=False") && commands.TryTake(out line, 3000)) { }
            Assert.Contains("ZOOM_ADD_CONTROL stop=False", line ?? "");
        }

        [Fact]
        public void AudioTalkStartsAndStops()
        {
            Connect();
            foreach (var state in new[] { "true", "false" })
                Assert.Equal("ok", (string)server.Get($"/audiotalk?identifier=d1&cameraNumber=1&state={state}")["message"]);
        }

        [Fact]
        public void RebootDropsTheSessionAndTheDisconnectIsPosted()
        {
            Connect();
            Assert.Equal("Reboot Successful", (string)server.Post("/reboot", new { identifier = "d1" })["response"]);
            Assert.NotNull(server.Callback.WaitFor("Device Disconnected"));
            Assert.NotNull(server.Callback.WaitFor("Device Reconnected"));
        }

        [Fact]
        public void DisconnectEndsTheSessionAndAllowsANewConnect()
        {
            Connect();
            server.Send("GET", "/disconnect?identifier=d1");
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get("/health?identifier=d1")["response"]);
            Assert.False((bool)Connect()["errorFlag"]);
        }
    }
}
