using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.DorderixProConnect
{
    /// <summary>type=hikproconnect, connected once as "hp1", through the cloud SDK, decoder and partner API stand-ins.</summary>
    public class HikProJobsTests : IClassFixture<HikProJobsTests.Connected>
    {
        public sealed class Connected : HikProServer
        {
            public Connected() { Assert.False((bool)Connect("hp1")["errorFlag"]); }
        }

        readonly HikProServer hp;
        readonly ProxyServerProcess server;

        public HikProJobsTests(Connected hp)
        {
            this.hp = hp;
            server = hp.Server;
        }

        [Fact]
        public void LiveStreamSendsDataOnItsPortAndStops()
        {
            var reply = server.Get("/livestream?identifier=hp1&cameraid=2");
            int port = (int)reply["tcpPort"];
            var text = System.Text.Encoding.GetEncoding(28591).GetString(ProxyServerProcess.ReadTcp(port, 700));
            Assert.True(text.Contains("\0\0\0\u0001A") || text.Contains("\0\0\0\u0001e"), "H.264 slices arrive");

            var stop = server.Get("/livestream?identifier=hp1&cameraid=2&control=false");
            Assert.False((bool)stop["errorFlag"]);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Dispose());
        }

        [Fact]
        public void PlaybackOfTheLastHourSendsItsHeaderAndFrames()
        {
            var now = DateTime.Now;
            var reply = server.Get($"/playback?identifier=hp1&cameraid=1&starttime={HikProServer.Ms(now.AddHours(-1))}&endtime={HikProServer.Ms(now.AddMinutes(-50))}");
            Assert.Equal(0, (int)reply["errorCode"]);
            var data = ProxyServerProcess.ReadTcp((int)reply["tcpPort"], 2500);
            Assert.StartsWith("GTSH H264 352x288 GT0000001 ch1", System.Text.Encoding.ASCII.GetString(data));
        }

        [Fact]
        public void ClipInfoListsTheSameRecordingsEachTimeAndClipDownloadWritesTheFile()
        {
            var now = DateTime.Now;
            string list = $"/clipinfo?identifier=hp1&camid=1&starttime={HikProServer.Ms(now.AddHours(-3))}&endtime={HikProServer.Ms(now)}";
            var clips = (JArray)ProxyServerProcess.Response(server.Get(list));
            Assert.NotEmpty(clips);
            Assert.All(clips, c => Assert.Equal("1", (string)c["camid"]));
            Assert.Equal(clips.Count, ((JArray)ProxyServerProcess.Response(server.Get(list))).Count);

            var reply = server.Get($"/clipdownload?identifier=hp1&cameraid=1&starttime={HikProServer.Ms(now.AddMinutes(-10))}&endtime={HikProServer.Ms(now.AddMinutes(-5))}&eventid=ev1&callBackURL={Uri.EscapeDataString(server.Callback.Url)}");
            Assert.Equal(0, (int)reply["errorCode"]);
            Assert.Contains("ev1.mp4", (string)JObject.Parse(server.Callback.WaitFor("clipURL"))["clipURL"]);
            Assert.StartsWith("GTSH H264", File.ReadAllText(Path.Combine(hp.Clips, "ev1", "ev1.mp4")));
        }

        static Bitmap Picture(JObject reply) => new Bitmap(new MemoryStream(Convert.FromBase64String((string)reply["data"])));

        [Fact]
        public void SnapshotDecodesALiveFrameAndTakesThePlaybackPictureAtATime()
        {
            using (var live = Picture(server.Get("/getsnapshot?identifier=hp1&cameraid=4")))
            {
                Assert.Equal(new Size(352, 288), live.Size);
                var c = live.GetPixel(340, 5);
                Assert.True(Math.Abs(c.R - c.B) < 20, "the decoded test pattern is grey");
            }

            var now = DateTime.Now;
            server.Get($"/playback?identifier=hp1&cameraid=3&starttime={HikProServer.Ms(now.AddHours(-2))}");
            using (var played = Picture(server.Get($"/getsnapshot?identifier=hp1&cameraid=3&time={now.AddHours(-2):s}")))
            {
                var c = played.GetPixel(340, 5);
                Assert.True(c.B > c.R + 40, "the playback picture has the recorder's blue background");
            }
        }

        [Fact]
        public void PtzMoveAndPresetReachThePartnerApi()
        {
            Assert.False((bool)server.Get("/ptzcontrol?identifier=hp1&camid=1&action=L&momentSpeed=5")["errorFlag"]);
            Assert.False((bool)server.Get("/ptzcontrol?identifier=hp1&camid=1&action=U")["errorFlag"]);
            Assert.False((bool)server.Get("/ptzcontrol?identifier=hp1&camid=1&preset=3")["errorFlag"]);
            Assert.Contains(hp.Cloud.Requests, r => r.Path.EndsWith("/ISAPI/PTZCtrl/channels/1/continuous") && r.Text == "<PTZData><pan>-50</pan><tilt>0</tilt></PTZData>");
            Assert.Contains(hp.Cloud.Requests, r => r.Path.EndsWith("/ISAPI/PTZCtrl/channels/1/continuous") && r.Text == "<PTZData><pan>0</pan><tilt>10</tilt></PTZData>");
            Assert.Contains(hp.Cloud.Requests, r => r.Path.EndsWith("/ISAPI/PTZCtrl/channels/1/presets/3/goto") && r.Text.Contains("<id>3</id>"));
        }

        [Fact]
        public void RelayOnAndOffReachThePartnerApiAndAnUnknownOutputFails()
        {
            Assert.False((bool)server.Get("/relay?identifier=hp1&relay=1&action=open")["errorFlag"]);
            Assert.False((bool)server.Get("/relay?identifier=hp1&relay=1&action=close")["errorFlag"]);
            Assert.Equal(new[] { "high", "low" }, hp.Cloud.Requests.Where(r => r.Path.EndsWith("/ISAPI/System/IO/outputs/1/trigger"))
                .Select(r => XmlText(r.Text)).ToArray());
            Assert.True((bool)server.Get("/relay?identifier=hp1&relay=9&action=open")["errorFlag"]);
        }

        static string XmlText(string xml) => System.Xml.Linq.XElement.Parse(xml).Value;

        [Fact]
        public void AudioTalkSendsTheStreamedBytesToTheVoiceTalkStream()
        {
            Assert.Equal(0, (int)server.Get("/audiotalk?identifier=hp1&action=1&streamingid=Live_hp1_1")["response"]);
            using (var ws = new WebSocket($"ws://127.0.0.1:{server.Port}/audioStream"))
            {
                ws.Connect();
                var audio = new JArray(Enumerable.Range(0, 640).Select(i => (byte)(i % 256)));
                ws.Send(new JObject { ["rawdata"] = audio, ["data"] = new JObject { ["identifier"] = "hp1", ["streamingId"] = "Live_hp1_1", ["sensorId"] = "1" } }.ToString());
                Thread.Sleep(800);
            }
            Assert.Equal(0, (int)server.Get("/audiotalk?identifier=hp1&action=0&streamingid=Live_hp1_1")["response"]);
            Assert.Contains("640 bytes received", hp.SdkLog());
        }

        [Fact]
        public void GetDeviceInfoNamesTheSerial()
        {
            var info = JObject.Parse(server.Send("GET", "/getDeviceInfo?identifier=hp1"));
            Assert.Equal("GT0000001", (string)info["serialNumber"]);
        }
    }
}
