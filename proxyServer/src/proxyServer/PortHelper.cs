using System;
using System.Net;
using System.Net.Sockets;

namespace proxyServer
{
    public class PortHelper
    {
        /// <summary>
        /// Serializes FindFreePort callers so two threads scanning at once do not both probe the
        /// same port; GetAvailablePort does not take this lock.
        /// </summary>
        private static readonly object LockObject = new object();

        public static int GetAvailablePort()
        {
            // Port 0 lets the OS pick a free ephemeral port; the listener is stopped before
            // returning, so another process can still claim it before the caller binds.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Finds a free port in the specified range (thread-safe)
        /// </summary>
        /// <param name="startPort">Start of port range</param>
        /// <param name="endPort">End of port range</param>
        /// <returns>An available port number</returns>
        /// <exception cref="Exception">Thrown if no free port is found</exception>
        public static int FindFreePort(int startPort, int endPort)
        {
            lock (LockObject)
            {
                // Scans inclusively, so endPort itself is tried; if startPort is greater than
                // endPort, nothing is tried and the exception follows.
                for (int port = startPort; port <= endPort; port++)
                {
                    if (IsPortAvailable(port))
                    {
                        return port;
                    }
                }
            }
            throw new Exception("No free ports found in the specified range.");
        }

        private static bool IsPortAvailable(int port)
        {
            TcpListener testListener = null;
            try
            {
                // Only loopback is probed, so a port bound on another interface alone can still be
                // reported as available.
                testListener = new TcpListener(IPAddress.Loopback, port);
                testListener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                testListener?.Stop();
            }
        }
    }
}
