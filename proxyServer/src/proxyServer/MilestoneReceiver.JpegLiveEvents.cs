/*
 * Handles live JPEG frames from a VideoOS live source in two ways: one handler forwards each
 * frame's raw bytes to the clients of a TCPHelper, and the other wraps the frame in FrameContents
 * and enqueues it under its camera ID. Both handlers read an object[] from the frame's CustomData:
 * the camera ID at index 0, the TCPHelper at index 1 and a nullable flag at index 2. A true flag
 * drops the frame. Both handlers increment the shared frameCount field. Small helpers read a JSON
 * value by key, test an image format, and turn a PTZ query string into a call to the PTZ overload.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.WebSockets;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using Rectangle = System.Drawing.Rectangle;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Send errors are written to the console and not rethrown, so the live source keeps
        /// delivering frames.
        /// </summary>
        private void JpegLiveSourceLiveNotificationEvent(object sender, EventArgs e)
        {
            Console.WriteLine("Live Callback Event : {0}", DateTime.Now);

            LiveContentEventArgs args = e as LiveContentEventArgs;
           
            // The counter goes up before the null check, so callbacks with null args or an error
            // also count. The queue handler uses the same counter as its frame number.
            frameCount++;
            if (args != null)
            {
                if (args.LiveContent != null)
                {
                    // CustomData must be an object[] with at least three entries, and entry 2 must
                    // be a bool or null for the cast to succeed.
                    object[] customData = args.LiveContent.CustomData as object[];
                    object cameraID = customData[0];
                    TCPHelper tcpHelper = customData[1] as TCPHelper;
                    bool? sendExiFile = (bool?)customData[2];

                    // A true flag drops the frame, and its content is disposed before returning.
                    if (sendExiFile.HasValue && sendExiFile.Value)
                    {
                        args.LiveContent.Dispose();
                        return ;
                    }
                    try
                    {
                        
                        // The whole buffer is sent, from offset 0 for its full length.
                        tcpHelper.SendFrameToClients(args.LiveContent.Content, 0, args.LiveContent.Content.Length, false);


                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Live error: {0}", ex.Message);
                        Console.WriteLine("Live errorDetails: {0}", ex.StackTrace);
                    }

                    // Dispose runs after the send, even if SendFrameToClients threw. The early
                    // return above for a true flag disposes before returning.
                    args.LiveContent.Dispose();
                }
                else if (args.Exception != null)
                {
                 
                    // On this error path there is no content, so nothing is disposed.
                    Console.WriteLine(args.Exception.Message);
                    Console.WriteLine("args.Exception.Message)");
                }
            }

            return ;
        }

 
        /// <summary>
        /// This handler does the same work as the one above, but it builds a FrameContents and
        /// enqueues it by camera ID instead of sending over TCP. The outer try catches every
        /// exception, so the event source never sees one.
        /// </summary>
        private void JpegLiveSourceLiveNotificationEvent_DirectWebsocket(object sender, EventArgs e)
        {
            try
            {
                LiveContentEventArgs args = e as LiveContentEventArgs;

                frameCount++;
                if (args != null)
                {
                    if (args.LiveContent != null)
                    {
                        object[] customData = args.LiveContent.CustomData as object[];
                        object cameraID = customData[0];
                        // When this flag is true, the frame is dropped and its content is
                        // disposed.
                        bool? sendExiFile = (bool?)customData[2];

                        if (sendExiFile.HasValue && sendExiFile.Value)
                        {
                            args.LiveContent.Dispose();
                            return;
                        }
                        try
                        {
                            int length = args.LiveContent.Content.Length;
                            byte[] jpegData = new byte[length];

                            // A frame is queued only when the queue exists and the content is
                            // non-empty. Otherwise the handler logs the content's string form.
                            if (queue != null && args.LiveContent.Content.Length > 0)
                            {
                                // The sender may not be a JPEGLiveSource. In that case FPS keeps
                                // its default value.
                                JPEGLiveSource sourse = sender as JPEGLiveSource;
                                DateTime timeStamp = DateTime.Now;
                                StreamDiagnosis diagnostic = new StreamDiagnosis()
                                {
                                    Width = args.LiveContent.Width,
                                    Height = args.LiveContent.Height
                                };
                                if (sourse != null)
                                {
                                    diagnostic.FPS = sourse.FPS;
                                }

                                // The first timestamp is the capture time. The second is read
                                // again at construction, so the two can differ slightly. The frame
                                // number is the shared frameCount.
                                FrameContents frameContent = new FrameContents(args.LiveContent.Content, length, args.LiveContent.Height, args.LiveContent.Width, 25, frameCount, timeStamp, DateTime.Now, null, diagnostic, StreamingMode.LIVE);

                               // Frames whose pBuf comes back null are skipped without logging.
                               if (frameContent.pBuf != null)
                                {
                                    Enqueue(cameraID.ToString(), frameContent);
                                }
                            }
                            else
                            {
                                Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + "Args Livecontent :" + args.LiveContent?.ToString(), -1), LogType.WebSocketProcessing);

                            }
                        }

                        catch (Exception ex)
                        {
                            Console.WriteLine("Live error: {0}", ex.Message);
                            Console.WriteLine("Live errorDetails: {0}", ex.StackTrace);
                            Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + "Exception While Enqueue :" + ex.Message, -1), LogType.WebSocketProcessing);
                        }
                        // The content is disposed whether the enqueue succeeded, threw, or was
                        // skipped.
                        args.LiveContent.Dispose();
                    }
                    else if (args.Exception != null)
                    {
                        // This is a direct cast, so a sender of another type throws here, and the
                        // outer catch logs it. The item name is appended to the log when present.
                        JPEGLiveSource source = (JPEGLiveSource)sender;

                        Console.WriteLine(args.Exception.Message);
                        Console.WriteLine("args.Exception.Message)");
                        Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " : Args Exception : " + args.Exception.Message + " :" + (source != null && source.Item != null && !String.IsNullOrWhiteSpace(source.Item.Name) ? source.Item.Name : string.Empty), -1), LogType.WebSocketProcessing);

                        // An error message containing this exact text makes the process log and
                        // terminate with exit code 0. The catch only handles a failure of
                        // Environment.Exit itself.
                        if (args.Exception.Message.Contains("Argument 'name' has invalid value"))
                        {
                            try
                            {
                                Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " : Self exit initiated", -1), LogType.WebSocketProcessing);

                                Console.WriteLine("Self exit initiated");
                                Environment.Exit(0);
                            }
                            catch (Exception initEx)
                            {
                                Console.WriteLine("Exception in closing the Sender as well: {0}", initEx.Message);
                                Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " : init jpegsource after  Args Exception, : " + args.Exception.Message, -1), LogType.WebSocketProcessing);
                            }
                        }

                    }
                    else if (args.LiveContent == null)
                    {
                        // This branch is reached when the content and the exception are both null.
                        Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " : Args LiveContent null ", -1), LogType.WebSocketProcessing);
                    }
                }
                else
                {
                    Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " : Args null ", -1), LogType.WebSocketProcessing);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Live error: {0}", ex.Message);
                Console.WriteLine("Live errorDetails: {0}", ex.StackTrace);
                Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + "Exception in callback :" + ex.Message, -1), LogType.WebSocketProcessing);
            }
        }


        /// <summary>
        /// Returns the token's string form for an exact key match, or null when the key is absent.
        /// </summary>
        private static string GetJsonValueByKey(JObject jsonObject, string key)
        {
            if (jsonObject.TryGetValue(key, out JToken value))
            {
                return value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns true only for BMP, GIF, JPEG and PNG. ImageFormat.Equals compares the formats'
        /// Guid values.
        /// </summary>
        private static bool IsKnownImageFormat(ImageFormat format)
        {
            return format.Equals(ImageFormat.Bmp)
            || format.Equals(ImageFormat.Gif)
            || format.Equals(ImageFormat.Jpeg)
            || format.Equals(ImageFormat.Png);
        }

        /// <summary>
        /// Handle PTZ
        /// </summary>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public override string ptzControl(System.Collections.Specialized.NameValueCollection queryString)
        {
            // Reads the PTZ parameters from the query string and passes them to the
            // string-argument overload.
            string result = string.Empty;
            double momentSpeed = 0.1;
            string identifier, action, rectanglePTZ, camid, preset;

            identifier = queryString["identifier"];
            camid = queryString["camid"];
            action = queryString["action"];
            rectanglePTZ = queryString["rectanglePTZ"];
            preset = queryString["preset"];
            // TryParse writes 0 when momentSpeed is missing or not a number, so the 0.1 initial
            // value is replaced. For example, "0.5" gives 0.5 and "abc" gives 0.
            double.TryParse(queryString["momentSpeed"], out momentSpeed);

            // Only camid is required. The other values may be null and are passed on unchanged. A
            // missing camid returns an "Invalid arguments" JSON built with true and -1.
            if (camid != null)
            {
                result = this.ptzControl(identifier, camid, action, rectanglePTZ, preset, momentSpeed);
            }
            else
                result = SessionManager.ConstructJSON(true, "Invalid arguments", -1);

            return result;
        }
    }
}
