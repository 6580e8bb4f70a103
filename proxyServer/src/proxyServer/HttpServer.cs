/*
 * Runs an HTTP front end for one device. Main reads the device and server settings from the
 * command line, starts an HttpListener on localhost, connects a DahuaReceiver and reports to a
 * callback URL. HandleIncomingConnections then serves requests one at a time, sending a few GET
 * paths to the receiver and returning pageData as JSON. All state is held in static fields shared
 * by Main and the loop, so the listener and receiver must exist before the loop starts. A POST to
 * /shutdown notifies the callback, disconnects the device and ends the loop.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace proxyServer
{
    internal class HttpServer
    {
        public static HttpListener listener;
        public static Int32 pageViews = 0;
        public static Int32 requestCount = 0;
        public static DahuaReceiver dr;
        /// <summary>
        /// Each handled route overwrites this value and it is never reset, so any other path is
        /// answered with the last route's result, or with this markup if no route has run yet.
        /// </summary>
        public static string pageData =
            "<!DOCTYPE><html>" +
              "  <head>"+
                "    <title>HttpListener Example</title>" +
              "  </head>" +
              "  <body>" +
                "    <p>Page Views: {0}</p>" +
                "    <!--<form method=\"post\" action=\"shutdown\">" +
                  "      <input type=\"submit\" value=\"Shutdown\" {1}>"+
                "    </form>-->"+
              "  </body>"+
            "</html>";

        public static string url = "http://localhost"; //Default address of server
        public static Int32 port = 8000; //default port number
        public static string deviceId = "";
        public static string callbackUrl = "";
        public static string deviceIP = "";
        public static string devicePort = "";
        public static string deviceUser = "";
        public static string devicePassword = "";
        /// <summary>
        /// Stays true unless an eighth argument is given.
        /// </summary>
        public static bool eventSubscription = true;

        /// <summary>
        /// Each response is fully written and closed before the next GetContextAsync, so requests
        /// never overlap.
        /// </summary>
        public static async Task HandleIncomingConnections()
        {
            bool runServer = true;

            while (runServer)
            {
                // Will wait here until we hear from a connection
                HttpListenerContext ctx = await listener.GetContextAsync();

                // Peel out the requests and response objects
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse resp = ctx.Response;

                // The loop ends only after this request's response has been written below.
                if ((req.HttpMethod == "POST") && (req.Url.AbsolutePath == "/shutdown"))
                {
                    PostMessage.SendPost(callbackUrl, "{\"exit\" : true, \"DeviceID\": \""+deviceId+"\", \"errorCode\": 0}");
                    dr.Disconnect();

                    runServer = false;
                }
                if ((req.HttpMethod == "GET") && (req.Url.AbsolutePath == "/getHealth"))
                {
                    pageData = dr.GetDeviceDetails();
                }
                if ((req.HttpMethod == "GET") && (req.Url.AbsolutePath == "/ptzcontrol"))
                {
                    int index = 1;
                    // A missing or non-numeric index falls back to 1; for example,
                    // "?index=abc&cmd=x" gives index 1 and cmd "x".
                    index = int.TryParse(req.QueryString["index"], out index) ? index : 1;
                    string cmd = req.QueryString["cmd"] ?? "";

                    pageData = dr.ptzcontrol(index, cmd);
                }
                if ((req.HttpMethod == "GET") && (req.Url.AbsolutePath == "/deviceAudio"))
                {
                    int index = 1;
                    index = int.TryParse(req.QueryString["cameraNumber"], out index) ? index : 1;
                    bool action = false;
                    // bool.TryParse accepts only "true" or "false", in any letter case. Any other
                    // value, or none, gives false.
                    action = bool.TryParse(req.QueryString["action"], out action) ? action : false;

                    pageData = dr.AudioControl(index, action);
                }
                if ((req.HttpMethod == "GET") && (req.Url.AbsolutePath == "/getSnap"))
                {
                    int index = 1;
                    index = int.TryParse(req.QueryString["cameraNumber"], out index) ? index : 1;
                    int snapCount = 3;
                    // Without a valid snapCount, three snapshots are requested.
                    snapCount = int.TryParse(req.QueryString["snapCount"], out snapCount) ? snapCount : 3;

                    pageData = dr.getSnap(index, snapCount);
                }

                // Write the response info
                if (req.Url.AbsolutePath != "/favicon.ico")
                {
                    // Favicon requests are served but not counted.
                    pageViews++;
                }


                byte[] data;
                data = Encoding.UTF8.GetBytes(pageData);
                resp.ContentType = "application/json";
                resp.ContentEncoding = Encoding.UTF8;
                // The length is taken from the encoded bytes, not the characters, so multibyte
                // UTF-8 text gets a correct Content-Length.
                resp.ContentLength64 = data.LongLength;

                // Write out to the response stream (asynchronously), then close it
                await resp.OutputStream.WriteAsync(data, 0, data.Length);
                resp.Close();
            }
        }

        public static void Main(string[] args)
        {
            // Create a Http server and start listening for incoming connections
            if (args.Length >= 7)
            {
                deviceId = args[0];
                // int.Parse throws if the second argument is not a whole number.
                port = int.Parse(args[1]);
                callbackUrl = args[2];
                deviceIP = args[3];
                devicePort = args[4];
                deviceUser = args[5];
                devicePassword = args[6];

                if (args.Length >= 8)
                {
                    // Any value beginning with "true", in any case (for example "TRUE1"), turns
                    // subscription on. Anything else turns it off.
                    if (args[7].ToLower().StartsWith("true"))
                    {
                        eventSubscription = true;
                    }
                    else
                    {
                        eventSubscription = false;
                    }
                }

                listener = new HttpListener();
                // HttpListener needs the trailing slash on its prefix.
                listener.Prefixes.Add(url + ":" + port.ToString() + "/" );

                listener.Start();

                dr = new DahuaReceiver(deviceId, deviceIP, devicePort, deviceUser, devicePassword, callbackUrl);

                // Requests are served only if this connection succeeds.
                Boolean connected = dr.ConnectDevice(eventSubscription);
                if (connected)
                {
                    PostMessage.SendPost(callbackUrl, "{\"connect\" : true, \"DeviceID\": \""+deviceId+"\", \"port\": "+port.ToString()+"}");

                    // Handle requests
                    Task listenTask = HandleIncomingConnections();
                    // Blocks Main until a shutdown request ends the loop, so the listener is
                    // closed only after that.
                    listenTask.GetAwaiter().GetResult();

                    // Close the listener
                    listener.Close();
                }
                else
                {
                    string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    Console.WriteLine("{\"error\" : true, \"message\": \"Not enough arguments\", \"Version\": \"" + version + "\"}");
                }
            }
            else
            {
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // With fewer than seven arguments nothing is started; only this JSON line, with the
            // assembly version, is printed.
            Console.WriteLine("{\"error\" : true, \"message\": \"Not enough arguments\", \"Version\": \""+ version +"\"}");
            }
        }
    }
}
