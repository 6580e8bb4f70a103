using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CloudServices;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.EagleEye
{
    /// <summary>type=eagleeye against the cloud stand-in: token, feed lookup and audio push.</summary>
    public class EagleEyeJobsTests : IDisposable
    {
        readonly CloudServer cloud = new CloudServer(ProxyServerProcess.FreePort(), new Dictionary<string, string> { ["site1"] = "100abc" });
        readonly ProxyServerProcess server;

        public EagleEyeJobsTests()
        {
            server = new ProxyServerProcess(appSettings: new Dictionary<string, string> { ["EagleEyeTokenEndpoint"] = cloud.BaseUrl + "/getEagleEyeToken" });
        }

        public void Dispose()
        {
            server.Dispose();
            cloud.Dispose();
        }

        JObject Connect(string identifier) =>
            server.Get($"/connect?type=eagleeye&identifier={identifier}&user=u&password=p");

        [Fact]
        public void ConnectFetchesTheTokenAndARefusalIsAnError()
        {
            var ok = Connect("site1");
            Assert.False((bool)ok["errorFlag"]);
            Assert.NotNull(server.Callback.WaitFor("Device connected to Eagle Eye Networks"));

            var refused = Connect("unknown-site");
            Assert.True((bool)refused["errorFlag"]);
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get("/audiotalk?identifier=unknown-site&action=1&cameraNumber=1")["response"]);
        }

        [Fact]
        public void AudioTalkPushesStreamedAudioAndStops()
        {
            Connect("site1");
            var start = server.Get("/audiotalk?identifier=site1&action=1&cameraNumber=7");
            Assert.Contains("Audio started", start.ToString());

            using (var ws = new WebSocket($"ws://127.0.0.1:{server.Port}/audioStream"))
            {
                ws.Connect();
                var audio = new JArray(Enumerable.Range(0, 800).Select(i => (byte)(i % 256)));
                ws.Send(new JObject { ["rawdata"] = audio, ["data"] = new JObject { ["identifier"] = "site1", ["streamingId"] = "7", ["sensorId"] = "7" } }.ToString());
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < deadline && !cloud.Requests.Any(r => r.Path == "/media/streams/audio/100abc/ulaw")) Thread.Sleep(200);
            }
            var push = cloud.Requests.FirstOrDefault(r => r.Path == "/media/streams/audio/100abc/ulaw");
            Assert.NotNull(push);
            Assert.Equal("audio/basic", push.ContentType);
            Assert.Equal(800, cloud.Requests.Where(r => r.Path == push.Path).Sum(r => r.Length));

            var stop = server.Get("/audiotalk?identifier=site1&action=0&cameraNumber=7");
            Assert.Contains("Audio stopped", stop.ToString());
        }

        [Fact]
        public void DisconnectEndsTheSession()
        {
            Connect("site1");
            server.Send("GET", "/disconnect?identifier=site1");
            Assert.Equal("Requested Identifier does not get connected", (string)server.Get("/audiotalk?identifier=site1&action=1&cameraNumber=1")["response"]);
        }
    }
}
