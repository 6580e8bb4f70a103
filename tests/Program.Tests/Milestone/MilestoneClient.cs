using System;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json.Linq;
using Program.Tests.ProxyServer;
using WebSocketSharp;

namespace Program.Tests.Milestone
{
    /// <summary>Requests of a milestonenvr client against the VideoOS stand-in's site (stubs/VideoOS.Platform/Site.cs).</summary>
    static class MilestoneClient
    {
        public const string PtzCamera = "c1000000-0000-4000-8000-000000000001";
        public const string FixedCamera = "c1000000-0000-4000-8000-000000000002";
        public const string SensorList = "[{\"channelId\":1,\"uniqueIdFromExternalSensor\":\"" + PtzCamera + "\"},{\"channelId\":2,\"uniqueIdFromExternalSensor\":\"" + FixedCamera + "\"}]";

        public static string ConnectQuery(string identifier, string host = "localhost", string password = "mip-pass") =>
            $"/connect?type=milestonenvr&identifier={identifier}&ipAddressOrHostName={host}&httpport=80&userName=admin&password={password}&sensorList={Uri.EscapeDataString(SensorList)}";

        public static long UnixMs(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

        /// <summary>Starts live video of a camera and opens its /streaming socket.</summary>
        public static FrameReader StartLive(ProxyServerProcess server, string identifier, string camera, out string streamingId)
        {
            var reply = server.Get($"/livestream?identifier={identifier}&camid={camera}&width=320&height=180&fps=10");
            streamingId = (string)reply["streamingid"];
            return new FrameReader(server.Port, identifier, streamingId);
        }
    }

    /// <summary>One /streaming message as streaming.cs packs it; Comment is the JPEG comment segment the stand-in writes.</summary>
    sealed class Frame
    {
        public int Mode, Length;
        public JObject Diagnosis;
        public DateTime Time;
        public string Comment;

        public string this[string key]
        {
            get
            {
                foreach (var part in Comment.Split(';'))
                    if (part.StartsWith(key + "=")) return part.Substring(key.Length + 1);
                return null;
            }
        }
    }

    /// <summary>A /streaming websocket client that keeps the frames it receives.</summary>
    sealed class FrameReader : IDisposable
    {
        readonly WebSocket socket;
        readonly BlockingCollection<Frame> frames = new BlockingCollection<Frame>();

        public FrameReader(int port, string identifier, string streamingId)
        {
            socket = new WebSocket($"ws://127.0.0.1:{port}/streaming?id={identifier}&streamingid={streamingId}");
            socket.OnMessage += (s, e) => { if (e.IsBinary) frames.Add(Parse(e.RawData)); };
            socket.Connect();
        }

        static Frame Parse(byte[] d)
        {
            int diagLength = BitConverter.ToInt32(d, 8);
            int jpeg = 24 + diagLength;
            string comment = d[jpeg + 2] == 0xFF && d[jpeg + 3] == 0xFE ? Encoding.ASCII.GetString(d, jpeg + 6, d[jpeg + 4] * 256 + d[jpeg + 5] - 2) : "";
            return new Frame
            {
                Mode = BitConverter.ToInt32(d, 4),
                Length = d.Length,
                Diagnosis = diagLength > 0 ? JObject.Parse(Encoding.UTF8.GetString(d, 12, diagLength)) : null,
                Time = DateTimeOffset.FromUnixTimeMilliseconds(BitConverter.ToInt64(d, 12 + diagLength)).UtcDateTime,
                Comment = comment
            };
        }

        /// <summary>The next frame that matches, or null after the timeout.</summary>
        public Frame Next(Func<Frame, bool> match = null, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (frames.TryTake(out var frame, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                if (match == null || match(frame)) return frame;
            return null;
        }

        /// <summary>Drops what has arrived, then waits until nothing arrives for quietMs; false if frames kept coming.</summary>
        public bool Quiet(int quietMs, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
                if (!frames.TryTake(out _, quietMs)) return true;
            return false;
        }

        public void Dispose() => ((IDisposable)socket).Dispose();
    }
}
