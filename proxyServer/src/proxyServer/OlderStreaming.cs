using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Collections;
using System.Timers;
using Newtonsoft.Json;
using System.Linq;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.IO;

namespace proxyServer
{
    public class streamingInstance
    {
        private Timer timer;

        private Hashtable instances = new Hashtable();

        public streamingInstance()
        {
        }

        ~streamingInstance()
        {
        }

        public bool registerClient(streaming _instance)
        {
            if (instances.ContainsKey(_instance.Identifier))
                return false;
            else
                instances.Add(_instance.Identifier, _instance);
            return true;
        }
    }
    public class streaming : WebSocketBehavior
    {
        private string _identifier;
        private string _streamingId;
        private Device _device;
        private int _camera;

        public Queue streamingQueue;
        public Queue statusQueue;

        private Timer timer;

        public streaming()
        {
        }

        ~streaming()
        {
            Dispose();
        }

        public string Identifier
        {
            get { return _identifier; }
        }

        public void sendData(byte[] buffer)
        {
            Send(buffer);
        }

        void Dispose()
        {
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Dispose();
            }
            if (_identifier != null && _device != null)
                _device.statusQueues.Remove(_identifier);
            if (_streamingId != null && _device != null)
            {
                bool status = false;
                _device.LiveStream(_streamingId, false, ref status);
                _device.streamingQueues.Remove(_streamingId);
                SessionManager.WebSockets.Remove(_streamingId);
            }
        }

        private string getQueryString(string query)
        {
            string ret = this.QueryString[query];

            if (ret.IsNullOrEmpty())
            {
                return null;
            }
            else
                return ret;
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Dispose();
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Close();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            SessionManager.GetRoute(e.Data, null);
        }

        protected override void OnOpen()
        {
            try
            {
                _identifier = getQueryString("id");
                _camera = int.Parse(getQueryString("camera"));
                _streamingId = getQueryString("streamingid");


                _device = (Device)SessionManager.instances[_identifier];

                if (_streamingId != null && _identifier != null && _device != null)
                {
                    SessionManager.WebSockets.Add(_streamingId, this);
                    timer = new System.Timers.Timer();
                    // Tell the timer what to do when it fires.
                    timer.Interval = 10;
                    timer.Elapsed += queuePull;

                    // Start the timer
                    timer.Enabled = true;
                }
                else
                {
                    string eventMessage = SessionManager.ConstructJSON(true, "Invalid connection requested!", -1);
                    Send(eventMessage);
                    Close();
                }
            }
            catch (Exception ex)
            {
                string eventMessage = SessionManager.ConstructJSON(true, "Error while establishing the connection " + ex.Message, -1);
                Send(eventMessage);
                Close();
            }


        }

        // Specify what you want to happen when the Elapsed event is raised.
        private void queuePull(object sender, ElapsedEventArgs e)
        {
            if (streamingQueue == null || streamingQueue.Count <= 0)
                streamingQueue = (Queue)_device.streamingQueues[_streamingId];

            if (statusQueue == null)
                statusQueue = (Queue)_device.statusQueues[_identifier];

            if (statusQueue != null)
            {
                if (statusQueue.Count > 0)
                {
                    string status = (string)statusQueue.Dequeue();
                    if (status != null)
                    {
                        var buffer = System.Text.Encoding.UTF8.GetBytes(status);
                        Send(buffer);
                    }
                }
            }

            if (streamingQueue != null)
            {
                int count = streamingQueue.Count;
                if (count > 200)
                {
                    streamingQueue.Clear();
                    return;
                }
                else if (count > 0)
                {
                    FrameContents frame = (FrameContents)streamingQueue.Dequeue();
                    if (frame != null)
                    {
                        if (frame.base64Image != null)
                            Send(frame.base64Image);
                    }
                }
            }
        }
    }

    public static class LogWriter
    {
        private static string m_exePath = string.Empty;
        public static void LogWrite(string logMessage, string LogFileName = "log.txt", string LogFilePath = "")
        {
            if (LogFilePath == "")
                m_exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            else
                m_exePath = LogFilePath;
            try
            {
                using (StreamWriter w = File.AppendText(m_exePath + "\\" + LogFileName))
                {
                    Log(logMessage, w);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.WriteLine(logMessage);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
