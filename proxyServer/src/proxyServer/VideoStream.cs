/*
 * Wraps one camera's stream for the proxy in two modes. For live video, CreateStreamGroup must run
 * before StartStream, which opens a JPEG frame callback and starts a background thread. That
 * thread base64-encodes each frame and queues it on the shared Device under the stream identifier,
 * and StopStream ends the thread and removes the queue. For local audio, StartAudio opens a stream
 * window with audio output on the same group, and Dispose or the finalizer disables and releases
 * it through Clear. The panel fields are shared by StartAudio, the audio event handlers and Clear.
 */
using AvigilonDotNet;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;

namespace proxyServer
{
    public class VideoStream : IDisposable
    {
        private readonly Device _device;
        private readonly IAvigilonControlCenter _controlCenter;
        private readonly IEntityCamera _entityCamera;
        private readonly string _streamIdentifier;
        public DisplayPanel panel = null;
        public IStreamGroup _streamGroup;
        public ImagePanel m_imagePanel = null;
        public IStreamWindow stream;

        /// <summary>
        /// Set by StartStream and read by the frame thread, whose loop runs only while it is
        /// non-null.
        /// </summary>
        private IStreamCallback _streamCallback = null;
        /// <summary>
        /// StopStream sets this to null before joining, which is the signal the frame loop checks
        /// to exit.
        /// </summary>
        private Thread _frameGrabThread = null;
        /// <summary>
        /// Each GetFrame call waits at most 5 seconds, so stopping can block for about that long
        /// while the thread finishes its wait.
        /// </summary>
        private readonly TimeSpan defaultFrameTimeout = new TimeSpan(0, 0, 0, 5);


        public VideoStream(Device device, IAvigilonControlCenter controlCenter, IEntityCamera entityCamera, string streamIdentifier)
        {
            _device = device;
            _controlCenter = controlCenter;
            _entityCamera = entityCamera;
            _streamIdentifier = streamIdentifier;
        }

        ~VideoStream()
        {
            Clear();
        }

        /// <summary>
        /// Turns off audio output, disposes the stream window and detaches the panel's references;
        /// any exception is written to the console so it does not escape Dispose or the finalizer.
        /// </summary>
        private void Clear()
        {
            // Safely disable audio output
            try
            {
                if (panel != null && panel.stream != null)
                {
                    panel.stream.EnableAudioOut = false;

                    if (panel.stream != null)
                    {
                        panel.stream.Dispose();
                        panel.stream = null;
                    }

                    panel.stream = null;
                    panel.streamEntity = null;
                    panel.m_imagePanel = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during Clear Audio: " + ex.Message);
            }
        }

        /// <summary>
        /// Only Live and Playback create a group; any other mode leaves the group null.
        /// </summary>
        public void CreateStreamGroup(PlaybackMode playbackMode)
        {
            _streamGroup = null;
            switch (playbackMode)
            {
                case PlaybackMode.Live:
                    _streamGroup = _controlCenter.CreateStreamGroup(playbackMode);
                    break;
                case PlaybackMode.Playback:
                    _streamGroup = _controlCenter.CreateStreamGroup(playbackMode);
                    break;
                default:
                    break;
            }
        }

        public void StartStream()
        {
            // Frames are requested as JPEG at 4CIF size; the out parameter fills the callback
            // field that the frame thread reads.
            var result = _controlCenter.CreateStreamCallback(_entityCamera, _streamGroup, MediaCoding.Jpeg | MediaCoding.Size4Cif, out _streamCallback);
            if (result.IsError())
            {
                throw new Exception("Stream callback creation failed. " + result.ToString());
            }
            if (_streamCallback != null)
            {
                _streamCallback.Enable = true;
            }


            // The device queue is created before the thread starts, so the first frame has a queue
            // to go to.
            _device.AddQueue(_streamIdentifier);

            _frameGrabThread = new Thread(FrameGrabThread);
            _frameGrabThread.Start();
        }
        private void StreamAudioAvailable_()
        {
        }
        private void StreamAudioOutAvailable_()
        {
            UpdateAudioOutButton_();
        }
        private void UpdateAudioOutButton_()
        {
            if (panel.stream != null && panel.stream.AudioOutPresent)
            {
                _ = panel.stream.EnableAudioOut;
            }
        }
        /// <summary>
        /// Creates a stream window on the existing group, wraps it in a new panel and sets both
        /// video enable and audio-out enable to state. Also sets the control center's global volume
        /// to 100. Returns true whenever a stream window was produced, even when state is false.
        /// </summary>
        public bool StartAudio(bool state)
        {
            // Always create the display panel
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            m_imagePanel = new ImagePanel();
            _controlCenter.CreateStreamWindow(_entityCamera, _streamGroup, out stream);
            m_imagePanel.StreamWindow = stream;
            panel = new DisplayPanel(m_imagePanel, stream, _entityCamera);

            if (panel.stream != null)
            {
                _controlCenter.GlobalAudioVolume = 100.0f;
                panel.stream.AudioAvailable += StreamAudioAvailable_;
                panel.stream.AudioOutAvailable += StreamAudioOutAvailable_;
                panel.stream.Enable = state;
                panel.stream.EnableAudioOut = state;

                return true;
            }

            return false;
        }
        public void StopStream()
        {



            // The thread field is cleared before Join so the frame loop sees null and exits after
            // its current GetFrame wait.
            if (_frameGrabThread != null)
            {
                if (_frameGrabThread.IsAlive)
                {
                    var thread = _frameGrabThread;
                    _frameGrabThread = null;
                    thread.Join();
                }
            }

            // Removed only after the thread has stopped, so no frame is enqueued to a removed
            // queue.
            _device.RemoveQueue(_streamIdentifier);

            // stop and destroy stream callback
            if (_streamCallback != null)
            {
                _streamCallback.Enable = false;
                _streamCallback = null;
            }

            // destroy stream group
            if (_streamGroup != null)
            {
                _streamGroup = null;
            }

        }

        /// <summary>
        /// Pulls frames until StopStream clears either field. Each non-empty frame gets a sequence
        /// number starting at 1, its size from the callback (empty once the callback is gone), and
        /// a JSON object whose buffer property holds the base64 JPEG bytes. An exception ends the
        /// loop and is written to the console.
        /// </summary>
        private void FrameGrabThread()
        {
            try
            {
                uint sequence = 0;
                
                while (_streamCallback != null && _frameGrabThread != null)
                {
                    var frame = _streamCallback?.GetFrame(defaultFrameTimeout);
                    
                    if (frame != null)
                    {
                        var data = frame.GetAsArray();
                        if (data != null)
                        {
                            var size = _streamCallback?.OutputSize ?? Size.Empty;
                            var obj = new FrameContents(data, data.Length, size.Height, size.Width, 24, ++sequence, frame.Timestamp, null, null, null, StreamingMode.LIVE);
                            
                            dynamic base64data = new ExpandoObject();
                            base64data.buffer = System.Convert.ToBase64String(data);

                            FrameContents content = obj;
                            content.base64Image = JsonConvert.SerializeObject(base64data);

                            _device.Enqueue(_streamIdentifier, obj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in frame grab thread. " + ex.Message);
            }
        }

        /// <summary>
        /// Releases only the audio stream window through Clear; the frame thread and queue are
        /// stopped by StopStream.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }


    }
}
