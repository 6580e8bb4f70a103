using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace proxyServer
{
    public class BaseServer
    {
        private static bool isRunning = true;
        private static HttpServer httpsvHttp;
        private static HttpServer httpsvHttps;
        public static int port = 8005;
        public static int portHttps = 8443;
        public static bool useHttps = false;
        public static String callbackUrl = "";
        public static string certPath = @"C:\cert\star.proxyhost.example.pfx";
        public static string certPassword = "<CERT_PASSWORD>";
        public static int cutoffTime = 600;

        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler
        {
            SslProtocols = SslProtocols.None
        });

        private const string DELETE_PORT_URL = "http://localhost:1880/deleteAllocatedPortByPort";


        private static void HandleCtrlC(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("Stopping the server. Press Y to confirm or any other key to cancel...");
            e.Cancel = true;
            isRunning = false;
        }

        static BaseServer()
        {
            // Accept all server certificates
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                (sender, cert, chain, sslPolicyErrors) => true;
        }

        public static void Main(string[] args)
        {

            if (args.Length < 2)
            {
                Console.WriteLine("Insufficient arguments. Usage: proxyServer.exe <port> <callbackUrl> [<certFilePath> <certPassword>]");
                return;
            }

            port = int.Parse(args[0]);
            portHttps = port + 1;
            callbackUrl = args[1];
            SessionManager.callBackUrl = callbackUrl;

            // Parse cutoff time if provided
            if (args.Length >= 3)
            {
                if (!int.TryParse(args[2], out int cutoffTimeValue) || cutoffTimeValue <= 0)
                {
                    Console.WriteLine("Invalid cutoff time. Using default: 600 seconds");
                }
                else
                {
                    Config.CutoffTime = cutoffTimeValue;
                }
            }


            // Handle certificate arguments if provided
            if (args.Length == 5)
            {
                certPath = args[3];
                certPassword = args[4];
            }

            try
            {
                X509Certificate2 cert = null;
                // Only attempt to load the certificate if path is provided and file exists
                if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath))
                {
                    try
                    {
                        cert = new X509Certificate2(certPath, certPassword);
                        useHttps = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading certificate: {ex.Message}");
                        Console.WriteLine("Starting in HTTP mode only...");
                    }
                }
                else
                {
                    Console.WriteLine("Certificate file not found or not specified. Starting in HTTP mode only...");
                }


                httpsvHttp = new HttpServer(port, false);

                ConfigureHttpServer(httpsvHttp);
                httpsvHttp.Start();
                StartWebSocketServices(httpsvHttp);

                // Only start HTTPS if we have a valid certificate
                if (useHttps)
                {
                    httpsvHttps = new HttpServer(portHttps, true);
                    httpsvHttps.SslConfiguration.ServerCertificate = cert;
                    ConfigureHttpServer(httpsvHttps);
                    httpsvHttps.Start();
                    StartWebSocketServices(httpsvHttps);

                }

                Console.WriteLine($"Started HTTP server on port: {port}");
                if (useHttps)
                {
                    Console.WriteLine($"Started HTTPS server on port: {portHttps}");
                }

                // Handle Ctrl+C to gracefully shut down
                Console.CancelKeyPress += new ConsoleCancelEventHandler(HandleCtrlC);

                // Main thread waits until isRunning is false
                while (isRunning)
                {
                    System.Threading.Thread.Sleep(100);
                }

                Console.WriteLine("Stopping the server...");
                httpsvHttp.Stop();
                if (useHttps)
                {
                    httpsvHttps.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error starting server: {ex.Message}");
            }
            finally
            {
                try
                {
                    SessionManager.DisposeAny();
                    _httpClient.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Exception while disposing: {ex.Message}");
                }
            }
        }

        private static void ConfigureHttpServer(HttpServer server)
        {
            server.DocumentRootPath = System.Configuration.ConfigurationManager.AppSettings["DocumentRootPath"];
            server.OnGet += (object sender, HttpRequestEventArgs e) =>
            {
                var request = e.Request;
                var response = e.Response;

                string path = request.RawUrl;
                response.ContentType = "application/json; charset=utf-8";
                byte[] buffer = Encoding.UTF8.GetBytes(SessionManager.GetRoute(path, request.QueryString));
                response.ContentEncoding = Encoding.UTF8;
                response.ContentLength64 = buffer.Length;
                response.Close(buffer, true);
            };

            server.OnPost += (object sender, HttpRequestEventArgs e) =>
            {
                var request = e.Request;
                var response = e.Response;
                string requestBody = "";
                string path = request.RawUrl;
                response.ContentType = "application/json; charset=utf-8";

                using (var reader = new StreamReader(request.InputStream))
                {
                    requestBody = reader.ReadToEnd();
                }

                byte[] buffer = Encoding.UTF8.GetBytes(SessionManager.PostRoute(path, request.QueryString, requestBody));
                response.ContentEncoding = Encoding.UTF8;
                response.ContentLength64 = buffer.Length;
                response.Close(buffer, true);
            };

            server.AddWebSocketService<streaming>("/streaming", s =>
            {
                s.IgnoreExtensions = true;
            });

            server.AddWebSocketService<controls>("/controls", s =>
            {
                s.IgnoreExtensions = true;
            });

            server.AddWebSocketService<AudioStream>("/audioStream", s =>
            {
                s.IgnoreExtensions = true;
            });
        }


        private static void StartWebSocketServices(HttpServer server)
        {
            if (server.IsListening)
            {
                foreach (var path in server.WebSocketServices.Paths)
                {
                }
            }
        }

        public static Device GetReceiverObject(NameValueCollection collection)
        {
            return new hikvision(collection);
        }

        /// <summary>
        /// Deletes the server's ports from the allocated ports list.
        /// </summary>
        /// <returns></returns>
        public async static Task DeleteAllocatedPortsAsync()
        {
            try
            {
                var tasks = new List<Task>();

                // Delete both HTTP and HTTPS ports
                if (port > 0)
                {
                    tasks.Add(DeleteAllocatedPortAsync(port));
                }
                if (useHttps && !string.IsNullOrEmpty(portHttps.ToString()))
                {
                    tasks.Add(DeleteAllocatedPortAsync(portHttps));
                }

                // Wait for both deletions to complete
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting allocated ports: {ex.Message}");
            }
        }

        private async static Task DeleteAllocatedPortAsync(int portToDelete)
        {
            int retryCount = 0;
            string[] protocols = { "http", "https" };

            while (retryCount < 3)
            {
                foreach (var protocol in protocols)
                {
                    try
                    {
                        var url = $"{protocol}://localhost:1880/deleteAllocatedPortByPort";
                        var content = new StringContent(
                            Newtonsoft.Json.JsonConvert.SerializeObject(new { port = portToDelete }),
                            System.Text.Encoding.UTF8,
                            "application/json"
                        );

                        Console.WriteLine($"Attempting to delete port {portToDelete} at {url} (Attempt {retryCount + 1}/3)");
                        var response = await _httpClient.PostAsync(url, content);

                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine($"Successfully deleted port {portToDelete} from allocation using {protocol.ToUpper()}");
                            return; // Success, exit the method
                        }
                        else
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();
                            Console.WriteLine($"Failed to delete port {portToDelete} using {protocol.ToUpper()}. Status: {response.StatusCode}, Error: {responseContent}");
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Console.WriteLine($"HTTP Request Error deleting port {portToDelete} using {protocol.ToUpper()}: {httpEx.Message}");
                        if (httpEx.InnerException != null)
                        {
                            Console.WriteLine($"Inner Exception: {httpEx.InnerException.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting allocated port {portToDelete} using {protocol.ToUpper()}: {ex.Message}");
                        if (ex.InnerException != null)
                        {
                            Console.WriteLine($"Inner Exception: {ex.InnerException.Message}");
                        }
                    }
                }

                retryCount++;
                if (retryCount < 3)
                {
                    Console.WriteLine("Retrying in 2 seconds...");
                    await Task.Delay(2000);
                }
            }
        }

    }
}
