using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using WebSocketSharp.Server;
using static proxyServer.SessionManager;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace proxyServer
{
    public class streaming : WebSocketBehavior
    {
        private string _identifier;
        private string _streamingId;

        public System.Collections.Queue streamingQueue;
        public System.Collections.Queue statusQueue;

        Device _device;

        System.Timers.Timer timer;

        private readonly object _pullLock = new object();

        public streaming()
        {
        }

        ~streaming()
        {
            Dispose();
        }

        public string Identifier => _identifier;

        public void sendData(byte[] buffer)
        {
            Send(buffer);
        }

        private void Dispose()
        {
            try
            {
                if (timer != null)
                {
                    timer.Enabled = false;
                    timer.Dispose();
                }

                if (_identifier != null && _device != null)
                {
                    _device.statusQueues.Remove(_identifier);
                }

                if (_streamingId != null && _device != null)
                {
                    _device.LiveStream(_streamingId, false, _streamingId, 0, 0, StreamingMediaType.JPEG, false);
                    _device.RemoveQueue(_streamingId);
                    proxyServer.SessionManager.WebSockets.Remove(_streamingId);
                }
            }
            catch (Exception ex)
            {
                LogAndHandleException("Exception in Dispose", ex);
            }
        }

        private string getQueryString(string query)
        {
            string val = Context.QueryString[query];
            return val.IsNullOrEmpty() ? null : val;
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            Console.WriteLine(string.Format("WebSocket closed:{0} Code={1}, Reason={2}, WasClean={3}",
                DateTime.Now, e.Code, e.Reason, e.WasClean));

            Dispose();
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Console.WriteLine(string.Format("WebSocket error:{0} Exception={1}, Message={2}",
                DateTime.Now, e.Exception?.Message, e.Message));
            Dispose();
            Context.WebSocket.Close();
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            var respo = GetRoute(e.Data, null);
        }

        protected override void OnOpen()
        {
            try
            {
                _identifier = this.getQueryString("id");
                _streamingId = this.getQueryString("streamingid");
                _device = instances[_identifier];

                if (_streamingId != null && _identifier != null && _device != null)
                {
                    var status = _device.SocketStatus(_streamingId);
                    if (status)
                    {
                        WebSockets.Add(_streamingId, this);
                        timer = new System.Timers.Timer();
                        timer.Interval = 10;
                        timer.Elapsed += queuePullGuarded;
                        timer.Enabled = true;
                    }
                    else
                    {
                        var err = SessionManager.ConstructJSON(true, $"{DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff")}: Unable to open the Socket.", -1);
                        Logger.Log(err, LogType.WebSocketProcessing);
                        Send(err);
                        Context.WebSocket.Close();
                    }
                }
                else
                {
                    var err = SessionManager.ConstructJSON(true, $"{DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff")}: Invalid connection requested!", -1);
                    Logger.Log(err, LogType.WebSocketProcessing);
                    Send(err);
                    Context.WebSocket.Close();
                }
            }
            catch (Exception ex)
            {
                LogAndHandleException("Error while establishing the connection", ex);
                Context.WebSocket.Close();
            }
        }

        private void queuePullGuarded(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(_pullLock))
                return;
            try
            {
                queuePull(sender, e);
            }
            finally
            {
                System.Threading.Monitor.Exit(_pullLock);
            }
        }

        private void queuePull(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.State == WebSocketSharp.WebSocketState.Open)
            {
                StatusContents status = null;
                _device.DequeueStatus(_streamingId, ref status);

                FrameContents content = null;
                if (_device.Dequeue(_streamingId, ref content))
                {
                    if (content != null && content.pBuf != null)
                    {
                        byte[] data;
                        try
                        {
                            int protocol = 1;
                            long datetime = (content.FrameTime == null? 0 : DateTimeToUnixTimestamp((DateTime)content.FrameTime));
                            byte[] protocolBytes = BitConverter.GetBytes(protocol);
                            byte[] streamingModeBytes = BitConverter.GetBytes((int)content.StreamingMode);                            
                            byte[] timeBytes = BitConverter.GetBytes(datetime);
                            byte[] bufferSizeBytes = BitConverter.GetBytes(content.pBuf.Length);
                            byte[] diagnosisBytes;

                            if (content.Diagnosis != null)
                            {
                                using (var diagnosisStream = new MemoryStream())
                                {
                                    string jsonData = JsonConvert.SerializeObject(content.Diagnosis);
                                    diagnosisBytes = Encoding.UTF8.GetBytes(jsonData);
                                }
                            }
                            else
                            {
                                diagnosisBytes = new byte[0]; // Use an empty array if Diagnosis is null
                            }
                            byte[] diagnosisLengthBytes = BitConverter.GetBytes(diagnosisBytes.Length);

                            data = new byte[protocolBytes.Length + streamingModeBytes.Length+ diagnosisLengthBytes.Length + diagnosisBytes.Length + timeBytes.Length + bufferSizeBytes.Length + content.pBuf.Length];
                            Buffer.BlockCopy(protocolBytes, 0, data, 0, protocolBytes.Length);
                            Buffer.BlockCopy(streamingModeBytes, 0, data, protocolBytes.Length, streamingModeBytes.Length);
                            Buffer.BlockCopy(diagnosisLengthBytes, 0, data, protocolBytes.Length+ streamingModeBytes.Length ,diagnosisLengthBytes.Length);
                            Buffer.BlockCopy(diagnosisBytes, 0, data, protocolBytes.Length + streamingModeBytes.Length + diagnosisLengthBytes.Length, diagnosisBytes.Length);
                            Buffer.BlockCopy(timeBytes, 0, data, protocolBytes.Length + streamingModeBytes.Length + diagnosisLengthBytes.Length + diagnosisBytes.Length, timeBytes.Length);
                            Buffer.BlockCopy(bufferSizeBytes, 0, data, protocolBytes.Length + streamingModeBytes.Length + diagnosisLengthBytes.Length + diagnosisBytes.Length + timeBytes.Length, bufferSizeBytes.Length);
                            Buffer.BlockCopy(content.pBuf, 0, data, protocolBytes.Length + streamingModeBytes.Length + diagnosisLengthBytes.Length + diagnosisBytes.Length + timeBytes.Length + bufferSizeBytes.Length, content.pBuf.Length);
                            Send(data);

                            // Calculate frame interval and apply delay
                            if (content.FrameTime.HasValue && content.NextFrameTime.HasValue)
                            {
                                TimeSpan frameInterval = content.NextFrameTime.Value - content.FrameTime.Value;
                                if (frameInterval.Milliseconds > 0 && frameInterval.Milliseconds <= 100)
                                {
                                    System.Threading.Thread.Sleep(frameInterval.Milliseconds);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogAndHandleException("Send buffer error", ex);
                            return;
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("WebSocket is not open. Skipping message send.");
            }
        }

        public WebSocketSharp.WebSocketState GetWebSocketState()
        {
            return this.State;
        }


        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            DateTimeOffset dateTimeOffset = new DateTimeOffset(dateTime);
            return dateTimeOffset.ToUnixTimeMilliseconds(); // get equivalent timestamp since 1970
        }

        private void LogAndHandleException(string message, Exception ex)
        {
            Console.WriteLine($"{message}: {ex.Message}");
            Logger.Log(ConstructJSON(true, $"{DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff")}: {message}: {ex.Message}", -1), LogType.WebSocketProcessing);
        }

    }


}
