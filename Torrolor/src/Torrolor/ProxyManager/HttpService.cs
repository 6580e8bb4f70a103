/*
 * Runs a local HTTP endpoint that answers JSON requests for a proxy SDK client and reports
 * connection results to a callback URL. The constructor stores the parameters in static fields and
 * starts a background listener thread. It then initializes the SDK client and posts the outcome.
 * The listener loops over incoming requests and hands each one to Routing with the shared client
 * response. It writes the serialized result back to the caller.
 */
using System;
using System.Net;
using System.Threading;
using System.Text;
using Newtonsoft.Json;
using Torrolor.SDK.Features;
using Torrolor.Utils;

namespace Torrolor.ProxyManager
{
    public class HttpService
    {
        /// <summary>
        /// Static so that the static thread entry point and request loop can reach the listener,
        /// parameters and response.
        /// </summary>
        static HttpListener listener;
        static ClientParameters clientParameters;
        static ClientResponse clientResponse;
        /// <summary>
        /// Starts false and, once set, is never reset, so later constructions skip initialization
        /// and the callback post.
        /// </summary>
        static Boolean proxyConnectionState;
        ProxySDK sdk;
        Events events;


        public HttpService(ClientParameters _clientParameters)
        {
            // Must be assigned before the thread starts, because InitiateHttpListener reads the
            // endpoint and port from it.
            clientParameters = _clientParameters;
            StartListenerThread();

            dynamic error = new Newtonsoft.Json.Linq.JObject();
            sdk = new ProxySDK(clientParameters);

            if (!proxyConnectionState) //for Webserver/Agent
            {
                //Initialize Proxy SDK
                clientResponse = sdk.InitializeClient();

                if (clientResponse.isSuccess)
                {
                    proxyConnectionState = true;
                    Console.WriteLine("Connected");
                    if (clientParameters.isEventSubscribed && proxyConnectionState)
                    {
                        InitEventSubscription();
                    } 
                }
                else { Console.WriteLine("Failed"); }

                // The callback body reports error as the inverse of success, e.g. a failed
                // initialization posts error true, the SDK message, the device id and connect
                // true.
                error.error = !clientResponse.isSuccess;
                error.message = clientResponse.message;
                error.DeviceID = clientParameters.deviceId;
                error.connect = true;

                string result = ProxyServer.Post(clientParameters.callbackUrl, error.ToString());

            }
        }

        //Start Local Listner for requests
        public void StartListenerThread()
        {
            Thread thread = new Thread(new ThreadStart(InitiateHttpListener));
            thread.Start();
        }

        private static void InitiateHttpListener()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(clientParameters.sdkEndpoint + ":" + clientParameters.sdkPort + "/");
            listener.Start();

            // Blocks this thread on the async loop, so Close runs only after the loop returns.
            HandleIncomingRequests().GetAwaiter().GetResult();         //Handle incomming requests

            listener.Close();
        }

        private static async System.Threading.Tasks.Task HandleIncomingRequests()
        {
            Boolean runServer = true;

            while (runServer)
            {
                // Declared outside the try so the catch can still answer a response it has already
                // obtained.
                HttpListenerResponse resp = null;
                try
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    var req = ctx.Request;
                    resp = ctx.Response;

                    var routing = new Routing(req, clientParameters);
                    var iResult = routing.FeatureCall(clientResponse);

                    string jsonString = JsonConvert.SerializeObject(iResult);
                    byte[] data = Encoding.UTF8.GetBytes(jsonString);

                    resp.ContentType = "application/json";
                    resp.ContentEncoding = Encoding.UTF8;
                    resp.ContentLength64 = data.LongLength;

                    await resp.OutputStream.WriteAsync(data, 0, data.Length);
                    resp.Close();
                }
                catch (Exception iEx)
                {
                    if (resp != null)
                    {
                        // If the status can no longer be set or Close throws, Abort drops the
                        // connection instead.
                        try { resp.StatusCode = 500; resp.Close(); } catch (Exception) { resp.Abort(); }
                    }
                    // A failure on one request is reported to the callback, and the loop keeps
                    // serving.
                    ProxyServer.Post(clientParameters.callbackUrl, "{\"error\" : true, \"message\": \"unhandled exception:" + iEx.Message + "\", \"DeviceID\": \"" + clientParameters.deviceId + "\"}");
                }
            }



            var result = ProxyServer.Post(clientParameters.callbackUrl, "{\"error\" : true, \"message\": \"Internal webserver stopped listening\", \"DeviceID\": \"" + clientParameters.deviceId + "\"}");
        }        

        private void InitEventSubscription()
        {
            try
            {
                // Channels for index 0 are loaded before Events subscribes; any exception is
                // swallowed, leaving the service running without events.
                GetChannelInfo.GetChannels(clientResponse, 0);
                events = new Events(clientParameters);
                events.eventSubscription(clientResponse);
            }
            catch (Exception) { }
        }
    }
}
