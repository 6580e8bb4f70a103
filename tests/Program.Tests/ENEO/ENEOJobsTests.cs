using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using proxyServer;
using Xunit;

namespace Program.Tests.ENEO
{
    /// <summary>The type=eneo jobs through the running server, against the recorder of the ENEO SDK stand-in.</summary>
    public class ENEOJobsTests : IDisposable
    {
        const string Connect = "/connect?identifier=rec&type=eneo&srNo=127.0.0.1&sdkport=80&user=admin&eventsubscription=true&password=";
        readonly ProxyServerProcess server = new ProxyServerProcess();

        public void Dispose() => server.Dispose();

        JObject Connected()
        {
            var reply = server.Get(Connect + "eneo-1234&eventpush=" + Uri.EscapeDataString(server.Callback.Url + "events"));
            Assert.Equal("Connected successfully", (string)reply["response"]);
            return reply;
        }

        /// <summary>Unix milliseconds of hh:10 an hour ago (local): inside one of the recorder's hh:00-hh:50 records.</summary>
        static long RecordedTime(int minute = 10)
        {
            var t = DateTime.Now.Date.AddHours(DateTime.Now.Hour - 1).AddMinutes(minute);
            return new DateTimeOffset(t).ToUnixTimeMilliseconds();
        }

        /// <summary>The first bytes sent on a stream's TCP port.</summary>
        static byte[] Frames(JObject reply, int count = 20000)
        {
            using (var client = new TcpClient("127.0.0.1", (int)reply["tcpPort"]))
            {
                client.ReceiveTimeout = 5000;
                var buffer = new byte[count];
                var stream = client.GetStream();
                for (int read = 0, n; read < count; read += n)
                    if ((n = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
                return buffer;
            }
        }

        static void AssertSps(byte[] data) => Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, data.Take(5).ToArray());

        [Fact]
        public void ConnectRefusesAWrongPasswordAndTakesTheRightOne()
        {
            var refused = server.Get(Connect + "wrong");
            Assert.True((bool)refused["errorFlag"]);
            Assert.Equal("Connection failed", (string)refused["response"]);
            Connected();
        }

        [Fact]
        public void LiveStreamSendsH264OnItsTcpPortUntilStopped()
        {
            Connected();
            var live = server.Get("/livestream?identifier=rec&cameraid=1");
            AssertSps(Frames(live));
            var stop = server.Get($"/livestream?identifier=rec&cameraid=1&control=false&streamingid={live["streamingid"]}");
            Assert.Equal("Streaming stopped successfully", (string)stop["response"]);
        }

        [Fact]
        public void PlaybackSendsFramesAndPlaybackControlStopsIt()
        {
            Connected();
            long t = RecordedTime();
            var playback = server.Get($"/playback?identifier=rec&camid=1&starttime={t}&endtime={t + 60000}");
            AssertSps(Frames(playback));
            string control = $"/playbackcontrol?identifier=rec&playbackid={playback["streamingid"]}&cameraid=1&flag=";
            Assert.Equal("Pause not implemented for ENEO playback", (string)server.Get(control + "2")["response"]);
            Assert.Equal("Playback stopped successfully", (string)server.Get(control + "0")["response"]);
            Assert.Equal("No active playback found", (string)server.Get(control + "0")["response"]);
        }

        [Fact]
        public void ClipInfoListsTheRecordsOfTheSpan()
        {
            Connected();
            long end = RecordedTime();
            var clips = JArray.Parse(server.Send("GET", $"/clipinfo?identifier=rec&camid=0&starttime={end - 7200000}&endtime={end}"));
            Assert.Equal(3, clips.Count);
            Assert.All(clips, c => Assert.Equal(50 * 60000, (long)c["timeEnd"] - (long)c["timeBegin"]));
            Assert.Equal(end - 600000, (long)clips.Last["timeBegin"]);
        }

        [Fact]
        public void PtzControlMovesThePtzChannelOnly()
        {
            Connected();
            Assert.Equal("PTZ control successful", (string)server.Get("/ptzcontrol?identifier=rec&camid=1&action=L")["response"]);
            Assert.Equal("Channel does not support PTZ", (string)server.Get("/ptzcontrol?identifier=rec&camid=0&action=L")["response"]);
        }

        [Fact]
        public void SnapshotLiveAndAtATimeAreJpegs()
        {
            Connected();
            foreach (var query in new[] { "", "&time=" + RecordedTime() })
            {
                var reply = server.Get("/getsnapshot?identifier=rec&cameraid=1" + query, 30000);
                Assert.Equal(0, (int)reply["errorCode"]);
                var jpeg = Convert.FromBase64String((string)reply["response"]);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2).ToArray());
            }
        }

        [Fact]
        public void DeviceInfoListsTheChannels()
        {
            Connected();
            var channels = (JArray)ProxyServerProcess.Response(server.Get("/getDeviceInfo?identifier=rec"))["data"];
            Assert.Equal(new[] { "Entrance", "Yard PTZ" }, channels.Select(c => (string)c["name"]));
            Assert.Equal(new[] { 0, 1 }, channels.Select(c => (int)c["chn"]));
        }

        [Fact]
        public void AlarmIsPostedToEventPush()
        {
            Connected();
            var alarm = JObject.Parse(server.Callback.WaitFor("MsgType") ?? "{}");
            Assert.Equal("motion", (string)alarm["MsgType"]);
            Assert.Equal("rec", (string)alarm["Identifier"]);
        }

        [Fact]
        public void DisconnectEndsTheSession()
        {
            Connected();
            Assert.Equal("Disconnected successfully", (string)server.Get("/disconnect?identifier=rec")["response"]);
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get("/livestream?identifier=rec&cameraid=1")["response"]);
        }

        /// <summary>The recorder serves two media sessions a channel: stops that never reached it would refuse the third start.</summary>
        [Fact]
        public void StoppedStreamsFreeTheirChannel()
        {
            Connected();
            long t = RecordedTime();
            for (int i = 0; i < 3; i++)
            {
                var live = server.Get("/livestream?identifier=rec&cameraid=0");
                Assert.Equal(0, (int)live["errorCode"]);
                server.Get($"/livestream?identifier=rec&cameraid=0&control=false&streamingid={live["streamingid"]}");
                var playback = server.Get($"/playback?identifier=rec&camid=1&starttime={t}&endtime={t + 60000}");
                Assert.Equal(0, (int)playback["errorCode"]);
                server.Get($"/playback?identifier=rec&control=false&streamingid={playback["streamingid"]}");
            }
        }

        /// <summary>No route calls Snapshot(camera, time), so the receiver is driven in-process: at an unrecorded time it must refuse, not take a live picture.</summary>
        [Fact]
        public void SnapshotAtAnUnrecordedTimeIsRefused()
        {
            var query = new NameValueCollection { ["identifier"] = "inproc", ["type"] = "eneo", ["srNo"] = "127.0.0.1", ["user"] = "admin", ["password"] = "eneo-1234" };
            using (var receiver = new ENEOReceiver(query))
            {
                bool status = false;
                receiver.Connect(false, ref status);
                Assert.True(status);
                var reply = JObject.Parse(receiver.Snapshot("1", DateTime.Now.Date.AddHours(DateTime.Now.Hour - 1).AddMinutes(55).ToString("s")));
                Assert.Contains("StreamError", (string)reply["response"]);
            }
        }
    }
}
