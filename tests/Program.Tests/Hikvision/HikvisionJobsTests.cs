using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.Hikvision
{
    /// <summary>One proxy server for the class; each test connects its own identifier to the HCNetSDK stand-in's recorder.</summary>
    public sealed class RecorderServer : IDisposable
    {
        public readonly ProxyServerProcess Server = new ProxyServerProcess(60);
        public string SpeakerFile => Path.Combine(Path.GetTempPath(), $"hcnetsdk-standin-{Server.Process.Id}-speaker.raw");

        public JObject Connect(string id, string password = "Recorder1") =>
            Server.Get($"/connect?identifier={id}&type=hikvision&ipaddress=127.0.0.1&sdkport=8000&userName=admin&password={password}");

        /// <summary>The first bytes that arrive on a stream's local TCP port.</summary>
        public static byte[] Read(int port, int count = 64)
        {
            using (var client = new TcpClient("127.0.0.1", port)) return Read(client, count);
        }

        /// <summary>The next bytes that arrive on a client already connected to a stream's port.</summary>
        public static byte[] Read(TcpClient client, int count = 64)
        {
            client.ReceiveTimeout = 5000;
            var buffer = new byte[count];
            int got = 0, n;
            while (got < count && (n = client.GetStream().Read(buffer, got, count - got)) > 0) got += n;
            return buffer.Take(got).ToArray();
        }

        public static bool Refused(int port)
        {
            try { Read(port, 1); return false; } catch (SocketException) { return true; } catch (IOException) { return true; }
        }

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(SpeakerFile);
        }
    }

    public class HikvisionJobsTests : IClassFixture<RecorderServer>
    {
        static readonly byte[] StartCode = { 0, 0, 0, 1 };
        readonly RecorderServer recorder;
        ProxyServerProcess Server => recorder.Server;

        public HikvisionJobsTests(RecorderServer recorder) => this.recorder = recorder;

        static bool HasStartCode(byte[] data) =>
            Enumerable.Range(0, Math.Max(0, data.Length - 3)).Any(i => data.Skip(i).Take(4).SequenceEqual(StartCode));

        /// <summary>Start of the quarter hour two hours ago, in ms: the recorder holds 15-minute files aligned to quarter hours.</summary>
        static long QuarterHourAgo()
        {
            var t = DateTime.UtcNow.AddHours(-2);
            return new DateTimeOffset(t.Year, t.Month, t.Day, t.Hour, t.Minute / 15 * 15, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }

        [Fact]
        public void ConnectLogsInAndWrongPasswordGetsTheErrorReply()
        {
            var refused = recorder.Connect("hik-login", "wrong");
            Assert.True((bool)refused["errorFlag"]);
            Assert.Equal("User name or password error", (string)refused["response"]);
            var reply = recorder.Connect("hik-login");
            Assert.False((bool)reply["errorFlag"]);
            Assert.Equal("Device connected", (string)reply["response"]);
        }

        [Fact]
        public void LiveStreamSendsDataOnItsTcpPortUntilStopped()
        {
            recorder.Connect("hik-live");
            var reply = Server.Get("/livestream?identifier=hik-live&cameraid=0");
            int port = (int)reply["tcpPort"];
            Assert.True(HasStartCode(RecorderServer.Read(port)));
            var stop = Server.Get($"/livestream?identifier=hik-live&cameraid=0&streamingid={reply["streamingid"]}");
            Assert.False((bool)stop["errorFlag"]);
            Assert.True(RecorderServer.Refused(port));
        }

        [Fact]
        public void TwoClientsShareALiveStreamUntilTheLastOneStopsIt()
        {
            recorder.Connect("hik-share");
            var first = Server.Get("/livestream?identifier=hik-share&cameraid=1");
            var second = Server.Get("/livestream?identifier=hik-share&cameraid=1");
            Assert.Equal((string)first["streamingid"], (string)second["streamingid"]);
            int port = (int)second["tcpPort"];
            using (var viewer1 = new TcpClient("127.0.0.1", port))
            using (var viewer2 = new TcpClient("127.0.0.1", port))
            {
                Assert.False((bool)Server.Get($"/livestream?identifier=hik-share&cameraid=1&streamingid={first["streamingid"]}")["errorFlag"]);
                foreach (var viewer in new[] { viewer1, viewer2 })
                {
                    RecorderServer.Read(viewer, viewer.Available);
                    Assert.True(HasStartCode(RecorderServer.Read(viewer)));
                }
            }
            Server.Get($"/livestream?identifier=hik-share&cameraid=1&streamingid={second["streamingid"]}");
            Assert.True(RecorderServer.Refused(port));
        }

        [Fact]
        public void PlaybackSendsDataUntilPlaybackControlStopsIt()
        {
            recorder.Connect("hik-play");
            long start = QuarterHourAgo();
            var reply = Server.Get($"/playback?identifier=hik-play&cameraid=1&starttime={start}&endtime={start + 300000}");
            int port = (int)reply["tcpPort"];
            Assert.True(HasStartCode(RecorderServer.Read(port)));
            var stop = Server.Get($"/playbackcontrol?identifier=hik-play&streamid={reply["streamingid"]}&channel=1&flag=2");
            Assert.Equal("Playback stopped successfully", (string)stop["errorMessage"]);
            Assert.True(RecorderServer.Refused(port));
        }

        [Fact]
        public void ClipInfoListsTheSpansRecordingsAndClipDownloadWritesTheFile()
        {
            recorder.Connect("hik-clip");
            long start = QuarterHourAgo(), end = start + 30 * 60000;
            var clips = (JArray)ProxyServerProcess.Response(Server.Get($"/clipinfo?identifier=hik-clip&camid=1&starttime={start}&endtime={end}"));
            Assert.Equal(new[] { start, start + 15 * 60000 }, clips.Select(c => (long)c["starttime"]));
            Assert.StartsWith("rtsp://127.0.0.1:554/Streaming/tracks/1/", (string)clips[0]["playbackuri"]);

            var folder = Path.Combine(Path.GetTempPath(), "hik-clips-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            try
            {
                var reply = Server.Get($"/clipdownload?identifier=hik-clip&cameraid=0&starttime={start}&endtime={start + 60000}&eventid=ev1&path={Uri.EscapeDataString(folder)}");
                Assert.Equal(0, (int)reply["errorCode"]);
                Assert.Equal("ev1.mp4", (string)reply["path"]);
                Assert.True(HasStartCode(File.ReadAllBytes(folder + "ev1.mp4")));
                var open = Server.Get($"/clipdownload?identifier=hik-clip&cameraid=0&starttime={start}&eventid=ev2&path={Uri.EscapeDataString(folder)}");
                Assert.Equal(0, (int)open["errorCode"]);
                Assert.True(HasStartCode(File.ReadAllBytes(folder + "ev2.mp4")));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void SnapshotReturnsTheJpegAsBase64()
        {
            recorder.Connect("hik-snap");
            var image = Convert.FromBase64String((string)Server.Get("/getsnapshot?identifier=hik-snap&cameraid=1")["response"]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2));
        }

        [Fact]
        public void PtzActionsAndPresetsAnswerAndGetConfigListsThePresets()
        {
            recorder.Connect("hik-ptz");
            foreach (var query in new[] { "action=L&momentSpeed=3", "action=L_STOP", "action=Z%2B", "action=Z%2B_STOP", "preset=3" })
                Assert.False((bool)Server.Get("/ptzcontrol?identifier=hik-ptz&camid=0&" + query)["errorFlag"], query);
            Assert.Equal(39, (int)Server.Get("/ptzcontrol?identifier=hik-ptz&camid=0&preset=42")["errorCode"]);
            Assert.Equal(10, ((JArray)Server.Get("/getconfig?identifier=hik-ptz&camid=0")["message1"]).Count);
        }

        [Fact]
        public void AudioTalkTakesTheBytesOfTheAudioStreamSocket()
        {
            recorder.Connect("hik-talk");
            const string talk = "/audiotalk?identifier=hik-talk&streamingid=Live_hik-talk_1&cameraNumber=1&action=";
            Assert.Equal(0, (int)Server.Get(talk + "1")["response"]);
            var bytes = Enumerable.Range(0, 160).Select(i => (byte)(i + 7)).ToArray();
            using (var ws = new WebSocket($"ws://127.0.0.1:{Server.Port}/audioStream"))
            {
                ws.Connect();
                ws.Send(new JObject { ["rawdata"] = new JArray(bytes.Select(b => (int)b)), ["data"] = new JObject { ["identifier"] = "hik-talk", ["streamingId"] = "Live_hik-talk_1", ["sensorId"] = "mic1" } }.ToString());
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline && !(File.Exists(recorder.SpeakerFile) && File.ReadAllBytes(recorder.SpeakerFile).SequenceEqual(bytes))) Thread.Sleep(50);
            }
            Assert.Equal(bytes, File.ReadAllBytes(recorder.SpeakerFile));
            Assert.Equal(0, (int)Server.Get(talk + "0")["response"]);
        }

        [Fact]
        public void DeviceInfoListsTheChannels()
        {
            recorder.Connect("hik-info");
            var info = Server.Get("/getDeviceInfo?identifier=hik-info");
            Assert.Equal("REC-STANDIN-0001", (string)info["serialNumber"]);
            Assert.Equal(new[] { 33, 34, 35, 36 }, info["channels"].Select(c => (int)c["channelNumber"]));
        }

        [Fact]
        public void DisconnectStopsTheStreamsAndForgetsTheDevice()
        {
            recorder.Connect("hik-bye");
            int port = (int)Server.Get("/livestream?identifier=hik-bye&cameraid=2")["tcpPort"];
            Server.Send("GET", "/disconnect?identifier=hik-bye");
            Assert.True(RecorderServer.Refused(port));
            Assert.Equal("Requested Identifier does not get connected", (string)Server.Get("/getDeviceInfo?identifier=hik-bye")["response"]);
        }

        [Fact]
        public void ConnectAgainAfterDisconnectLogsIn()
        {
            recorder.Connect("hik-again");
            Server.Send("GET", "/disconnect?identifier=hik-again");
            Assert.False((bool)recorder.Connect("hik-again")["errorFlag"]);
        }
    }
}
