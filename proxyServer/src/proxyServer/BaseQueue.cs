/*
 * Holds per-stream queue state and a frame-rate meter. BaseQueue is a non-generic Queue tagged
 * with a stream id, and it carries overflow and length-limit settings. It forwards frame events to
 * its own FPSCounter. Callers call CalculateFPS once per frame, a timer turns the count into a
 * rate each interval, and GetFPS returns the last rate computed.
 */
using System;
using System.Collections;

namespace proxyServer
{
    public class StatusContents
    {
        public string Status { get; }
        public string Payload { get; }

        public StatusContents(string status, string payload)
        {
            Status = status;
            Payload = payload;
        }
    }

    public class BaseQueue : Queue
    {
        /// <summary>
        /// Default limits of 50 and 200 items; this class stores them but never compares Count
        /// against them.
        /// </summary>
        private int _enqueueMaxQueueLength = 50;
        private int _dequeueMaxQueueLength = 200;

        public BaseQueue(string streamingId)
        {
            StreamingId = streamingId;
            // Each queue owns a counter whose one-second timer starts here and repeats.
            fpsCounter = new FPSCounter(1000);
        }

        public string StreamingId { get; private set; }

        public DateTime LastQueueOverflowTime { get; set; }

        public int OverflowCounter { get; set; }

        public int OverflowLimit { get; set; }

        public int EnqueueMaxQueueLength
        {
            get => _enqueueMaxQueueLength;
            set => _enqueueMaxQueueLength = value;
        }

        public int DequeueMaxQueueLength
        {
            get => _dequeueMaxQueueLength;
            set => _dequeueMaxQueueLength = value;
        }

        private FPSCounter fpsCounter;


        public double GetFPS(){
            return fpsCounter.GetFPS();
        }

        
        public void CalculateFPS(DateTime? timestamp = null)
        {
            fpsCounter.EnqueFPSCounter(timestamp);
        }
    }

    public class FPSCounter
    {

        private int _frameCount;
        private DateTime _lastTimestamp;
        private double _lastFps;
        private System.Timers.Timer _timer;

        public FPSCounter(double interval = 1000)
        {
            _frameCount = 0;
            _lastTimestamp = DateTime.MinValue;
            _lastFps = 0;

            _timer = new System.Timers.Timer(interval);
            _timer.Elapsed += ResetFPS;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        /// <summary>
        /// Runs on each timer tick. It divides the frames seen since the window started by the
        /// elapsed seconds and rounds to one decimal, so 45 frames over 1.5 s gives 30.0; with no
        /// frames the rate is 0.
        /// </summary>
        private void ResetFPS(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_frameCount > 0)
            {
                _lastFps = Math.Round(_frameCount / (DateTime.Now - _lastTimestamp).TotalSeconds, 1);
                _frameCount = 0;
            }
            else
            {
                _lastFps = 0;
            }

            // Restarting the window here means the next rate covers only the time after this tick.
            _lastTimestamp = DateTime.Now;
        }

        //Need to call this within your queueing method  or pass timestamp  to enqueue with the frames
        public void EnqueFPSCounter(DateTime? timestamp = null)
        {

            // Only the first call's timestamp matters, as the start of the first window; after a
            // tick has run, a passed timestamp just counts as a frame.
            DateTime timestampToUse = timestamp ?? DateTime.Now;
            //Set start time from first time this method is hit
            if (_lastTimestamp == DateTime.MinValue)
            {
                _lastTimestamp = timestampToUse;
            }
         
            //Add a frame to the FPS Counter
            _frameCount++;
        }

        public double GetFPS()
        {

            return _lastFps;
        }
    }

    [Serializable]
    public class StreamDiagnosis
    {
        public int FPS { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
