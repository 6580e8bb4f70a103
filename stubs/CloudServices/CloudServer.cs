// Stand-in for the cloud HTTP services that the proxy server calls; not the vendors' services. It answers on
// http://127.0.0.1:<port>/ and keeps what it was sent, so a test or a person can see what reached it:
// - Eagle Eye: the token service (GET /getEagleEyeToken?identifier=, known sites only, else 401), the feeds API
//   (GET /api/v3.0/feeds?deviceId=, Bearer token checked) and the audio push sink (POST .../media/streams/audio/<device>/ulaw).
// GET /received lists the requests that carried a body, as JSON.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CloudServices
{
    public class CloudServer : IDisposable
    {
        /// <summary>One request that carried a body.</summary>
        public class Received
        {
            public string Method;
            public string Path;
            public string ContentType;
            public string Authorization;
            public int Length;
            public string Text;
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> eagleEyeSites = new Dictionary<string, string>();
        readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<Received> Requests = new ConcurrentQueue<Received>();
        public readonly int Port;
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <param name="eagleEyeSites">Eagle Eye site identifiers mapped to their bridge serial numbers.</param>
        public CloudServer(int port, IDictionary<string, string> eagleEyeSites)
        {
            Port = port;
            foreach (var site in eagleEyeSites) this.eagleEyeSites[site.Key] = site.Value;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (ObjectDisposedException) { return; }
            catch (HttpListenerException) { return; }
            try
            {
                var (status, body) = Handle(ctx.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                Console.WriteLine(ex);
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        (int, string) Handle(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (request.HasEntityBody)
            {
                byte[] data;
                using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); data = ms.ToArray(); }
                Requests.Enqueue(new Received
                {
                    Method = request.HttpMethod,
                    Path = request.Url.PathAndQuery,
                    ContentType = request.ContentType,
                    Authorization = request.Headers["Authorization"],
                    Length = data.Length,
                    Text = request.ContentType != null && request.ContentType.StartsWith("audio/") ? null : Encoding.UTF8.GetString(data)
                });
            }
            if (path == "/received")
                return (200, JsonConvert.SerializeObject(Requests.ToArray()));
            if (path == "/getEagleEyeToken")
                return EagleEyeToken(request.QueryString["identifier"]);
            if (path == "/api/v3.0/feeds")
                return EagleEyeFeeds(request.Headers["Authorization"], request.QueryString["deviceId"]);
            if (path.StartsWith("/media/streams/audio/") && request.HttpMethod == "POST")
                return EagleEyeAudioPush(request.Headers["Authorization"], request.ContentType);
            return (404, "{\"error\":\"not found\"}");
        }

        (int, string) EagleEyeToken(string identifier)
        {
            if (identifier == null || !eagleEyeSites.TryGetValue(identifier, out var srNo))
                return (401, "{\"error\":\"unknown identifier\"}");
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = srNo;
            return (200, JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["accessToken"] = token,
                ["baseUrl"] = BaseUrl,
                ["token_type"] = "Bearer",
                ["expiryofAccessToken"] = 3600000,
                ["srNo"] = srNo
            }));
        }

        bool Authorized(string authorization) =>
            authorization != null && authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization.Substring(7));

        (int, string) EagleEyeFeeds(string authorization, string deviceId)
        {
            if (!Authorized(authorization)) return (401, "{\"error\":\"unauthorized\"}");
            var results = eagleEyeSites.Values.Where(srNo => srNo == deviceId).Select(srNo => new Dictionary<string, object>
            {
                ["deviceId"] = srNo,
                ["id"] = srNo + "-speaker",
                ["type"] = "talkdown",
                ["mediaType"] = "halfDuplex",
                ["audioPushHttpsUrl"] = $"{BaseUrl}/media/streams/audio/{srNo}"
            });
            return (200, JsonConvert.SerializeObject(new { results }));
        }

        (int, string) EagleEyeAudioPush(string authorization, string contentType)
        {
            if (!Authorized(authorization)) return (401, "{\"error\":\"unauthorized\"}");
            if (contentType != "audio/basic") return (415, "{\"error\":\"audio/basic expected\"}");
            return (200, "{}");
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
