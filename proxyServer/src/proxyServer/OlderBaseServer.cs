/*
 * Runs the proxy as a console process. Main takes a port and a callback URL and starts a
 * WebSocketSharp HttpServer. Its GET and POST handlers pass the raw URL, query string and body to
 * SessionManager routing and return the resulting string as JSON, and a WebSocket endpoint is
 * exposed at /streaming. The server runs until a line is read from the console. Startup errors and
 * missing arguments are reported as JSON posted to the callback URL, an exit message is posted
 * when Main ends, and the public static fields hold settings shared across the process.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using WebSocketSharp.Net;
using System.IO.Ports;
using System.Collections.Specialized;
using System.Dynamic;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace proxyServer
{
    public class BaseServer
    {
        public static int port = 8002;
        public static string deviceId = "";
        public static string callbackUrl = "";
        public static string deviceIP = "";
        public static string devicePort = "";
        public static string deviceUser = "";
        public static string devicePassword = "";
        public static bool eventSubscription = true;
        public static int pageViews = 0;
        public static int requestCount = 0;
        public static string pageData = "";
        public static string logLevel = "";

        public static Device br;

        /// <summary>
        /// Whatever the collection holds, the device built here is always a hikvision instance.
        /// </summary>
        public static Device GetReceiverObject(NameValueCollection collection)
        {
            return new hikvision(collection);
        }

        public static void Main(string[] args)
        {
            if (args.Length >= 2)
            {
                // int.Parse runs before the try block, so a non-numeric port throws out of Main,
                // and neither the error report nor the exit message is posted.
                port = int.Parse(args[0]);
                callbackUrl = args[1];
                // SessionManager keeps its own copy of the callback URL, and it is set here before
                // the server starts.
                SessionManager.callBackUrl = callbackUrl;
                try
                {
                    HttpServer httpsv = new HttpServer(port);
                    httpsv.OnGet += (sender, e) =>
                    {
                        HttpListenerRequest req = e.Request;
                        HttpListenerResponse res = e.Response;

                        var path = req.RawUrl;
                        res.ContentType = "application/json";
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(SessionManager.GetRoute(path, req.QueryString));

                        res.ContentEncoding = System.Text.Encoding.UTF8;
                        // The length is the UTF-8 byte count, not the character count; a reply
                        // containing "é" has one more byte than it has characters.
                        res.ContentLength64 = buffer.Length;
                        res.Close(buffer, true);

                    };
                    httpsv.OnPost += (sender, e) =>
                    {
                        HttpListenerRequest req = e.Request;
                        HttpListenerResponse res = e.Response;
                        String responseString = "";
                        var path = req.RawUrl;
                        res.ContentType = "application/json";

                        // The whole body is read as text before routing, and an empty body is
                        // passed on as an empty string.
                        using (var reader = new StreamReader(req.InputStream))
                        {
                            responseString = reader.ReadToEnd();
                        }

                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(SessionManager.PostRoute(path, req.QueryString, responseString));

                        
                        res.ContentEncoding = System.Text.Encoding.UTF8;
                        res.ContentLength64 = buffer.Length;
                        res.Close(buffer, true);
                    };
                    httpsv.AddWebSocketService<streaming>("/streaming", s =>
                    {
                        s.IgnoreExtensions = true;


                    });

                    httpsv.Start();
                    var released = httpsv.IsListening;

                    // Blocks the main thread while the server handles requests on its own threads;
                    // entering a line stops it.
                    Console.ReadLine();
                    httpsv.Stop();
                }
                catch (Exception e)
                {
                    dynamic output = new ExpandoObject();
                    output.message = e.Message;
                    output.DeviceID = deviceId;
                    var json = JsonConvert.SerializeObject(output);
                    json = SessionManager.ConstructJSON(true, json, -1);
                    PostMessage.SendPost(callbackUrl, json);
                    Console.WriteLine(json);
                }
            }
            else{
                dynamic output = new ExpandoObject();
                output.message = "Not enough arguments";
                output.Version = SessionManager.assemblyVersion;
                var json = JsonConvert.SerializeObject(output);
                json = SessionManager.ConstructJSON(true, json, -1);
                PostMessage.SendPost(callbackUrl, json);
                Console.WriteLine(json);

            }
            // Reached after a normal stop, after a caught exception, or when there are too few
            // arguments, so the callback gets an exit notice in each of those cases.
            dynamic exitMessage = new ExpandoObject();
            exitMessage.exit = "true";
            exitMessage.DeviceID = deviceId;
            var jsonLast = JsonConvert.SerializeObject(exitMessage);
            jsonLast   = SessionManager.ConstructJSON(false, jsonLast, -1);
            PostMessage.SendPost(callbackUrl, jsonLast);
        }
    }
}
