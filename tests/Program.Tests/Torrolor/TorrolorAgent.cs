using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Program.Tests.Torrolor
{
    /// <summary>
    /// Runs the built Torrolor.exe under mono on a free loopback port, against the NETDEV stand-in at 127.0.0.1, and
    /// collects what it posts to its callback URL.
    /// </summary>
    sealed class TorrolorAgent : IDisposable
    {
        public const string User = "admin", Password = "Stand1n!";
        public readonly Process Process;
        public readonly int Port = FreePort();
        readonly HttpListener callback = new HttpListener();
        readonly BlockingCollection<JObject> posts = new BlockingCollection<JObject>();

        public TorrolorAgent(string password = Password, bool events = false, string devicePort = "8000", params string[] args)
        {
            int callbackPort = FreePort();
            callback.Prefixes.Add($"http://127.0.0.1:{callbackPort}/");
            callback.Start();
            callback.BeginGetContext(OnPost, null);
            if (args.Length == 0)
                args = new[] { "dev1", Port.ToString(), $"http://127.0.0.1:{callbackPort}/", "127.0.0.1", devicePort, User, password, events ? "true" : "false" };
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torrolor.exe");
            Process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void OnPost(IAsyncResult ar)
        {
            try
            {
                var ctx = callback.EndGetContext(ar);
                using (var reader = new StreamReader(ctx.Request.InputStream)) posts.Add(JObject.Parse(reader.ReadToEnd()));
                ctx.Response.Close();
                callback.BeginGetContext(OnPost, null);
            }
            catch (ObjectDisposedException) { }
            catch (HttpListenerException) { }
        }

        /// <summary>The next callback post that matches, or null after 10 seconds.</summary>
        public JObject WaitPost(Func<JObject, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (posts.TryTake(out var post, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                if (match(post)) return post;
            return null;
        }

        /// <summary>Waits for the connect message that follows the login.</summary>
        public TorrolorAgent Connected()
        {
            if (WaitPost(p => p["connect"] != null) == null) throw new TimeoutException("no connect message");
            return this;
        }

        public JObject Get(string pathAndQuery) => JObject.Parse(Send("GET", pathAndQuery));

        public string Send(string method, string pathAndQuery)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{Port}{pathAndQuery}");
            request.Method = method;
            request.Timeout = 5000;
            if (method == "POST") request.ContentLength = 0;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            Process.Dispose();
            callback.Close();
        }
    }
}
