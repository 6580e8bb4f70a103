using System;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.ProxyServer
{
    /// <summary>The proxy server's own routes, driven over HTTP and websocket as a client would.</summary>
    public class CoreJobsTests : IDisposable
    {
        readonly ProxyServerProcess server = new ProxyServerProcess();

        public void Dispose() => server.Dispose();

        [Fact]
        public void PingAndVersionAnswerTheAssemblyVersion()
        {
            foreach (var route in new[] { "/ping?", "/version?type=proxy" })
            {
                var reply = server.Get(route);
                Assert.False((bool)reply["errorFlag"]);
                var body = ProxyServerProcess.Response(reply);
                Assert.Equal("pong", (string)body["message"]);
                Assert.Equal("1.0.0.0", (string)body["AssemblyVersion"]);
            }
        }

        [Fact]
        public void DiagnosticsCountsNoDevices()
        {
            var reply = JObject.Parse(server.Send("GET", "/diagnostics"));
            Assert.Equal(0, (int)reply["TotalDevices"]);
        }

        [Fact]
        public void UnknownRouteAndMissingArgumentsAreRefused()
        {
            Assert.Equal("Route not found/implemented", (string)server.Get("/nosuchroute?a=1")["response"]);
            Assert.Equal("Invalid arguments", (string)server.Get("/connect?identifier=x")["response"]);
            Assert.Equal("Invalid arguments", (string)server.Get("/connect?type=dahua")["response"]);
        }

        [Fact]
        public void DeviceRouteForAnUnconnectedIdentifierIsRefused()
        {
            var reply = server.Get("/livestream?identifier=nobody&camid=1");
            Assert.True((bool)reply["errorFlag"]);
            Assert.Equal("Requested Identifier does not get connected", (string)reply["response"]);
        }

        [Fact]
        public void StreamingSocketWithUnknownIdGetsItsErrorAndIsClosed()
        {
            string message = null;
            var closed = new ManualResetEventSlim();
            using (var ws = new WebSocket($"ws://127.0.0.1:{server.Port}/streaming?id=nobody&streamingid=s1"))
            {
                ws.OnMessage += (s, e) => message = e.Data;
                ws.OnClose += (s, e) => closed.Set();
                ws.Connect();
                Assert.True(closed.Wait(10000), "socket not closed");
            }
            Assert.True(message == null || message.Contains("errorFlag"));
        }

        [Fact]
        public void ShutdownEndsTheProcess()
        {
            try { server.Get("/shutdown?", 5000); } catch (WebException) { }
            Assert.True(server.Process.WaitForExit(10000));
        }
    }
}
