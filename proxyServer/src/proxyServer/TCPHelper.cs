using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace proxyServer
{
    /// <summary>
    /// Two clients count as equal when their remote endpoints match; this throws if either socket
    /// is already closed and RemoteEndPoint is unavailable.
    /// </summary>
    internal class TcpClientComparer : IEqualityComparer<TcpClient>
    {
        public bool Equals(TcpClient x, TcpClient y)
        {
            return x.Client.RemoteEndPoint.Equals(y.Client.RemoteEndPoint);
        }

        public int GetHashCode(TcpClient obj)
        {
            return obj.Client.RemoteEndPoint.GetHashCode();
        }
    }

    public class TCPHelper : IDisposable
    {
        private TcpListener _listener;
        private Thread _acceptThread;
        private readonly bool _isQueuedOutput;
        private readonly Timer _queueTimer;
        private readonly Timer _disconnectCheckTimer;
        private readonly Queue<QueueObject> _currentQueue;
        
        // Constants for timer and timeout values (in milliseconds)
        private const int TIMER_PRECISION_MS = 1000;           // Base timer interval
        /// <summary>
        /// The checker drops a client once it has been idle longer than 60000 - 5000 = 55000 ms,
        /// not the full 60 s.
        /// </summary>
        private const int DISCONNECT_BUFFER_MS = 5000;         // Buffer before actual timeout
        private const int DISCONNECT_TIMEOUT_MS = 60000;       // Actual timeout value
        /// <summary>
        /// DateTime ticks are 100 ns each, so 10000 ticks make one millisecond.
        /// </summary>
        private const long TICKS_PER_MILLISECOND = 10000;      // Conversion constant
        
        // TCP diagnostic fields
        private static uint _totalFramesSent = 0;
        /// <summary>
        /// These counters are static, so every TCPHelper instance adds to and resets the same
        /// totals.
        /// </summary>
        private static DateTime _lastTcpLogTime = DateTime.UtcNow;
        private static uint _tcpErrors = 0;
        private static bool _enableTcpDiagnostics = false;
        private static int _diagnosticIntervalSeconds = 5;
        
        // Thread safety for clients collection
        private readonly object _clientLock = new object();

        // Track activity with ticks and streamId copy (string is immutable)
        public readonly List<TcpClient> _clients = new List<TcpClient>();
        /// <summary>
        /// Maps each client to its last write time and the stream last sent to it; the stream id is
        /// what OnClientDisconnected reports.
        /// </summary>
        private readonly Dictionary<TcpClient, LastClientActivity> _lastClientActive = new Dictionary<TcpClient, LastClientActivity>();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        
        // Event to notify subscribers when clients are disconnected
        public event Action<string> OnClientDisconnected;
        
        /// <summary>
        /// The disconnectTimeout argument is not stored; the timeout always comes from the
        /// DISCONNECT constants.
        /// </summary>
        public TCPHelper(bool enableQueue = false, bool disconnectCheck = false, int disconnectTimeout = DISCONNECT_TIMEOUT_MS)
        {
            _isQueuedOutput = enableQueue;
            _currentQueue = new Queue<QueueObject>();
            _queueTimer = new Timer(QueueSendFrames, null, Timeout.Infinite, Timeout.Infinite);
            if (enableQueue)
            {
                // start queue timer
                _queueTimer.Change(0, 10);
            }
            
            _disconnectCheckTimer = new Timer(CheckClientDisconnects, null, Timeout.Infinite, Timeout.Infinite);
            if (disconnectCheck)
            {
                // Checks for stale clients once a second, starting at once.
                _disconnectCheckTimer.Change(0, TIMER_PRECISION_MS);
            }
        }

        public void StartTcpServer(int tcpPort)
        {
            // Binds on all interfaces, unlike PortHelper, which probes only loopback.
            _listener = new TcpListener(IPAddress.Any, tcpPort);
            _listener.Start();
            _acceptThread = new Thread(AcceptClients);
            _acceptThread.IsBackground = true; // Ensure thread doesn't prevent process exit
            _acceptThread.Start();
            Console.WriteLine($"TCP Server started on port {tcpPort}.");
        }

        private void AcceptClients()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    if (_listener == null) return;
                    
                    // Blocks until a client connects; StopTcpServer or Dispose end the block by
                    // stopping the listener, which raises the exception handled below.
                    TcpClient client = _listener.AcceptTcpClient();
                
                    // Configure TCP client
                    try
                    {
                        client.NoDelay = true; // Disable Nagle's algorithm
                        client.SendBufferSize = 262144; // 256KB send buffer
                        client.ReceiveBufferSize = 262144; // 256KB receive buffer
                    }
                    catch { /* Ignore if settings can't be applied */ }
                
                    lock (_clientLock)
                    {
                        // Remove any existing client with the same remote endpoint
                        _clients.RemoveAll(c => c.Client.RemoteEndPoint.ToString() == client.Client.RemoteEndPoint.ToString());
                        _lastClientActive.Remove(client);
                        _clients.Add(client);
                        // The null stream id means a client that never receives a frame is removed
                        // by CheckClientDisconnects without notifying subscribers.
                        _lastClientActive[client] = new LastClientActivity(DateTime.UtcNow.Ticks, null);

                    }

                    Console.WriteLine("Client connected.");
                }
                catch (SocketException) when (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // Expected when server is shutting down
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // Listener was disposed
                    return;
                }
                catch (SocketException ex)
                {
                    Console.WriteLine($"Socket error: {ex.Message}");
                    continue;
                }
            }
        }

        public void StopTcpServer()
        {
            _disconnectCheckTimer?.Dispose();
            _queueTimer?.Dispose();
            // Request cancellation
            _cancellationTokenSource.Cancel();

            // Wait briefly for thread to exit gracefully
            try
            {
                _acceptThread?.Join(500);
            }
            catch { }

            // Forcefully abort if still running (will throw on some platforms, but we ignore)
            try
            {
                // Thread.Abort is used only when the thread is still running after the 500 ms
                // join; any exception it throws is ignored.
                _acceptThread?.Abort();
            }
            catch { }

            // Stop the listener to unblock AcceptTcpClient
            try
            {
                _listener?.Stop();
            }
            catch { }
            _listener = null;

            // Close all connected clients and clear the list
            lock (_clientLock)
            {
                foreach (var client in _clients)
                {
                    try { client.Close(); client.Dispose(); } catch { }
                }
                _clients.Clear();
                _lastClientActive.Clear();
            }

            Console.WriteLine("TCP Server stopped.");
        }

        /// <summary>
        /// Configure diagnostics for frame sending - can be set before or after server start
        /// </summary>
        public static void ConfigureDiagnostics(bool enableDiagnostics, int intervalSeconds = 5)
        {
            _enableTcpDiagnostics = enableDiagnostics;
            _diagnosticIntervalSeconds = intervalSeconds;
        }

        /// <param name="streamId">The camera/stream identifier for diagnostics and client tracking.</param>
        public void SendFrameToClients(byte[] frame, int start, int length, bool isIgnoreQueue = false, string streamId = null)
        {
            // In queued mode the frame is only stored, not copied, so the caller must leave the
            // array unchanged until the timer sends it; the null and length checks below are
            // skipped.
            if (_isQueuedOutput && !isIgnoreQueue)
            {
                lock (_currentQueue)
                {
                    _currentQueue.Enqueue(new QueueObject(frame, start, length));
                }
                return;
            }

            if (frame == null || length <= 0)
                return;

            // Stamp every outgoing write BEFORE sending so the disconnect checker
            // always sees a recent timestamp, even while a client's TCP write buffer
            // is draining (a blocked non-async Write would otherwise leave the stamp
            // stale and trigger a false disconnect).
            var outgoingNow = DateTime.UtcNow.Ticks;

            // Take a snapshot of current clients to avoid collection modification during iteration
            List<TcpClient> clientsCopy;
            lock (_clientLock)
            {
                // The lock is held only long enough to copy the list, so slow writes never block
                // the accept thread or the disconnect checker.
                clientsCopy = new List<TcpClient>(_clients);
            }

            bool anySent = false;

            // Try to send to all clients with proper exception handling per client
            foreach (var client in clientsCopy)
            {
                try
                {
                    if (client is null || !client.Connected) continue;

                    NetworkStream stream = null;
                    try
                    {
                        stream = client.GetStream();
                    }
                    catch
                    {
                        continue;
                    }

                    if (stream == null || !stream.CanWrite) continue;

                    // Stamp activity BEFORE the write; if the write then fails, the client
                    // will be cleaned up by the catch block below, so the stamp is harmless.
                    lock (_clientLock)
                    {
                        // The stream id is stored with each stamp so a later disconnect can report
                        // the stream this client was watching.
                        _lastClientActive[client] = new LastClientActivity(outgoingNow, streamId);
                    }

                    try
                    {
                        // A synchronous write blocks this thread until the client's socket buffer
                        // accepts the whole frame.
                        stream.Write(frame, start, length);
                        stream.Flush();

                        anySent = true;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Stream was closed, client will be cleaned up on next timer check
                        continue;
                    }
                    catch (System.IO.IOException)
                    {
                        // IO errors usually mean the client has disconnected
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _tcpErrors++;
                        Console.WriteLine($"TCP Error writing to client: {ex.Message}");
                    }
                }
                catch
                {
                }
            }

            // Only count frames that were actually written due to client connection state
            if (anySent)
            {
                // Counts a frame once no matter how many clients got it, and only if at least one
                // write succeeded.
                _totalFramesSent++;
            }
            
            // Log TCP diagnostics (only when explicitly enabled)
            if (_enableTcpDiagnostics && (DateTime.UtcNow - _lastTcpLogTime).TotalSeconds >= _diagnosticIntervalSeconds)
            {
                Console.WriteLine(
                    $"TCP DIAGNOSTICS: Frames sent: {_totalFramesSent}, " +
                    $"Active clients: {clientsCopy.Count}, " +
                    $"Frame size: {length} bytes, " +
                    $"TCP errors: {_tcpErrors}, " +
                    $"Stream: {streamId}");
                
                _lastTcpLogTime = DateTime.UtcNow;
                // The counters restart at each log, so every diagnostic line covers one interval.
                _totalFramesSent = 0;
                _tcpErrors = 0;
            }
        }

        private class QueueObject
        {
            public byte[] Frame;
            public int Start;
            public int Length;

            public QueueObject(byte[] frame, int start, int length)
            {
                Frame = frame;
                Start = start;
                Length = length;
            }
        }


        private void QueueSendFrames(object state)
        {
            // Enqueue and Dequeue both lock the queue itself; the Count checks read it without
            // that lock.
            if (_currentQueue == null || _currentQueue.Count == 0)
                return;
                
            lock (_clientLock)
            {
                // Drains every pending frame in one tick while holding _clientLock, which holds up
                // new connections and direct sends until the queue is empty.
                while (_currentQueue.Count > 0)
                {
                    QueueObject frameObj;
                    try
                    {
                        lock (_currentQueue)
                        {
                            frameObj = _currentQueue.Dequeue();
                        }
                        if (frameObj == null || frameObj.Frame == null)
                            continue;
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine($"Queue operation failed: {ex.Message}");
                        return;
                    }

                    foreach (var client in _clients)
                    {
                        try
                        {
                            if (client.Connected)
                            {
                                var stream = client.GetStream();
                                if (stream != null && stream.CanWrite)
                                {
                                    // The write completes before the next one starts, so errors in
                                    // the write reach the catch below.
                                    stream.Write(frameObj.Frame, frameObj.Start, frameObj.Length);
                                    stream.Flush();
                                    // Update last active time
                                    _lastClientActive[client] = new LastClientActivity(DateTime.UtcNow.Ticks, null);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error sending frame to client: {ex.Message}");
                        }
                    }
                }
            }
        }

        private void CheckClientDisconnects(object state)
        {
            try
            {
                DateTime currentTime = DateTime.UtcNow;
                long currentTimeTicks = currentTime.Ticks;
                List<TcpClient> disconnected = null;

                lock (_clientLock)
                {
                    // A client must both report not connected and be idle past 55 s; a socket
                    // still marked connected stays in the list however long it is idle.
                    disconnected = _clients
                        .Where(client => !client.Connected)
                        .Where(client => _lastClientActive.TryGetValue(client, out var snapshot)
                            && (currentTimeTicks - snapshot.LastActiveTimeTicks) / TICKS_PER_MILLISECOND > DISCONNECT_TIMEOUT_MS - DISCONNECT_BUFFER_MS)
                        .ToList();
                }

                if (disconnected?.Count > 0)
                {

                    foreach (var client in disconnected)
                    {
                        try
                        {
                            // Subscribers stop the whole stream, so they are notified only when no
                            // other client is still connected to it.
                            bool lastClient;
                            lock (_clientLock)
                            {
                                lastClient = _clients.All(c => c == client || !c.Connected);
                            }
                            if (lastClient && _lastClientActive.TryGetValue(client, out var activity) && activity.StreamId != null)
                            {
                                // Subscribers are notified before the client is closed and
                                // removed.
                                OnClientDisconnected?.Invoke(activity.StreamId);
                            }

                            // Actually disconnect the client
                            client.Close();
                            client.Dispose();

                            // Remove from tracking
                            lock (_clientLock)
                            {
                                _clients.Remove(client);
                                _lastClientActive.Remove(client);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing client disconnect: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in disconnect check: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Cancels first, so the accept loop treats the socket error from the listener stopping
            // as a shutdown and exits.
            _cancellationTokenSource.Cancel();
            _disconnectCheckTimer?.Dispose();
            _queueTimer?.Dispose();
            _acceptThread?.Join(1000);
            _listener?.Stop();
            
            lock (_clientLock)
            {
                foreach (var client in _clients)
                {
                    try 
                    { 
                        client.Close(); 
                        client.Dispose(); 
                    } 
                    catch { }
                }
                _clients.Clear();
                _lastClientActive.Clear();
            }
            
            // Dispose still calls Cancel afterwards, so calling it after StopTcpServer is not
            // allowed.
            _cancellationTokenSource.Dispose();
        }
    }
}
