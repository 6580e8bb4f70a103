using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using proxyServer.EagleEyeIntegration.Models;
using proxyServer.Common.DriverInterfaces;

namespace proxyServer.EagleEyeIntegration.Driver
{
    /// <summary>
    /// HTTP-based two-way audio driver for Eagle Eye cameras.
    /// Sends audio data via HTTP POST to Eagle Eye's audio push endpoint.
    /// </summary>
    public class Audio : IAudio
    {
        private readonly Device _owner;
        private ConnectDevice _connectDevice;
        private bool _disposed;

        // Active audio sessions: cameraId -> session
        private readonly ConcurrentDictionary<string, AudioSession> _audioSessions;

        // Shared HttpClient with connection pooling
        private static readonly HttpClient _httpClient;

        // Buffer flush timer for handling timeout-based flushing
        private Timer _bufferFlushTimer;

        /// <summary>
        /// One shared client for every driver instance, so connections are pooled. Each post is
        /// limited to 30 seconds.
        /// </summary>
        static Audio()
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public Audio(Device owner)
        {
            _owner = owner;
            _audioSessions = new ConcurrentDictionary<string, AudioSession>();
        }

        public void Initialize(ConnectDevice connectDevice)
        {
            _connectDevice = connectDevice;

            // Start buffer flush timer to check for timeout-based flushing every 1 second
            _bufferFlushTimer = new Timer(CheckAndFlushBuffers, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            Logger.Log("Eagle Eye Audio driver initialized", LogType.Default);
        }

        /// <summary>
        /// Runs on a thread-pool thread. The send is started and not awaited, so a slow post does
        /// not hold up the loop.
        /// </summary>
        private void CheckAndFlushBuffers(object state)
        {
            if (_disposed) return;

            try
            {
                foreach (var session in _audioSessions.Values)
                {
                    if (session.IsActive && session.ShouldFlushDueToTimeout())
                    {
                        var bufferedData = session.FlushBuffer();
                        if (bufferedData != null && bufferedData.Length > 0)
                        {
                            Logger.Log($"Timeout flush: Sending {bufferedData.Length} bytes for camera: {session.CameraId}", LogType.Default);
                            SendAudioWithBackpressureAsync(session, bufferedData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in buffer flush timer: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Start two-way audio stream from client to camera
        /// </summary>
        /// <param name="cameraId">Camera device ID</param>
        /// <param name="srNo">Eagle Eye serial number (used for API calls)</param>
        /// <returns>True if audio session started successfully</returns>
        public bool StartTalk(string cameraId, string srNo)
        {
            // Start after dispose throws, while the stop and send paths return false.
            if (_disposed)
            {
                throw new ObjectDisposedException("Audio");
            }

            try
            {
                Logger.Log($"Starting audio for camera: {cameraId}", LogType.Default);

                // Check if session already exists
                if (_audioSessions.Values.FirstOrDefault(s => s.CameraId == cameraId && s.IsActive) != null)
                {
                    Logger.Log($"Audio session already active for camera: {cameraId}", LogType.Warning);
                    return true;
                }

                // Initialize audio session asynchronously
                bool success = Task.Run(async () =>
                {
                    return await InitializeAudioSessionAsync(cameraId, srNo);
                }).Result;

                if (!success)
                {
                    Logger.Log($"Failed to initialize audio session for camera: {cameraId}", LogType.Error);
                    return false;
                }

                Logger.Log($"Audio started successfully for camera: {cameraId}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error starting audio talk: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Initialize audio session by getting feed info
        /// </summary>
        private async Task<bool> InitializeAudioSessionAsync(string cameraId, string srNo)
        {
            try
            {
                Logger.Log($"Retrieving feed information for camera: {cameraId}", LogType.Default);

                string audioFormat = "ulaw"; // Default to G.711 mu-law
                string audioPushUrl = null;

                // Get feed info from driver
                FeedInfo feedInfo = await _connectDevice.GetFeedInfoAsync(srNo);

                // When the feed has no push URL, the URL is built from the cluster label in the
                // login base URL.
                if (feedInfo == null || string.IsNullOrEmpty(feedInfo.AudioPushHttpsUrl))
                {
                    // Fallback: Construct audio push URL manually
                    Logger.Log("Feed info or audioPushHttpsUrl not available. Constructing URL manually.", LogType.Warning);

                    string baseUrl = _connectDevice.GetBaseUrl();
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        Logger.Log("BaseUrl is not available. Cannot construct audio push URL.", LogType.Error);
                        return false;
                    }

                    // Extract cluster ID from baseUrl (e.g., "c004" from "https://login.c004.eagleeyenetworks.com/")
                    string clusterId = ExtractClusterIdFromBaseUrl(baseUrl);
                    if (string.IsNullOrEmpty(clusterId))
                    {
                        Logger.Log($"Failed to extract cluster ID from baseUrl: {baseUrl}", LogType.Error);
                        return false;
                    }

                    // Construct URL: https://media.{clusterId}.eagleeyenetworks.com/media/streams/audio/{CAMERA_ID}/{format}
                    audioPushUrl = $"https://media.{clusterId}.eagleeyenetworks.com/media/streams/audio/{cameraId}/{audioFormat}";
                    Logger.Log($"Manually constructed audio push URL: {audioPushUrl}", LogType.Default);
                }
                else
                {
                    // Use URL from feed info
                    audioPushUrl = feedInfo.AudioPushHttpsUrl.TrimEnd('/') + "/" + audioFormat;
                    Logger.Log($"Using audio push URL from feed info: {audioPushUrl}", LogType.Default);
                }

                // Create audio session
                var session = new AudioSession
                {
                    CameraId = cameraId,
                    SessionId = Guid.NewGuid().ToString(),
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    AudioPushUrl = audioPushUrl,
                    AudioFormat = audioFormat
                };

                // Store session
                _audioSessions[cameraId] = session;

                Logger.Log($"Audio session initialized - CameraId: {cameraId}, PushUrl: {audioPushUrl}, Format: {audioFormat}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error initializing audio session: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Extract cluster ID from baseUrl
        /// Example: "https://login.c004.eagleeyenetworks.com/" returns "c004"
        /// Pattern: A DNS label starting with 'c' followed by a digit
        /// </summary>
        private string ExtractClusterIdFromBaseUrl(string baseUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(baseUrl))
                {
                    return null;
                }

                var uri = new Uri(baseUrl);
                string hostname = uri.Host;

                // Split hostname into DNS labels (separated by '.')
                // Look for a label that starts with 'c' followed by a digit (case-sensitive)
                var labels = hostname.Split('.');
                foreach (var label in labels)
                {
                    // Check if label matches pattern: c + digit (e.g., c004, c011)
                    if (label.Length > 1 && label.StartsWith("c") && char.IsDigit(label[1]))
                    {
                        return label;
                    }
                }

                Logger.Log($"Could not find cluster ID pattern in host: {hostname}", LogType.Warning);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error extracting cluster ID from baseUrl: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Stop two-way audio stream
        /// </summary>
        /// <param name="cameraId">Camera device ID</param>
        public bool StopTalk(string cameraId)
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                Logger.Log($"Stopping audio for camera: {cameraId}", LogType.Default);

                // Removing the session first stops the timer and SendAudio from picking it up
                // during the final flush.
                if (_audioSessions.TryRemove(cameraId, out var session))
                {
                    // Flush any remaining buffered audio before disposing
                    var bufferedData = session.FlushBuffer();
                    if (bufferedData != null && bufferedData.Length > 0)
                    {
                        Logger.Log($"Flushing remaining audio buffer: {bufferedData.Length} bytes for camera: {cameraId}", LogType.Default);
                        // Send remaining buffer synchronously before disposing
                        SendAudioDataAsync(session, bufferedData, session.CancellationTokenSource.Token).Wait(TimeSpan.FromSeconds(2));
                    }

                    session.Dispose();
                    Logger.Log($"Audio session stopped for camera: {cameraId}", LogType.Default);
                    return true;
                }

                Logger.Log($"No active audio session found for camera: {cameraId}", LogType.Warning);
                // A missing session still counts as stopped, so repeated stops are harmless.
                return true; // Not an error if session doesn't exist
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping audio talk: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Legacy method - redirects to StartTalk
        /// </summary>
        public bool OpenMic(string cameraId, string streamId)
        {
            // The second argument is passed as the serial number.
            return StartTalk(cameraId, streamId);
        }


        /// <summary>
        /// Legacy method - redirects to StopTalk
        /// </summary>
        public void CloseMic(string cameraId)
        {
            StopTalk(cameraId);
        }

        /// <summary>
        /// Send audio data with buffering logic and backpressure control
        /// </summary>
        /// <param name="cameraId">Camera device ID</param>
        /// <param name="data">Raw audio data</param>
        public bool SendAudio(string cameraId, byte[] data)
        {
            if (_disposed)
                return false;

            try
            {
                // Get audio session
                var session = _audioSessions.Values.FirstOrDefault(s => s.CameraId == cameraId && s.IsActive);
                if (session == null)
                {
                    Logger.Log($"No active audio session for camera: {cameraId}", LogType.Warning);
                    return false;
                }

                if (string.IsNullOrEmpty(session.AudioPushUrl))
                {
                    Logger.Log($"No audio push URL configured for camera: {cameraId}", LogType.Error);
                    return false;
                }

                if (data == null || data.Length == 0)
                {
                    Logger.Log("Audio data is null or empty", LogType.Warning);
                    return false;
                }

                // Add data to buffer
                var bufferedData = session.AddToBuffer(data);

                if (bufferedData != null)
                {
                    // Buffer threshold reached - send buffered data
                    Logger.Log($"Sending buffered audio chunk: {bufferedData.Length} bytes for camera: {cameraId}", LogType.Default);
                    // Started and not awaited; its exceptions are handled inside the method.
                    SendAudioWithBackpressureAsync(session, bufferedData);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error sending audio data: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Send audio data with backpressure control (semaphore + drop strategy)
        /// </summary>
        private async Task SendAudioWithBackpressureAsync(AudioSession session, byte[] data)
        {
            if (session == null || session.CancellationTokenSource.IsCancellationRequested)
                return;

            bool acquired = false;
            try
            {
                // Try to acquire semaphore with 100ms timeout (drop if busy)
                acquired = await session.SendSemaphore.WaitAsync(100, session.CancellationTokenSource.Token);

                if (!acquired)
                {
                    // Semaphore not available - drop packet with warning
                    Logger.Log($"Audio send backpressure: dropping packet for camera {session.CameraId}", LogType.Warning);
                    return;
                }

                // Semaphore acquired - send audio
                await SendAudioDataAsync(session, data, session.CancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Log($"Audio send cancelled for camera: {session.CameraId}", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Unhandled exception in audio send for camera {session.CameraId}: {ex.Message}", LogType.Error);
            }
            finally
            {
                // Release semaphore if we acquired it
                if (acquired)
                {
                    try
                    {
                        session.SendSemaphore.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Session already disposed, ignore
                    }
                }
            }
        }

        /// <summary>
        /// Send audio data to Eagle Eye via HTTP POST
        /// </summary>
        private async Task<bool> SendAudioDataAsync(AudioSession session, byte[] audioData, CancellationToken cancellationToken)
        {
            if (session == null || !session.IsActive)
            {
                Logger.Log($"No active audio session for camera", LogType.Warning);
                return false;
            }

            using (var request = new HttpRequestMessage(HttpMethod.Post, session.AudioPushUrl))
            {
                // The token is read on every post, so a refreshed token is picked up without
                // restarting the session.
                string accessToken = _connectDevice.GetAccessToken();
                if (string.IsNullOrEmpty(accessToken))
                {
                    Logger.Log($"Access token is not available for camera: {session.CameraId}", LogType.Error);
                    return false;
                }

                var byteContent = new ByteArrayContent(audioData);
                // audio/basic matches the mu-law format that every session is given.
                byteContent.Headers.ContentType = new MediaTypeHeaderValue("audio/basic"); // G.711 mu-law
                request.Headers.Add("Authorization", $"Bearer {accessToken}");
                request.Content = byteContent;

                var response = await _httpClient.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    Logger.Log($"Audio push failed for camera {session.CameraId}: {response.StatusCode} - {responseContent}", LogType.Error);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The timer is disposed before the sessions so no flush starts on a session that is being
        /// torn down. Buffered data is discarded here, not sent.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                // Dispose timer
                _bufferFlushTimer?.Dispose();

                // Dispose all active sessions
                foreach (var session in _audioSessions.Values)
                {
                    try
                    {
                        session.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error disposing audio session for camera {session.CameraId}: {ex.Message}", LogType.Error);
                    }
                }

                _audioSessions.Clear();

                Logger.Log("Audio driver disposed", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during Audio disposal: {ex.Message}", LogType.Error);
            }
        }
    }
}
