using System;
using System.Collections.Generic;
using System.Threading;

namespace proxyServer.EagleEyeIntegration.Models
{
    /// <summary>
    /// Represents an active audio session for Eagle Eye camera
    /// </summary>
    public class AudioSession : IDisposable
    {
        // Audio buffer configuration
        public const int BufferThreshold = 80000; // 80,000 bytes
        /// <summary>
        /// When no new data arrives for this long, a non-empty partial buffer becomes eligible for
        /// the timer flush.
        /// </summary>
        public const int BufferTimeoutMs = 3000;  // 3 seconds max wait for buffer fill

        // Thread-safe buffer for accumulating audio data
        private readonly List<byte> _audioBuffer;
        /// <summary>
        /// Every buffer read or write goes through this lock, so the timer thread and sender
        /// threads never see a buffer that has been half-cleared.
        /// </summary>
        private readonly object _bufferLock;

        /// <summary>
        /// Unique camera device ID
        /// </summary>
        public string CameraId { get; set; }

        /// <summary>
        /// Unique session identifier
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Indicates if the session is currently active
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Timestamp when the session was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// HTTPS URL for pushing audio data
        /// </summary>
        public string AudioPushUrl { get; set; }

        /// <summary>
        /// Audio format (e.g. "ulaw")
        /// </summary>
        public string AudioFormat { get; set; }

        /// <summary>
        /// Cancellation token for managing audio send operations
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Semaphore to control concurrent audio send operations (max 3)
        /// </summary>
        public SemaphoreSlim SendSemaphore { get; set; }

        /// <summary>
        /// Timestamp of last audio data received (for timeout flushing)
        /// </summary>
        public DateTime LastDataReceived { get; private set; }

        public AudioSession()
        {
            CancellationTokenSource = new CancellationTokenSource();
            // Initial and maximum count are both 3, so at most three HTTP posts for one session
            // are in flight at once.
            SendSemaphore = new SemaphoreSlim(3, 3); // Max 3 concurrent sends
            // Preallocated to the threshold so the common fill to 80,000 bytes does not
            // reallocate.
            _audioBuffer = new List<byte>(BufferThreshold);
            _bufferLock = new object();
            LastDataReceived = DateTime.UtcNow;
        }

        /// <summary>
        /// Add audio data to buffer. Returns buffered data when threshold is reached.
        /// </summary>
        public byte[] AddToBuffer(byte[] data)
        {
            if (data == null || data.Length == 0) return null;

            lock (_bufferLock)
            {
                // A chunk returned here can exceed the threshold. For example, 79,000 buffered
                // plus 2,000 added returns all 81,000 bytes at once.
                _audioBuffer.AddRange(data);
                LastDataReceived = DateTime.UtcNow;

                if (_audioBuffer.Count >= BufferThreshold)
                {
                    var bufferedData = _audioBuffer.ToArray();
                    _audioBuffer.Clear();
                    return bufferedData;
                }

                return null; // Not ready yet
            }
        }

        /// <summary>
        /// Check if buffer should be flushed due to timeout
        /// </summary>
        public bool ShouldFlushDueToTimeout()
        {
            lock (_bufferLock)
            {
                // An empty buffer never counts as timed out, so idle sessions don't trigger empty
                // sends.
                if (_audioBuffer.Count == 0) return false;

                var elapsed = (DateTime.UtcNow - LastDataReceived).TotalMilliseconds;
                return elapsed >= BufferTimeoutMs;
            }
        }

        /// <summary>
        /// Get current buffer size
        /// </summary>
        public int GetBufferSize()
        {
            lock (_bufferLock)
            {
                return _audioBuffer.Count;
            }
        }

        /// <summary>
        /// Force flush remaining buffer
        /// </summary>
        public byte[] FlushBuffer()
        {
            lock (_bufferLock)
            {
                // Returns null, not an empty array, when there is nothing to send.
                if (_audioBuffer.Count > 0)
                {
                    var bufferedData = _audioBuffer.ToArray();
                    _audioBuffer.Clear();
                    return bufferedData;
                }
                return null;
            }
        }

        /// <summary>
        /// Dispose of session resources
        /// </summary>
        public void Dispose()
        {
            // Marked inactive first so senders that check IsActive stop. A send still in flight
            // may then hit the disposed semaphore on Release, which the sender catches.
            IsActive = false;
            CancellationTokenSource?.Cancel();
            CancellationTokenSource?.Dispose();
            SendSemaphore?.Dispose();
            lock (_bufferLock)
            {
                _audioBuffer?.Clear();
            }
        }
    }
}
