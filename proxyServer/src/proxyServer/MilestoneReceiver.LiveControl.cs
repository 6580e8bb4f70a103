using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using proxyServer.models;
using VideoOS.Platform;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.SDK.Platform;
using Newtonsoft.Json;

namespace proxyServer
{
    /// <summary>
    /// This class inherits Device and helps to recieve media streams of milestone video and 
    /// audio and send it to the client via a media stream socket.
    /// </summary>
    public partial class MilestoneReceiver : Device
    {
         /// <summary>
        /// Changes the profile of a camera based on the query string provided.
        /// </summary>
        /// <param name="queryString">The query string containing information such as camera ID, streaming ID, and profile.</param>
        /// <returns>A string representation of the result of the profile change operation.</returns>
        public override string ProfileChange(NameValueCollection queryString)
        {
            string camId = queryString["camid"];
            string streamingID = queryString["streamingid"];
            string profile = queryString["profile"];
            try
            {
                // Lookup is by exact key match on the streaming id, and FirstOrDefault yields null
                // when nothing matches, which selects the "cannot be applied" reply.
                var port = portList.Where(x => x.Key == streamingID)
                    .Select(x => x.Value).FirstOrDefault();
                if (port != null)
                {
                    // For Live devices, update the compression level of the JPEG source.
                    if (port.IsLive)
                    {
                        // The cast throws if a live port holds a source that is not a
                        // JPEGLiveSource, which lands in the catch.
                        JPEGLiveSource jpegSource = (JPEGLiveSource)port.JPEGSource;
                        // Convert.ToInt32 throws on a non-numeric profile, so the catch below
                        // returns errorCode -1; a missing profile converts to 0 instead of
                        // throwing.
                        jpegSource.Compression = Convert.ToInt32(profile);
                        // Init() comes after the compression change so the live source picks up
                        // the new value.
                        jpegSource.Init();

                        dynamic obj1 = new ExpandoObject();
                        obj1.errorCode = 0;
                        obj1.errorMessage = "Profile change applied for Live";
                        obj1.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(obj1);
                    }
                    else
                    {
                        dynamic obj1 = new ExpandoObject();
                        obj1.errorCode = 0;
                        obj1.errorMessage = "Profile change not applicable for playback";
                        obj1.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(obj1);
                    }
                }
                else
                {
                    // An unknown streaming id still answers with errorCode 0; only the message
                    // tells it apart from a successful change.
                    dynamic obj1 = new ExpandoObject();
                    obj1.errorCode = 0;
                    obj1.errorMessage = "Profile change cannot be applied";
                    obj1.DeviceID = deviceId;
                    return JsonConvert.SerializeObject(obj1);
                }
            }
            catch (Exception)
            {
                dynamic obj1 = new ExpandoObject();
                obj1.errorCode = -1;
                obj1.errorMessage = "Profile change Update failed";
                obj1.DeviceID = deviceId;
                return JsonConvert.SerializeObject(obj1);

            }
        }

        /// <summary>
        /// Method to return if the streaming socket is closed or opened.
        /// </summary>
        /// <param name="streamingID">The streamingID of the port</param>
        /// <returns>A bool which indicates if the streaming port is opened or closed</returns>
        public override bool SocketStatus(string streamingID)
        {
            var port = portList.Where(x => x.Key == streamingID)
                .Select(x => x.Value).FirstOrDefault();
            if (port != null)
            {
                // This does not probe the socket: for any known streaming id it sets the open flag
                // and reports true.
                port.IsStreamingSocketOpen = true;
                return true;
            }
            // False means only that no stream is registered under this id.
            return false;
        }

        /// <summary>
        /// Method to Retrieves camera information based on the streaming ID and updates the camera ID accordingly.
        /// </summary>
        /// <param name="streamingID">The streaming ID used to identify the camera.</param>
        /// <param name="camid">The camera ID to be updated.</param>
        /// <returns>
        /// Returns true if the camera ID is successfully retrieved and updated; otherwise, returns false.
        /// </returns>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            var port = portList.Where(x => x.Key == streamingID)
                .Select(x => x.Value).FirstOrDefault();
            if (port != null)
            {
                // camid is overwritten only when the id is found; on false the caller's value is
                // left as it was.
                camid = port.CamID;
                var tCPHelper = port.TCPHelper;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pauses or resumes the live playback of a video feed based on the provided streaming ID and pause state.
        /// </summary>
        /// <param name="streamingID">The unique identifier for the streaming feed.</param>
        /// <param name="isPause">A boolean value indicating whether to pause (<c>true</c>) or resume (<c>false</c>) the live playback.</param>
        /// <returns>
        /// Returns <c>true</c> if a stream with the given streaming ID exists; otherwise, <c>false</c>.
        /// </returns>
        public override bool LivePlayPause(string streamingID, bool isPause)
        {
            var port = portList.Where(x => x.Key == streamingID)
                .Select(x => x.Value).FirstOrDefault();
            if (port != null)
            {

                if (port.StreamingMediaType==StreamingMediaType.JPEG)
                {
                    (port.JPEGSource as JPEGLiveSource).LiveModeStart = !isPause;
                    // The "hh" format is a 12-hour clock with no AM/PM marker, so 09:00 and 21:00
                    // both print as 09.
                    string reply = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Live PLAYPAUSE ==>" + "isPause :" + isPause.ToString() + "SensorName :" + port.SensorName;
                    Logger.Log(SessionManager.ConstructJSON(false, reply, -1), LogType.WebSocketProcessing);

                }
                else
                {
                    (port.JPEGSource as RawLiveSource).LiveModeStart = !isPause;
                }
                // True means the id was found and the mode was set, not that frames have stopped
                // or resumed.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles notifications from the JPEG live event source and enqueues the status details.
        /// </summary>
        /// <param name="sender">The source of the event, expected to be of type <see cref="JPEGLiveSource"/>.</param>
        /// <param name="e">The event data containing the live status information.</param>
        private void JpegLiveEventSourceNotification(object sender, EventArgs e)
        {
            // statusEvent is not null-checked, so a non-LiveStatusEventArgs argument throws when
            // its flags are read.
            var statusEvent = e as LiveStatusEventArgs;
            var source = sender as JPEGLiveSource;

            // Events from sources without CustomData are dropped, since its first entry, the
            // streaming id, is the key the status is queued under.
            if (source != null && source.CustomData != null)
            {
                // Both the flags and the whole serialized event are queued, so clients get the
                // full status as well as its flags.
                EnqueueStatus(((object[])source.CustomData)[0].ToString(), new StatusContents(statusEvent.CurrentStatusFlags.ToString(), Newtonsoft.Json.JsonConvert.SerializeObject(statusEvent)));
            }
        }
    }
}
