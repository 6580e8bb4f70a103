// Stand-in for the cloud HTTP services that the proxy server calls; not the vendors' services. It answers on
// http://127.0.0.1:<port>/ and keeps what it was sent, so a test or a person can see what reached it:
// - Eagle Eye: the token service (GET /getEagleEyeToken?identifier=, known sites only, else 401), the feeds API
//   (GET /api/v3.0/feeds?deviceId=, Bearer token checked) and the audio push sink (POST .../media/streams/audio/<device>/ulaw).
// - hikproconnect partner API: the token call (POST /api/hpcgw/v1/token/get with {appKey, secretKey}, known apps only,
//   else 401; areaDomain is this server) and the ISAPI passthrough under /api/hpcgw/v1/device/transparent/ (Bearer token
//   and X-Devserial checked): PTZ continuous moves and preset goto on channels/<n>, and two IO outputs (1, 2) that can be
//   triggered high/low and read back as active/inactive.
// GET /received lists the requests that carried a body, as JSON.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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
        readonly Dictionary<string, string> partnerApps = new Dictionary<string, string>();
        readonly ConcurrentDictionary<string, string> partnerTokens = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> outputs = new ConcurrentDictionary<string, string> { ["1"] = "inactive", ["2"] = "inactive" };
        const string Isapi = "http://www.isapi.org/ver20/XMLSchema";
        public readonly ConcurrentQueue<Received> Requests = new ConcurrentQueue<Received>();
        public readonly int Port;
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <param name="eagleEyeSites">Eagle Eye site identifiers mapped to their bridge serial numbers.</param>
        /// <param name="partnerApps">hikproconnect partner app keys mapped to their secret keys.</param>
        public CloudServer(int port, IDictionary<string, string> eagleEyeSites, IDictionary<string, string> partnerApps = null)
        {
            Port = port;
            foreach (var site in eagleEyeSites) this.eagleEyeSites[site.Key] = site.Value;
            foreach (var app in partnerApps ?? new Dictionary<string, string>()) this.partnerApps[app.Key] = app.Value;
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
                ctx.Response.ContentType = body.StartsWith("<") ? "application/xml" : "application/json";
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
            byte[] data = new byte[0];
            if (request.HasEntityBody)
            {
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
            if (path == "/api/hpcgw/v1/token/get" && request.HttpMethod == "POST")
                return PartnerToken(Encoding.UTF8.GetString(data));
            if (path.StartsWith("/api/hpcgw/v1/device/transparent/"))
                return Passthrough(request, path.Substring("/api/hpcgw/v1/device/transparent/".Length), Encoding.UTF8.GetString(data));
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

        (int, string) PartnerToken(string body)
        {
            var app = JsonConvert.DeserializeObject<Dictionary<string, string>>(body == "" ? "{}" : body);
            if (!app.TryGetValue("appKey", out var key) || key == null || !partnerApps.TryGetValue(key, out var secret) || !app.TryGetValue("secretKey", out var given) || given != secret)
                return (401, "{\"errorCode\":\"10001\",\"message\":\"appKey or secretKey wrong\"}");
            var token = Guid.NewGuid().ToString("N");
            partnerTokens[token] = key;
            return (200, JsonConvert.SerializeObject(new { errorCode = "0", message = "success", data = new { accessToken = token, expireTime = 604800, areaDomain = BaseUrl } }));
        }

        static string Status(int code, string text, string sub) =>
            new XElement(XName.Get("ResponseStatus", Isapi), new XAttribute("version", "2.0"), new XElement(XName.Get("statusCode", Isapi), code),
                new XElement(XName.Get("statusString", Isapi), text), new XElement(XName.Get("subStatusCode", Isapi), sub)).ToString();

        // The ISAPI requests the proxy sends through the passthrough; the XML body must parse and name what the path names.
        (int, string) Passthrough(HttpListenerRequest request, string isapi, string body)
        {
            var auth = request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Bearer ") || !partnerTokens.ContainsKey(auth.Substring(7)))
                return (401, "{\"errorCode\":\"10002\",\"message\":\"accessToken invalid\"}");
            if (string.IsNullOrEmpty(request.Headers["X-Devserial"]))
                return (400, "{\"errorCode\":\"20002\",\"message\":\"device serial missing\"}");
            XElement xml = null;
            try { if (body != "") xml = XElement.Parse(body); } catch (System.Xml.XmlException) { return (400, Status(5, "Invalid XML Format", "badXmlFormat")); }
            Match m;
            if (request.HttpMethod == "PUT" && Regex.IsMatch(isapi, @"^ISAPI/PTZCtrl/channels/[1-9]\d*/continuous$"))
                return xml?.Name.LocalName == "PTZData" ? (200, Status(1, "OK", "ok")) : (400, Status(5, "Invalid XML Content", "badXmlContent"));
            if (request.HttpMethod == "PUT" && (m = Regex.Match(isapi, @"^ISAPI/PTZCtrl/channels/[1-9]\d*/presets/(\d+)/goto$")).Success)
                return xml?.Name.LocalName == "PTZPreset" && (string)xml.Element("id") == m.Groups[1].Value && int.Parse(m.Groups[1].Value) >= 1
                    ? (200, Status(1, "OK", "ok")) : (400, Status(4, "Invalid Operation", "invalidPresetID"));
            if ((m = Regex.Match(isapi, @"^ISAPI/System/IO/outputs/([^/]+)/(trigger|status)$")).Success)
            {
                var id = m.Groups[1].Value;
                if (!outputs.ContainsKey(id)) return (404, Status(4, "Invalid Operation", "invalidID"));
                if (request.HttpMethod == "GET" && m.Groups[2].Value == "status")
                    return (200, new XElement(XName.Get("IOPortStatus", Isapi), new XElement(XName.Get("ioPortID", Isapi), id),
                        new XElement(XName.Get("ioPortType", Isapi), "output"), new XElement(XName.Get("ioState", Isapi), outputs[id])).ToString());
                var state = (string)xml?.Element("outputState");
                if (request.HttpMethod != "PUT" || m.Groups[2].Value != "trigger" || (state != "high" && state != "low"))
                    return (400, Status(5, "Invalid XML Content", "badXmlContent"));
                outputs[id] = state == "high" ? "active" : "inactive";
                return (200, Status(1, "OK", "ok"));
            }
            return (404, Status(4, "Invalid Operation", "notSupport"));
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
