using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace Program.Tests.ProxyServer
{
    /// <summary>A /controls websocket client: sends a command's JSON fields and takes the reply.</summary>
    sealed class ControlsClient : IDisposable
    {
        readonly WebSocket socket;
        readonly BlockingCollection<JObject> replies = new BlockingCollection<JObject>();

        public ControlsClient(int port)
        {
            socket = new WebSocket($"ws://127.0.0.1:{port}/controls");
            socket.OnMessage += (s, e) => replies.Add(JObject.Parse(e.Data));
            socket.Connect();
        }

        /// <summary>The reply to the command, or null when none came within the time.</summary>
        public JObject Send(JObject fields, int timeoutMs = 5000)
        {
            socket.Send(fields.ToString());
            return replies.TryTake(out var reply, timeoutMs) ? reply : null;
        }

        public void Dispose() => ((IDisposable)socket).Dispose();
    }
}
