using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;

namespace Program.Tests.Honeywells35
{
    /// <summary>
    /// A proxy server connected to the S35 stand-in recorder (admin / s35admin on 127.0.0.1) as
    /// device "s35", with the stand-in's stderr lines (PTZ moves, speaker output) collected.
    /// </summary>
    public sealed class S35Server : IDisposable
    {
        public const string Id = "s35";
        public readonly ProxyServerProcess Server = new ProxyServerProcess(60);
        readonly ConcurrentQueue<string> deviceLines = new ConcurrentQueue<string>();

        public S35Server(bool connect = true)
        {
            Server.Process.ErrorDataReceived += (s, e) => { if (e.Data != null) deviceLines.Enqueue(e.Data); };
            if (connect) Expect("Connected successfully", Connect("s35admin"));
        }

        public JObject Connect(string password) =>
            Server.Get($"/connect?identifier={Id}&type=honeywells35&ipaddress=127.0.0.1&sdkport=4433&user=admin&password={password}");

        /// <summary>GET a route of device "s35" (the identifier is added).</summary>
        public JObject Get(string route) => Server.Get(route + (route.Contains("?") ? "&" : "?") + "identifier=" + Id);

        /// <summary>Checks a reply's response text and errorCode (success replies of this connector carry errorCode 0, most with errorFlag true).</summary>
        public static JObject Expect(string response, JObject reply, int errorCode = 0)
        {
            Xunit.Assert.Equal(response, (string)reply["response"]);
            Xunit.Assert.Equal(errorCode, (int)reply["errorCode"]);
            return reply;
        }

        /// <summary>The bytes sent on a stream's TCP port, as Latin-1 text, until the text is seen or the time is up.</summary>
        public static string Frames(int tcpPort, string until, int timeoutMs = 3000)
        {
            var text = new StringBuilder();
            var watch = Stopwatch.StartNew();
            using (var client = new TcpClient("127.0.0.1", tcpPort))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 300;
                var buffer = new byte[8192];
                while (watch.ElapsedMilliseconds < timeoutMs && (until == null || !text.ToString().Contains(until)))
                {
                    try
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n == 0) break;
                        text.Append(Encoding.GetEncoding("ISO-8859-1").GetString(buffer, 0, n));
                    }
                    catch (System.IO.IOException) { }
                }
            }
            return text.ToString();
        }

        /// <summary>The next stderr line of the stand-in that contains the text, or null.</summary>
        public string DeviceLine(string text, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (deviceLines.TryDequeue(out var line)) { if (line.Contains(text)) return line; }
                else System.Threading.Thread.Sleep(50);
            }
            return null;
        }

        public void Dispose() => Server.Dispose();
    }
}
