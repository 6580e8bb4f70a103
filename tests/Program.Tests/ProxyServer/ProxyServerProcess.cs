using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Program.Tests.ProxyServer
{
    /// <summary>
    /// Runs the built proxyServer.exe under mono on a free loopback port, as the README starts it
    /// (port, callback URL, cutoff seconds), and collects what it posts to its callback URL.
    /// </summary>
    public sealed class ProxyServerProcess : IDisposable
    {
        public readonly Process Process;
        public readonly int Port = FreePort();
        public readonly CallbackListener Callback = new CallbackListener();

        readonly string copyRoot;

        /// <param name="appSettings">appSettings to set; the server then runs from a copy of its folder with that config.</param>
        public ProxyServerProcess(int cutoffSeconds = 120, IDictionary<string, string> appSettings = null)
        {
            var exe = ExePath();
            if (appSettings != null)
            {
                copyRoot = Path.Combine(Path.GetTempPath(), "proxyServer-" + Guid.NewGuid().ToString("N"));
                var target = Path.Combine(copyRoot, "bin", "net48");
                CopyFolder(Path.GetDirectoryName(exe), target);
                exe = Path.Combine(target, Path.GetFileName(exe));
                var config = XDocument.Load(exe + ".config");
                var settings = config.Root.Element("appSettings");
                foreach (var setting in appSettings)
                {
                    settings.Elements("add").Where(e => (string)e.Attribute("key") == setting.Key).Remove();
                    settings.Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
                }
                config.Save(exe + ".config");
            }
            Process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port} {Callback.Url} {cutoffSeconds}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
            Process.OutputDataReceived += (s, e) => { };
            Process.ErrorDataReceived += (s, e) => { };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline && !Process.HasExited)
            {
                try { Get("/ping?"); return; } catch (WebException) { Thread.Sleep(200); }
            }
            Dispose();
            throw new TimeoutException("proxyServer did not answer /ping");
        }

        /// <summary>The proxyServer output folder of the same configuration as the tests (the native stand-ins are built there).</summary>
        public static string ExePath()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var config = dir.FullName.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "proxyServer", "bin", config, "net48", "proxyServer.exe");
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>GET a route; the reply's JSON envelope {errorFlag, errorCode, response}.</summary>
        public JObject Get(string pathAndQuery, int timeoutMs = 15000) => JObject.Parse(Send("GET", pathAndQuery, null, timeoutMs));

        /// <summary>POST a JSON body to a route.</summary>
        public JObject Post(string path, object body, int timeoutMs = 15000) =>
            JObject.Parse(Send("POST", path, body is string s ? s : JObject.FromObject(body).ToString(), timeoutMs));

        public string Send(string method, string pathAndQuery, string body = null, int timeoutMs = 15000)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + pathAndQuery);
            request.Method = method;
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            request.KeepAlive = false;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            else if (method == "POST") request.ContentLength = 0;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>The bytes a client of a stream's local TCP port receives within the time.</summary>
        public static byte[] ReadTcp(int port, int ms)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var data = new MemoryStream())
            {
                var stream = client.GetStream();
                stream.ReadTimeout = ms;
                var buffer = new byte[65536];
                var end = DateTime.UtcNow.AddMilliseconds(ms);
                try
                {
                    int n;
                    while (DateTime.UtcNow < end && (n = stream.Read(buffer, 0, buffer.Length)) > 0) data.Write(buffer, 0, n);
                }
                catch (IOException) { }
                return data.ToArray();
            }
        }

        /// <summary>The "response" member of a reply, parsed when it holds JSON text.</summary>
        public static JToken Response(JObject reply)
        {
            var r = reply["response"];
            if (r != null && r.Type == JTokenType.String)
            {
                var text = (string)r;
                if (text.StartsWith("{") || text.StartsWith("[")) return JToken.Parse(text);
            }
            return r;
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(5000); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            Callback.Dispose();
            if (copyRoot != null) try { Directory.Delete(copyRoot, true); } catch (IOException) { }
        }
    }

    /// <summary>A loopback HTTP listener that keeps the bodies POSTed to it.</summary>
    public sealed class CallbackListener : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly BlockingCollection<string> posts = new BlockingCollection<string>();
        public readonly string Url;

        public CallbackListener()
        {
            Url = $"http://127.0.0.1:{ProxyServerProcess.FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        void OnRequest(IAsyncResult ar)
        {
            try
            {
                var ctx = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, null);
                using (var reader = new StreamReader(ctx.Request.InputStream)) posts.Add(reader.ReadToEnd());
                ctx.Response.Close();
            }
            catch (ObjectDisposedException) { }
            catch (HttpListenerException) { }
        }

        /// <summary>The next posted body that contains the text, or null after the timeout.</summary>
        public string WaitFor(string text, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (posts.TryTake(out var post, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                if (post.Contains(text)) return post;
            return null;
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
