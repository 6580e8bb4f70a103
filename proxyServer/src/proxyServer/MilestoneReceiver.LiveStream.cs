/*
 * Connects to a VideoOS platform server for live video and describes streaming capabilities to
 * clients. LiveStream hands every request to LiveStreamProcessorRewamp. getSelectedCamera logs in
 * to the server and stores its camera list in cameraListCache under the device id. Two helpers
 * report which capabilities and playback controls a client may use. The raw live-content handler
 * passes each received frame, minus its header, to the TCP clients that portList records for the
 * streaming id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using VideoOS.Platform;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using System.Net.WebSockets;
using System.Collections;
using VideoOS.Platform.Data;
using System.Runtime.InteropServices;

using proxyServer.models;
using proxyServer.Milestone;
using static proxyServer.Device;
using System.Windows.Forms;
using Newtonsoft.Json;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using Serilog;
using System.Configuration;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        public override string LiveStream(string cameraIdentifier, bool livePlay, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = false)
        {
            // Only the camera, play flag, streaming id, port range and media type are passed on;
            // every other argument is null or StreamingProtocolType.NONE, and disconnectCheck is
            // not forwarded.
            return this.LiveStreamProcessorRewamp(cameraIdentifier, null, livePlay, streamingid, startPort, endPort, streamingMediaType, null, null, null, null, null, null, StreamingProtocolType.NONE, null);
        }

        private void getSelectedCamera(string deviceId)
        {
            var networkCredentials = new NetworkCredential(deviceUser, devicePassword);

            int port;
            // If deviceHttpPort is null or not a number, such as "abc", the port becomes 443 when
            // httpsEnabled is true and 80 otherwise. The URI below always uses the http scheme,
            // even with port 443.
            if (!int.TryParse(deviceHttpPort, out port))
                port = httpsEnabled == true ? 443 : 80;

            Uri uri = new UriBuilder("http://" + (deviceIP ?? string.Empty).Trim() + ":" + port).Uri;

            Item milestoneServerItem;
            if ((bool)windowsAuth)
            {
                // The Windows-auth user context is needed only to load the site item, so it is
                // logged out right after; the item loaded with its credential cache is kept.
                UserContext userContext = VideoOS.Platform.SDK.MultiEnvironment.CreateSingleServerUserContext(deviceUser, devicePassword, true, uri, "XP");
                milestoneServerItem = VideoOS.Platform.SDK.MultiEnvironment.LoadSiteItem(uri, userContext.CredentialCache);
                VideoOS.Platform.SDK.MultiEnvironment.Logout(userContext);
            }
            else
            {
                // Without Windows auth, the device credentials are registered for this URI under
                // the "Basic" scheme.
                CredentialCache cc = new CredentialCache();
                cc.Add(uri, "Basic", networkCredentials);
                milestoneServerItem = VideoOS.Platform.SDK.Environment.LoadSiteItem(uri, cc);
            }
            // If the site item could not be loaded, nothing is added to the cache.
            if (milestoneServerItem != null)
            {
                List<Item> cameralist = GetCameraInfo.GetSelectedCameraList(VideoOS.Platform.Configuration.Instance.GetItem(milestoneServerItem.FQID));
                this.cameraListCache.Add(deviceId, cameralist);
            }
        }

        public string getControlportCapability(string capabilityString)
        {
            var splittedCapability = new ArrayList();
            foreach (var item in Enum.GetValues(typeof(Device.capability)))
            {
                // Enum names with no underscore are skipped. For a member named A_B, the text
                // before the first underscore is "A", so it matches a capabilityString of "A".
                int indexOfUnderscore = item.ToString().IndexOf('_');
                if (indexOfUnderscore != -1 && item.ToString().Substring(0, indexOfUnderscore) == capabilityString)
                    splittedCapability.Add(item.ToString());
            }

            dynamic jsonObject = new System.Dynamic.ExpandoObject();
            jsonObject.Capability = splittedCapability;

            // Serializes to an object of the form {"Capability":[...]}, with an empty array when
            // nothing matches.
            return JsonConvert.SerializeObject(jsonObject);
        }

        public object getPlaybackControls(StreamingMediaType _streamingMediaType)
        {
            dynamic vmsControls = new System.Dynamic.ExpandoObject();
            // VideoAudio streams get every control set to false. Other media types allow stepping
            // and plain forward/backward, but fast seek and speed control are always false.
            if (_streamingMediaType == StreamingMediaType.VideoAudio)
            {
                vmsControls.stepForward = false;
                vmsControls.stepBackward = false;
                vmsControls.forward = false;
                vmsControls.backward = false;
                vmsControls.fastForward = false;
                vmsControls.fastBackward = false;
                vmsControls.speedControl = false;
            }
            else
            {
                vmsControls.stepForward = true;
                vmsControls.stepBackward = true;
                vmsControls.forward = true;
                vmsControls.backward = true;
                vmsControls.fastForward = false;
                vmsControls.fastBackward = false;
                vmsControls.speedControl = false;
            }
            return vmsControls;
        }

        private void RawLiveSource_LiveContentEvent(object sender, EventArgs e, string streamingId, string ipEndPoint)
        {
            
            VideoOS.Platform.Live.LiveContentRawEventArgs rawLiveArgs = e as VideoOS.Platform.Live.LiveContentRawEventArgs;
            // The counter goes up for every event, including ones with no raw content.
            frameCount++;
            if (rawLiveArgs != null && rawLiveArgs.LiveContent != null)
            {
                try
                {
                    // If portList has no entry for this streaming id, portDetails is null and the
                    // send below throws into the catch.
                    PortDetails portDetails = this.portList.Where(x => x.Key == streamingId).Select(x => x.Value).FirstOrDefault();
                    var content = rawLiveArgs.LiveContent.Content;
                    // The first HEADER_SIZE bytes of each frame are skipped, so clients receive
                    // only content.Length - HEADER_SIZE bytes of payload.
                    portDetails.TCPHelper.SendFrameToClients(content, HEADER_SIZE, content.Length - HEADER_SIZE, false, null);
                }

                catch(Exception error1)
                {
                    // Errors are written to the console and not rethrown, so the frame is dropped
                    // and later events are still handled.
                    Console.WriteLine("Live error: {0}", error1.Message);
                    Console.WriteLine("Live errorDetails: {0}", error1.StackTrace);
                }
            }
        }
    }
}
