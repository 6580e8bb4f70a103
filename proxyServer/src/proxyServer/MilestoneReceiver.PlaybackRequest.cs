/*
 * Turns Milestone playback frames into queued FrameContents items, and parses a playback request's
 * query string to start a session. Playback reads the camera, time range, streaming and image
 * options and passes them to PlaybackRewamp. WriteToPlayback and WriteToPlaybackold wrap each JPEG
 * frame and push it through Enqueue under the stream identifier, but only while the shared queue
 * field is non-null. Errors while building a frame are printed to the console and swallowed, so
 * one bad frame does not propagate to the caller.
 */
using System;
using System.Collections.Specialized;
using VideoOS.Platform.Data;
using System.Diagnostics;
using Newtonsoft.Json;
using WebSocketSharp.Net.WebSockets;
using WebSocketSharp;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.SDK;
using VideoOS.Platform.SDK.Media;
using System.Net.Http;
using VideoOS.Platform.Util;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Builds the frame around a zero-filled buffer of the JPEG's length, with 360 and 640
        /// hard-coded where WriteToPlayback passes the real height and width. The actual JPEG bytes
        /// travel only inside the JSON string stored in base64Image.
        /// </summary>
        public void WriteToPlaybackold(JPEGData jpegData, string streamIdentifier, TCPHelper tcpHelper, bool isIgnoreQueue = false)
        {
            try
            {
                int numArray = jpegData.Bytes.Length;
                Byte[] imageBuffers = new byte[numArray];

                if (queue != null)
                {
             
                    Console.WriteLine(string.Format("{0} : {1}", streamIdentifier, jpegData.DateTime));
                    var timestamp = DateTime.Now;
                    FrameContents Item = new FrameContents(imageBuffers, numArray, 360, 640, 25, 0, timestamp);
                    dynamic stuff = new System.Dynamic.ExpandoObject();
                    stuff.buffer = jpegData.Bytes;
                    stuff.timestamp = 0;
                    // Newtonsoft writes a byte array as a base64 string, so the result looks like
                    // {"buffer":"<base64>","timestamp":0}.
                    string base64Image = (string)JsonConvert.SerializeObject(stuff);

                    Item.base64Image = base64Image;
                    Enqueue(streamIdentifier.ToString(), Item);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Playback error: {0}", ex.Message);
                Console.WriteLine("Playback errorDetails: {0}", ex.StackTrace);
            }

        }
        /// <summary>
        /// Unlike the older variant, this passes the JPEG bytes directly and carries the recorded
        /// frame times and the streaming mode with the item.
        /// </summary>
        public void WriteToPlayback(JPEGData jpegData, string streamIdentifier, TCPHelper tcpHelper, StreamingMode mode, bool isNoTransit = false)
        {
            
            // With isNoTransit set, the frame is dropped before any work is done and nothing is
            // enqueued.
            if (isNoTransit) return;
            
            try
            {
                int numArray = jpegData.Bytes.Length;
                Byte[] imageBuffers = new byte[numArray];

                if (queue != null)
                {

                    // This is the enqueue time in UTC, separate from the recorded capture time
                    // passed two arguments later.
                    var timestamp = DateTime.Now.ToUniversalTime();
                    // The capture time and the next frame's time are both converted to UTC. The
                    // diagnosis reports a fixed 20 FPS and takes its size from the frame.
                    FrameContents Item = new FrameContents(jpegData.Bytes, numArray, jpegData.Height, jpegData.Width, -1, 0, timestamp, jpegData.DateTime.ToUniversalTime(), jpegData.NextDateTime.ToUniversalTime(), new StreamDiagnosis { FPS = 20, Width = jpegData.Width, Height = jpegData.Height }, mode);
                    Enqueue(streamIdentifier.ToString(), Item);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Playback error: {0}", ex.Message);
                Console.WriteLine("Playback errorDetails: {0}", ex.StackTrace);
            }

        }

        /// <summary>
        /// Returns the JSON result of PlaybackRewamp, or an invalid-arguments JSON message when
        /// camid or starttime is missing.
        /// </summary>
        public override string Playback(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string cameraId = queryString["camid"];
            string externalSensorId = queryString["externalSensorId"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];
            string streamingId = queryString["streamingid"];
            string streamingProtocolName = queryString["streamingprotocol"] ?? StreamingProtocolType.NONE.ToString();

            string streamingMediaType = queryString["streamingmediatype"];

            StreamingProtocolType streamingProtocolType;

           
            // A missing streamingprotocol falls back to the NONE name. Enum.Parse is
            // case-sensitive here and throws on an unknown name, and nothing in this method
            // catches that.
            streamingProtocolType = (StreamingProtocolType)(Enum.Parse(typeof(StreamingProtocolType), streamingProtocolName));
            // The media type always ends up as JPEG, because the later check assigns the same
            // value.
            StreamingMediaType streamingMediaType2 = StreamingMediaType.JPEG;
            


            // Each optional setting stays null when absent, blank or unparsable. For example,
            // width=abc leaves width null, and PlaybackRewamp receives null.
            int? width = null;
            int? height = null;
            int? fps = null;
            int? compression = null;
            bool? noTransmit = null;
            bool? includeDiagnostics = null;

            var widthStr = queryString["width"];
            var heightStr = queryString["height"];
            var fpsStr = queryString["fps"];
            var compressionStr = queryString["compression"];
            var noTransmitStr = queryString["notransmit"];
            var includeDiagnosticsStr = queryString["diagnostics"];

            if (!string.IsNullOrWhiteSpace(widthStr) && int.TryParse(widthStr, out var w))
            {
                width = w;
            }

            if (!string.IsNullOrWhiteSpace(heightStr) && int.TryParse(heightStr, out var h))
            {
                height = h;
            }

            if (!string.IsNullOrWhiteSpace(fpsStr) && int.TryParse(fpsStr, out var f))
            {
                fps = f;
            }

            if (!string.IsNullOrWhiteSpace(compressionStr) && int.TryParse(compressionStr, out var c))
            {
                compression = c;
            }

            if (!string.IsNullOrWhiteSpace(noTransmitStr) && bool.TryParse(noTransmitStr, out var nt))
            {
                noTransmit = nt;
            }

            if (!string.IsNullOrWhiteSpace(includeDiagnosticsStr) && bool.TryParse(includeDiagnosticsStr, out var id))
            {
                includeDiagnostics = id;
            }
            if (!string.IsNullOrWhiteSpace(streamingMediaType))
            {
                streamingMediaType2 = StreamingMediaType.JPEG;
            }
            // fileDump defaults to "false". bool.Parse accepts only true or false in any letter
            // case, so a value such as "1" throws.
            var dump = queryString["fileDump"] ?? "false";

            // Only camid and starttime are required. endtime, identifier and the other values may
            // reach PlaybackRewamp as null.
            if (cameraId != null && startTime != null)
            {
                return this.PlaybackRewamp(identifier, cameraId, externalSensorId, startTime, endTime, streamingId, streamingProtocolType, streamingMediaType2,
                    bool.Parse(dump), width, height, fps, compression, noTransmit, includeDiagnostics);
            }
            else
                return SessionManager.ConstructJSON(true, "Invalid arguments");
        }
    }
}
