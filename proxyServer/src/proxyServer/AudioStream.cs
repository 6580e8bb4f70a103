/*
 * Receives audio over a WebSocket as JSON messages holding a byte array plus device, stream and
 * sensor ids, and forwards it to devices in fixed-size chunks. Each connection gets its own
 * cancellation source and a map of per-sensor processors keyed by identifier and sensor id.
 * OnMessage parses and enqueues; each processor's background task dequeues, looks the device up in
 * SessionManager.instances, buffers the bytes and sends every full chunk through
 * SendVoiceTalkStreamData. OnClose cancels the connection source, which stops every processor
 * through its linked token, then disposes and drops them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;
using WebSocketServer = WebSocketSharp.Server.WebSocketServer;

namespace proxyServer
{
    class AudioStream : WebSocketBehavior
    {
        readonly ConcurrentDictionary<string, SensorProcessor> _processors =
            new ConcurrentDictionary<string, SensorProcessor>();

        // One CTS per connection — cancels all processors when the client disconnects.
        CancellationTokenSource _connectionCts;

        protected override void OnOpen()
        {
            _connectionCts = new CancellationTokenSource();
            Logger.Log("Audio WebSocket opened. Session: " + ID, LogType.Default);
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            var reason = string.IsNullOrEmpty(e.Reason) ? "(none)" : e.Reason;
            Logger.Log($"Audio WebSocket closed. Session: {ID} | Code: {e.Code} | Clean: {e.WasClean} | Reason: {reason}",
                LogType.Default);
            // Cancel runs before Dispose so the linked processor tokens fire; the field is then
            // nulled so later OnMessage calls find no source and drop their data.
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;
            foreach (var p in _processors.Values) p.Dispose();
            _processors.Clear();
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Logger.Log("Audio WebSocket error. Session: " + ID + " | " + e.Message, LogType.Warning);
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            try
            {
                var obj        = JObject.Parse(e.Data);
                var rawdata    = obj["rawdata"] as JArray;
                var dataObject = obj["data"];

                // Messages without a data object or with an empty rawdata array are dropped
                // silently; streamingId is not required and may be null.
                if (dataObject == null || rawdata == null || rawdata.Count == 0) return;

                var identifier  = dataObject["identifier"]?.ToString();
                var streamingId = dataObject["streamingId"]?.ToString();
                var sensorId    = dataObject["sensorId"]?.ToString();

                if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(sensorId)) return;

                // Copied to a local so a concurrent OnClose nulling the field cannot break the
                // token read inside the factory below.
                var cts = _connectionCts;
                if (cts == null || cts.IsCancellationRequested) return;

                var bytes = new byte[rawdata.Count];
                // An element that can't convert to a byte throws, and the catch below logs and
                // drops the whole message.
                for (int i = 0; i < rawdata.Count; i++) bytes[i] = (byte)rawdata[i];

                // streamingId is not part of the key, so packets for one sensor with different
                // stream ids share a buffer, and a chunk goes out with the stream id of the packet
                // that completed it.
                var key = identifier + "_" + sensorId;
                var processor = _processors.GetOrAdd(key, k =>
                {
                    Logger.Log($"Audio: starting processor for sensor key '{k}'", LogType.Default);
                    return new SensorProcessor(k, cts.Token);
                });

                processor.Enqueue(new AudioPacket
                {
                    Data        = bytes,
                    Identifier  = identifier,
                    StreamingId = streamingId,
                    SensorId    = sensorId,
                });
            }
            catch (Exception ex)
            {
                Logger.Log("Audio WebSocket [" + ID + "] failed to parse message: " + ex.Message, LogType.Warning);
            }
        }

        struct AudioPacket
        {
            public byte[] Data;
            public string Identifier;
            public string StreamingId;
            public string SensorId;
        }

        sealed class SensorProcessor : IDisposable
        {
            readonly string _key;
            readonly CancellationTokenSource _cts;
            readonly Task _task;

            // Lock-free queue: OnMessage enqueues, background task dequeues.
            readonly ConcurrentQueue<AudioPacket> _queue = new ConcurrentQueue<AudioPacket>();

            // Single instance — this processor is the only consumer so no locking needed inside.
            readonly AudioBuffer _buffer = new AudioBuffer();

            public SensorProcessor(string key, CancellationToken connectionToken)
            {
                _key = key;
                // Linked to the connection token, so the task stops either when the connection
                // closes or when this processor is disposed.
                _cts  = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
                _task = Task.Run(() => RunAsync(_cts.Token));
            }

            public void Enqueue(AudioPacket packet)
            {
                _queue.Enqueue(packet);
            }

            async Task RunAsync(CancellationToken ct)
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        if (!_queue.TryDequeue(out var packet))
                        {
                            // An empty queue is polled every 10 ms; cancellation during the delay
                            // throws OperationCanceledException, caught below as a normal stop.
                            await Task.Delay(10, ct).ConfigureAwait(false);
                            continue;
                        }

                        // Packets for a device missing from the session map are dropped without
                        // touching the buffer.
                        if (!SessionManager.instances.TryGetValue(packet.Identifier, out var device))
                            continue;

                        // Use the device's own chunk size, else the default.
                        int stepSize = device.audioStreamSize > 0
                            ? device.audioStreamSize
                            : DeviceConfiguration.DEFAULT_AUDIO_STREAM_SIZE;

                        _buffer.Append(packet.Data);

                        byte[] chunk;
                        // stepSize is always positive here, so each pass drains one full chunk;
                        // with 320 and 700 buffered bytes two chunks go out and 60 bytes wait for
                        // the next packet.
                        while ((chunk = _buffer.TryTake(stepSize)) != null)
                        {
                            try
                            {
                                device.SendVoiceTalkStreamData(packet.StreamingId, packet.Identifier, chunk);
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException))
                            {
                                Logger.Log($"Audio processor '{_key}' send error: {ex.Message}", LogType.Error);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Logger.Log($"Audio processor '{_key}' error: {ex.Message}", LogType.Error);
                }
            }

            public void Dispose()
            {
                _cts.Cancel();
                _cts.Dispose();
            }
        }

        sealed class AudioBuffer
        {
            private readonly List<byte> _data = new List<byte>();
            public void Append(byte[] bytes)
            {
                _data.AddRange(bytes);
            }

            public byte[] TryTake(int size)
            {
                // Returns null until at least size bytes are buffered; taken bytes are removed
                // from the front, so arrival order is preserved.
                if (_data.Count < size) return null;
                var chunk = _data.GetRange(0, size).ToArray();
                _data.RemoveRange(0, size);
                return chunk;
            }

           
        }
    }
}
