/*
 * Connects a proxy-side device to a video management server through the VideoOS.Platform SDK and
 * starts live streams from it. The static constructor sets up the SDK once for the process, and
 * each instance's constructor builds a per-identifier map from sensor channels to external sensor
 * ids out of a JSON list. Connect registers credentials, logs in, fills the camera cache when it
 * has no entry for this device and reports the outcome as a JSON string. LiveStream turns
 * query-string values into typed, optional stream settings and passes them to
 * LiveStreamProcessorRewamp.
 */
using NAudio.Mixer;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using proxyServer;
using proxyServer.models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using WebSocketSharp;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        private uint frameCount = 0;
        private OutgoingSpeakerController _outgoingSpeakerController = null;
        private WaveInEvent waveInEvent = null;
        private Item _speaker;
        private static readonly int HEADER_SIZE = 32;

        /// <summary>
        /// A static constructor runs once per type, before the first instance is created or any
        /// static member is used, so the SDK environments are initialized before any Connect or
        /// LiveStream call.
        /// </summary>
        static MilestoneReceiver()
        {
            // For using these libraries outside of the integration plugin base class
            VideoOS.Platform.SDK.Environment.Initialize();
            VideoOS.Platform.SDK.UI.Environment.Initialize();
            VideoOS.Platform.SDK.Media.Environment.Initialize();
            VideoOS.Platform.SDK.Export.Environment.Initialize();


            EnvironmentManager.Instance.EnvironmentOptions["HardwareDecodingMode"] = "Auto"; // "Auto", "On", "Off" or "Nvidia"
        }
        IDictionary<string, PortDetails> portList = new Dictionary<string, PortDetails>();
        List<ActionListDetails> actionList = new List<ActionListDetails>();
        /// <summary>
        /// Maps an identifier to the channel dictionary built by AddSensorList, whose keys are int
        /// channel ids and whose values are external sensor id strings, stored through the
        /// non-generic IDictionary interface.
        /// </summary>
        IDictionary<string, IDictionary> sensorDetails = new Dictionary<string, IDictionary>();
        IDictionary<string, ProfileListDetails> profileList = new Dictionary<string, ProfileListDetails>();

        /// <summary>
        /// Keyed by deviceId; Connect checks it to decide whether the camera list must be loaded.
        /// </summary>
        IDictionary<string, List<Item>> cameraListCache = new Dictionary<string, List<Item>>();



        /// <summary>
        /// Expects "sensorList" to hold a JSON array. A new map is built unless the identifier
        /// already has a non-null entry.
        /// </summary>
        public MilestoneReceiver(NameValueCollection collection) : base(collection)
        {
            string identifier = collection.Get("identifier");
            string sensorList = collection.Get("sensorList");
            if (sensorDetails.Count > 0)
            {
                if ((!sensorDetails.ContainsKey(identifier)) || (sensorDetails[identifier] == null))
                {
                    AddSensorList(identifier, sensorList);
                }
            }
            else
            {
                AddSensorList(identifier, sensorList);
            }


        }

        /// <summary>
        /// Runs on the finalizer thread when the garbage collector reclaims the instance, so the
        /// timing of the StopPlay call is not predictable.
        /// </summary>
        ~MilestoneReceiver()
        {
            StopPlay();
        }
        /// <summary>
        /// Each array element must be a JSON object with a "channelId". Elements without
        /// "uniqueIdFromExternalSensor" are skipped.
        /// </summary>
        void AddSensorList(string identifier, string sensorlist)
        {
            JArray newArray = JArray.Parse(sensorlist);
            IDictionary<int, string> channelList = new Dictionary<int, string>();
            int i = 0;
            while (i <= newArray.Count - 1)
            {
                JObject o = JObject.Parse(newArray[i].ToString());
                // This read sits outside the try, so an element lacking "channelId" throws out of
                // the whole method.
                string channelId = o["channelId"].ToString();

                if (o["uniqueIdFromExternalSensor"] != null)
                {
                    string externalSensorId = o["uniqueIdFromExternalSensor"].ToString();

                    try
                    {
                        // A non-numeric channelId throws here and is only written to the console,
                        // so that element is dropped and the loop goes on.
                        int channelIdInt = Convert.ToInt32(channelId);
                        // With duplicate channel ids the last one wins. For example,
                        // [{"channelId":"1","uniqueIdFromExternalSensor":"A"},{"channelId":"1","uniqueIdFromExternalSensor":"B"}]
                        // ends as {1: "B"} and logs the update once.
                        if (!channelList.ContainsKey(channelIdInt))
                        {
                            channelList.Add(channelIdInt, externalSensorId);
                        }
                        else
                        {
                            // Key already exists, update the value
                            channelList[channelIdInt] = externalSensorId;
                            Logger.Log($"Channel ID {channelIdInt} already exists in sensor list, updated", LogType.Default);

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("connect error: {0}", ex.Message));
                        Console.WriteLine(string.Format("connect errorDetails: {0}", ex.StackTrace));
                    }
                }

                i = i + 1;
            }
            // A second call for the same identifier replaces the whole channel map instead of
            // merging into it.
            if (sensorDetails.ContainsKey(identifier))
            {
                Logger.Log($"SensorDetails already contains identifier: {identifier}, updated", LogType.Default);
                sensorDetails[identifier] = (IDictionary)channelList;
            }
            else
                sensorDetails.Add(identifier, (IDictionary)channelList);
        }
        /// <summary>
        /// Returns a JSON string with "error" as the string "true" or "false", plus "message",
        /// "DeviceID" and "controlPort". The ref status ends true only when the SDK reports a
        /// logged-in session.
        /// </summary>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            Console.WriteLine("Connect: Start " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
            // The status and reply start as failure, so any path that exits early through an
            // exception still reports an error.
            status = false;
            dynamic jsonResp = new ExpandoObject();
            jsonResp.error = "true";
            jsonResp.message = "Internal error";
            jsonResp.DeviceID = deviceId;
            jsonResp.controlPort = $"ws://localhost:{BaseServer.port}/controls" ;

            

            try
            {
                NetworkCredential cred = new NetworkCredential(this.deviceUser, this.devicePassword); // Credentials
                int portNo;
                // A missing or non-numeric port falls back by scheme. For example, deviceHttpPort
                // "abc" with httpsEnabled true gives port 443, and with it false gives 80.
                if (int.TryParse(this.deviceHttpPort, out portNo))
                {
                    // nothing to do.
                }
                else
                {
                    portNo = (httpsEnabled == true) ? 443 : 80;
                }
                // The scheme is written out, or a host name such as "localhost:80" would parse as
                // scheme and path; the result is an http uri even when httpsEnabled is true, and
                // only the port reflects https.
                string uriString = $"http://{(deviceIP ?? string.Empty).Trim()}:{portNo}" ;
                Uri uri = new UriBuilder(uriString).Uri;
                // windowsAuth must have a value here, since .Value on an empty nullable throws.
                // Windows authentication passes the credential directly, while the other path
                // binds it to this uri under the "Basic" scheme.
                if(windowsAuth.Value)
                {
                    VideoOS.Platform.SDK.Environment.AddServer(uri, cred);
                }
                else
                {
                    CredentialCache cc = new CredentialCache();
                    cc.Add(uri, "Basic", cred);
                    VideoOS.Platform.SDK.Environment.AddServer(uri, cc);
                }
                
                Console.WriteLine("Connect: Before Login " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                VideoOS.Platform.SDK.Environment.Login(uri, new Guid("{00000000-0000-0000-0000-000000000000}"), "SydaRel MileStone Local", "1.0.2", "Genesis WELTEFEN");
                Console.WriteLine("Connect: After Login " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));
                // The same login result is stored both in the caller's status and in the
                // instance's deviceConnectionState.
                status = this.deviceConnectionState = VideoOS.Platform.SDK.Environment.IsLoggedIn(uri);
                if (status == true)
                {
                    // FirstOrDefault on a dictionary yields a default KeyValuePair whose Key is
                    // null when nothing matches, so a null Key means deviceId is not yet cached
                    // and the cameras are fetched.
                    if (cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault().Key == null)
                    {
                        getSelectedCamera(deviceId);
                    }
                    Console.WriteLine("Connect: After Camera List " + DateTime.Now.ToString());


                    jsonResp.error = "false";
                    jsonResp.message = "Device connected";

                }
                else
                {
                    jsonResp.error = "true";
                    jsonResp.message = "Connection failed:";
                }        
            }
            catch (VideoOS.Platform.SDK.Platform.ServerNotFoundMIPException ex)
            {
                Console.WriteLine("Server not found: " + ex.Message);
                Console.WriteLine("Server not found: {0}", ex.StackTrace);
                jsonResp.error = "true";
                jsonResp.message = string.Format("Connection Failed:{0}", ex.Message);
            }
            catch (VideoOS.Platform.SDK.Platform.InvalidCredentialsMIPException ex)
            {
                Console.WriteLine("Invalid credentials for: " + ex.Message);
                Console.WriteLine("connect errorDetails: {0}", ex.StackTrace);
                jsonResp.error = "true";
                jsonResp.message = string.Format("Connection Failed:{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("connect error: {0}", ex.Message));
                Console.WriteLine(string.Format("connect errorDetails: {0}", ex.StackTrace));
                jsonResp.error = "true";
                jsonResp.message = string.Format("Connection Failed:{0}", ex.Message);
            }
            Console.WriteLine("Connect: End " + DateTime.Now.ToString());
            return (string)JsonConvert.SerializeObject(jsonResp);
        }
        /// <summary>
        /// Reads stream settings from the query string and forwards them. A malformed protocol,
        /// control flag or port throws rather than returning the "Invalid arguments" reply.
        /// </summary>
        public override string LiveStream(NameValueCollection queryString)
        {
            Console.WriteLine("LiveStream: Start " + DateTime.Now.ToString());
            string identifier = queryString["identifier"];
            string camid = queryString["camid"];
            string externalSensorId = queryString["externalSensorId"];

            string streamingid = queryString["streamingid"];
            string profile = queryString["profile"];
            string streamingprotocol = queryString["streamingprotocol"];
            string startPort = queryString["startPort"];
            string endPort = queryString["endPort"];
            // Without a "streamingprotocol" value the protocol becomes "NONE"; Enum.Parse below is
            // case-sensitive and throws for a name StreamingProtocolType does not define.
            streamingprotocol = (streamingprotocol == null) ? "NONE" : streamingprotocol; // NG-3257
            string streamingmediatype = queryString["streamingmediatype"];
            StreamingMediaType mediaType = StreamingMediaType.JPEG;
            string control = queryString["control"];
            // A missing "control" defaults to "true", so bool.Parse later only sees supplied
            // values, which must be "true" or "false" in any letter case.
            control = (control == null) ? "true" : control;
            int? width = null;
            int? height = null;
            int? fps = null;
            int? compression = null;
            bool? notransmit = null;
            bool? keyframesonly = null;
            bool? ispropertychangeonly = null;


            string w = queryString["width"];
            string h = queryString["height"];
            string f = queryString["fps"];
            string c = queryString["compression"];
            string n = queryString["notransmit"];
            string k = queryString["keyframesonly"];
            string p = queryString["ispropertychangeonly"];

            int intValue;
            // Optional settings stay null when they are absent, blank or unparsable. For example,
            // width "640" gives 640, while width "abc" leaves width null.
            if (!string.IsNullOrWhiteSpace(w) && int.TryParse(w, out intValue))
            {
                width = intValue;
            }

            if (!string.IsNullOrWhiteSpace(h) && int.TryParse(h, out intValue))
            {
                height = intValue;
            }

            if (!string.IsNullOrWhiteSpace(f) && int.TryParse(f, out intValue))
            {
                fps = intValue;
            }
            if (!string.IsNullOrWhiteSpace(c) && int.TryParse(c, out intValue))
            {
                compression = intValue;
            }
            bool boolValue;
            if (!string.IsNullOrWhiteSpace(n) && bool.TryParse(n, out boolValue))
            {
                notransmit = boolValue;
            }
            if (!string.IsNullOrWhiteSpace(k) && bool.TryParse(k, out boolValue))
            {
                keyframesonly = boolValue;
            }
            if (!string.IsNullOrWhiteSpace(p) && bool.TryParse(p, out boolValue))
            {
                ispropertychangeonly = boolValue;
            }

            StreamingProtocolType playstreamprotocol = (StreamingProtocolType)Enum.Parse(typeof(StreamingProtocolType), streamingprotocol);
            if (!string.IsNullOrWhiteSpace(streamingmediatype))
            {
                mediaType = StreamingMediaType.JPEG;
            }
            // After the default above, control is never null, so only a missing camid leads to the
            // error reply.
            if (control != null && camid != null)
            {
                Console.WriteLine("LiveStream: Before calling LiveStream Processor " + DateTime.Now.ToString());
                // Convert.ToInt32 turns a missing startPort or endPort (null) into 0, and throws
                // FormatException for non-numeric text.
                return LiveStreamProcessorRewamp(camid, externalSensorId, bool.Parse(control), streamingid, Convert.ToInt32(startPort), Convert.ToInt32(endPort), mediaType, width, height, fps, compression, notransmit, keyframesonly, playstreamprotocol, ispropertychangeonly);

            }
            else
            {
                return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
            }
        }
    }
}
