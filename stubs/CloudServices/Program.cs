// Part of the cloud services stand-in (see CloudServer.cs): starts it by hand.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CloudServices
{
    /// <summary>
    /// Starts the cloud stand-in by hand: CloudServices.exe &lt;port&gt; [eagleEyeSite=srNo ...] [hpc:appKey=secretKey ...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var sites = new Dictionary<string, string>();
            var apps = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split('=');
                if (pair[0].StartsWith("hpc:")) apps[pair[0].Substring(4)] = pair.Length > 1 ? pair[1] : "";
                else sites[pair[0]] = pair.Length > 1 ? pair[1] : pair[0];
            }
            using (new CloudServer(port, sites, apps))
            {
                Console.WriteLine($"Cloud stand-in listening on http://127.0.0.1:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
