using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using CloudServices;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;

namespace Program.Tests.DorderixProConnect
{
    /// <summary>
    /// The proxy server with the hikproconnect token URL pointed at the cloud stand-in (partner app "app1"/"sec1") and
    /// clip downloads going to a temp folder; the cloud SDK stand-in plays device GT0000001.
    /// </summary>
    public class HikProServer : IDisposable
    {
        public readonly CloudServer Cloud = new CloudServer(ProxyServerProcess.FreePort(), new Dictionary<string, string>(),
            new Dictionary<string, string> { ["app1"] = "sec1" });
        public readonly string Clips = Path.Combine(Path.GetTempPath(), "hikpro-clips-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public readonly ProxyServerProcess Server;

        public HikProServer()
        {
            Server = new ProxyServerProcess(appSettings: new Dictionary<string, string>
            {
                ["DorderixProConnectTokenUrl"] = Cloud.BaseUrl + "/api/hpcgw/v1/token/get",
                ["DorderixProConnectClipDownload"] = Clips
            });
        }

        public JObject Connect(string identifier) => Server.Post("/connect", new
        {
            type = "hikproconnect", identifier, srNo = "GT0000001", encryptionKey = "ABCDEF",
            dorderixCustomParameter = "{\"arcID\":\"app1\",\"arcKey\":\"sec1\"}"
        });

        /// <summary>The cloud SDK stand-in's log, written beside the running proxyServer.exe.</summary>
        public string SdkLog()
        {
            var exe = Server.Process.StartInfo.Arguments.Split('"')[1];
            var log = Path.Combine(Path.GetDirectoryName(exe), "GarleTia.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();

        public void Dispose()
        {
            Server.Dispose();
            Cloud.Dispose();
            try { Directory.Delete(Clips, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
