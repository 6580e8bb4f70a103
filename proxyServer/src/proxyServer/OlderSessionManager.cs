/*
 * Routes request paths to handlers that act on connected devices, which are kept in a static table
 * keyed by identifier. GetRoute and PostRoute turn the path's query string (and for PostRoute also
 * a JSON body) into a NameValueCollection and pick a handler from the path. Each handler checks
 * its required keys, looks the identifier up in the shared table, calls the matching method on the
 * stored Device, stamps its access time and returns that method's string. Connect is the only
 * handler that adds entries and Disconnect the only one that removes them, so a connect must
 * succeed before any other identifier-based request can reach a device. Errors raised here are
 * wrapped by ConstructJSON into a small JSON envelope.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Remoting.Contexts;

namespace proxyServer
{
    public class SessionManager
    {

        /// <summary>
        /// Maps each connected identifier to its Device object. It is static, so every request in
        /// the process sees the same entries. Other identifier-based handlers only look entries up,
        /// and any missing key yields the "does not get connected" reply.
        /// </summary>
        public static Hashtable instances = new Hashtable();
        public static Hashtable WebSockets = new Hashtable();
        public static Hashtable routes = new Hashtable();

        public static string instanceId = null;
        public static string callBackUrl = null;

        /// <summary>
        /// Both values are captured once, when the type is initialised, and are reported by Version
        /// and pingpong.
        /// </summary>
        public static string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static int pid = System.Diagnostics.Process.GetCurrentProcess().Id;


        /// <summary>
        /// Builds the reply envelope as an ExpandoObject and serialises it with Json.NET. errorCode
        /// is only added when errorFlag is true. So ConstructJSON(true, "Invalid arguments") gives
        /// errorFlag true, errorCode -1 and response "Invalid arguments", while
        /// ConstructJSON(false, "ok") gives only errorFlag false and response "ok".
        /// </summary>
        public static string ConstructJSON(bool errorFlag, string message, int errorCode = -1)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            response.errorFlag = errorFlag;

            if (errorFlag)
            {
                response.errorCode = errorCode;
            }
            // The message is always stored as a string. When a caller passes JSON text, as Version
            // and pingpong do, it appears as an escaped string inside the envelope.
            response.response = message;

            return JsonConvert.SerializeObject(response);

        }

        /// <summary>
        /// Needs both "identifier" and "type". The type is compared case-insensitively, so
        /// "DorderixVision" and "hikvision" are handled the same way. An identifier that is already
        /// present is refused, so a caller must disconnect before reconnecting under the same key.
        /// </summary>
        private static string Connect(NameValueCollection queryString)
        {
            // This local hides the static instanceId field of the same name, so the field is not
            // set here.
            string instanceId = queryString["identifier"];
            string deviceType = queryString["type"];


            if (instanceId != null && deviceType != null)
            {
                // The duplicate check runs before the type check, so an identifier already in the
                // table is refused whatever type is requested.
                if (instances.ContainsKey(instanceId))
                    return ConstructJSON(true, "Identifier already connected. Please disconnect first in order to re-connect");
                // Dahua requests are answered before any device object is built, so nothing is
                // stored for them.
                if (deviceType.ToLower() == "dahua")
                {
                    return ConstructJSON(true, "Not Implemented");

                }
                else if (deviceType.ToLower() == "hikvision")
                {
                    // The whole query collection is handed to the device constructor, so
                    // parameters beyond identifier and type reach it unchanged.
                    Device genericHikvision = new hikvision(queryString);
                    bool faultFlag = false;
                    // Only the ref flag is read afterwards. The returned string goes back to the
                    // caller as it is, whatever it contains.
                    string ret = genericHikvision.Connect(false, ref faultFlag, "");
                    // The device is stored only when the call sets the flag to true. Otherwise
                    // nothing is kept, and the same identifier can be tried again at once.
                    if (faultFlag)
                    {
                        // Access time and state are set before the entry is added, so a later
                        // lookup sees a device already marked as connected.
                        genericHikvision.SetLastAccess();
                        genericHikvision.deviceConnectionState = true;
                        instances.Add(instanceId, genericHikvision);
                    }
                    return ret;

                }
                else
                {
                    return ConstructJSON(true, "Not Implemented");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Disconnect(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];

            if (instanceId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    // The cast holds because Connect only ever stores Device objects under these
                    // keys.
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    string ret = instance.Disconnect(ref faultFlag);
                    // The entry is removed only when the device call sets the flag to true.
                    // Otherwise it stays in the table and keeps blocking a new Connect with this
                    // identifier.
                    if (faultFlag)
                    {
                        instance.SetLastAccess();
                        instance.deviceConnectionState = false;
                        instances.Remove(instanceId);
                    }
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string LiveStream(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string control = queryString["control"];
            // cameraid is not required and is passed on as null when absent.
            if (instanceId != null && control != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    // bool.Parse accepts "true" or "false" in any letter case. Any other value
                    // throws a FormatException that is not caught here or in GetRoute. The ref
                    // flag is not read, so the access time is stamped and the device reply
                    // returned either way.
                    string ret = instance.LiveStream(cameraId, bool.Parse(control), ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string LiveControl(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string streamId = queryString["streamid"];
            string cameraId = queryString["cameraid"];
            string flag = queryString["flag"];
            string options = queryString["options"];

            // streamid, cameraid and flag are required. options may be absent and is then passed
            // on as null.
            if (instanceId != null && streamId != null && cameraId != null && flag != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    // flag must be a decimal integer: "2" becomes 2, while "x" or an empty value
                    // throws from int.Parse.
                    string ret = instance.LiveControl(streamId, cameraId, int.Parse(flag), options, ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Playback(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];
            // endtime is optional and reaches the device as null when missing; starttime is
            // required.
            if (instanceId != null && cameraId != null && startTime != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    // The times are forwarded as raw strings. Their format is left entirely to the
                    // device implementation.
                    string ret = instance.Playback(cameraId, startTime, endTime, ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string PlaybackControl(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string streamId = queryString["streamid"];
            string cameraId = queryString["cameraid"];
            string flag = queryString["flag"];
            string options = queryString["options"];

            if (instanceId != null && streamId != null && cameraId != null && flag != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    string ret = instance.PlaybackControl(streamId, cameraId, int.Parse(flag), options, ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string ClipList(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string startTime = queryString["starttime"];
            string endTime = queryString["endtime"];
            // Same required keys as Playback: identifier, cameraid and starttime, with endtime
            // optional.
            if (instanceId != null && cameraId != null && startTime != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    string ret = instance.ClipList(cameraId, startTime, endTime, ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }

        }

        private static string AudioAnnoucementControl(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string state = queryString["state"];

            // cameraid is optional here, so a null camera id can reach the device.
            if (instanceId != null && state != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    // state must be "true" or "false"; any other text makes bool.Parse throw.
                    string ret = instance.AudioAnnoucementControl(cameraId, bool.Parse(state.ToLower()), ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string AudioPlayControl(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string state = queryString["state"];
            string path = queryString["path"];
            // path is required alongside state, while cameraid may still be absent.
            if (instanceId != null && state != null && path != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    bool faultFlag = false;
                    string ret = instance.AudioPlayControl(cameraId, bool.Parse(state.ToLower()), path, ref faultFlag);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Health(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string level = queryString["level"];
            if (instanceId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // A missing level defaults to 0; "3" gives 3, and non-numeric text throws from
                    // int.Parse. No ref flag is involved in this call.
                    string ret = instance.Health((level != null) ? int.Parse(level) : 0);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Capability(NameValueCollection queryString)
        {
            string Type = queryString["type"];
            string instanceId = queryString["identifier"];
            string level = queryString["level"];
            // The identifier is checked first. type is only consulted when there is no identifier,
            // and then only to choose "Not Implemented" over "Invalid arguments".
            if (instanceId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // level is handled as in Health, defaulting to 0 when absent.
                    string ret = instance.Capability((level != null) ? int.Parse(level) : 0);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else if (Type != null)
            {
                return ConstructJSON(true, "Not Implemented");
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Status(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string level = queryString["level"];
            if (instanceId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // Same level handling as Health and Capability.
                    string ret = instance.Status((level != null) ? int.Parse(level) : 0);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string QuadPic(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string quadids = queryString["quadids"];
            if (instanceId != null && quadids != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // quadids is passed through as one raw string without being split or checked.
                    string ret = instance.QuadPic(quadids);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Snapshot(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string cameraId = queryString["cameraid"];
            string timevalue = queryString["time"];
            if (instanceId != null && cameraId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // A missing time becomes an empty string rather than null before reaching the
                    // device.
                    string ret = instance.Snapshot(cameraId, (timevalue != null) ? timevalue : "");
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Arming(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string flag = queryString["flag"];
            string state = queryString["state"];
            if (instanceId != null && flag != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    // flag must parse as an integer. A missing state becomes false, while a
                    // present state must parse as a boolean.
                    string ret = instance.Arming(int.Parse(flag), (state != null) ? bool.Parse(state.ToLower()) : false);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }

        private static string Relay(NameValueCollection queryString)
        {
            string instanceId = queryString["identifier"];
            string relayId = queryString["relayid"];
            string flag = queryString["flag"];
            string state = queryString["state"];
            // relayid and flag are required; state follows the same default-to-false rule as
            // Arming.
            if (instanceId != null && relayId != null && flag != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    Device instance = (Device)instances[instanceId];
                    string ret = instance.Relay(relayId, int.Parse(flag), (state != null) ? bool.Parse(state.ToLower()) : false);
                    instance.SetLastAccess();
                    return ret;
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }


        private static string Version(NameValueCollection queryString)
        {
            string Type = queryString["type"];
            string instanceId = queryString["identifier"];
            // With a connected identifier the reply reports the assembly version and process id.
            // SDKVersion, Model and FirmwareVersion are filled with empty strings, without
            // querying the device or stamping its access time.
            if (instanceId != null)
            {
                if (instances.ContainsKey(instanceId))
                {
                    dynamic response = new System.Dynamic.ExpandoObject();
                    response.message = "pong";
                    response.AssemblyVersion = assemblyVersion;
                    response.PID = pid;
                    response.SDKVersion = "";
                    response.Model = "";
                    response.FirmwareVersion = "";

                    var returnvalue = JsonConvert.SerializeObject(response);

                    // The payload is serialised first and then passed as the message. The
                    // envelope's response field therefore holds the payload as a JSON string, not
                    // as a nested object.
                    return ConstructJSON(false, returnvalue);
                }
                else
                {
                    return ConstructJSON(true, "Requested Identifier does not get connected");
                }

            }
            else if (Type != null)
            {
                dynamic response = new System.Dynamic.ExpandoObject();
                response.message = "pong";
                response.AssemblyVersion = assemblyVersion;
                response.PID = pid;
                response.SDKVersion = "";

                var returnvalue = JsonConvert.SerializeObject(response);

                return ConstructJSON(false, returnvalue);
            }
            else
            {
                return ConstructJSON(true, "Invalid arguments");
            }
        }


        /// <summary>
        /// Needs no parameters or connected device, so it can check that the process answers at
        /// all.
        /// </summary>
        private static string pingpong()
        {
            dynamic response = new System.Dynamic.ExpandoObject();

            response.message = "pong";
            response.AssemblyVersion = assemblyVersion;
            response.PID = pid;

            var returnvalue = JsonConvert.SerializeObject(response);

            return ConstructJSON(false, returnvalue);
        }

        /// <summary>
        /// When a collection is supplied, the path's own query is not parsed. The path must still
        /// contain the route name with its '?' to be dispatched.
        /// </summary>
        public static string GetRoute(string path, NameValueCollection queryString = null)
        {

            if (queryString == null)
            {
                queryString = new NameValueCollection();
                // Parsing only happens when there is exactly one '?'. "/connect?a=1?b=2" splits
                // into three parts, and no keys are read.
                string[] queryStrings = path.Split(new char[] { '?' });

                if (queryStrings.Length == 2 && queryStrings[1] != null)
                {
                    string[] queryitems = queryStrings[1].Split(new char[] { '&' });

                    foreach (string querytem in queryitems)
                    {
                        // Only the first two pieces are used. "k=a=b" yields value "a", and an
                        // item without '=' is skipped.
                        string[] queryObj = querytem.Split(new char[] { '=' });

                        if (queryObj.Length > 1)
                        {
                            // Keys lose leading and trailing '?' and spaces. No URL decoding is
                            // applied, so "%20" stays as written.
                            var key = queryObj[0].Trim(new char[] { '?', ' ' });

                            var value = queryObj[1].Trim();

                            // NameValueCollection.Add joins repeated keys with a comma, so
                            // "identifier=a&identifier=b" reads back as "a,b". Lookups with the
                            // default constructor ignore key case.
                            queryString.Add(key, value);
                        }
                    }
                }
            }


            // This default is returned when no prefix below matches.
            var response = ConstructJSON(true, "Route not found/implemented");

            // Tests run in order and the first match wins. Each route except ping needs '?' right
            // after its name, so a bare "/connect" falls to the default. "/playbackcontrol?" is
            // not taken by the "/playback?" test, because the character after "playback" differs.
            if (path.StartsWith("/connect?"))
            {

                response = Connect(queryString);

            }
            else if (path.StartsWith("/disconnect?"))
            {
                response = Disconnect(queryString);
            }
            else if (path.StartsWith("/version?"))
            {
                response = Version(queryString);
            }
            else if (path.StartsWith("/health?"))
            {
                response = Health(queryString);

            }
            else if (path.StartsWith("/capability?"))
            {
                response = Capability(queryString);
            }
            else if (path.StartsWith("/status?"))
            {
                response = Status(queryString);
            }
            else if (path.StartsWith("/livestream?"))
            {
                response = LiveStream(queryString);
            }
            else if (path.StartsWith("/playback?"))
            {
                response = Playback(queryString);
            }
            else if (path.StartsWith("/clipinfo?"))
            {
                response = ClipList(queryString);
            }
            else if (path.StartsWith("/quadpicture?"))
            {
                response = QuadPic(queryString);
            }
            else if (path.StartsWith("/getsnapshot?"))
            {
                response = Snapshot(queryString);
            }
            else if (path.StartsWith("/livecontrol?"))
            {
                response = LiveControl(queryString);
            }
            else if (path.StartsWith("/playbackcontrol?"))
            {
                response = PlaybackControl(queryString);
            }
            else if (path.StartsWith("/arming?"))
            {
                response = Arming(queryString);
            }
            else if (path.StartsWith("/audiotalk?"))
            {
                response = AudioAnnoucementControl(queryString);
            }
            else if (path.StartsWith("/audioplay?"))
            {
                response = AudioPlayControl(queryString);
            }
            else if (path.StartsWith("/relay?"))
            {
                response = Relay(queryString);
            }
            else if (path.StartsWith("/ping"))
            {
                response = pingpong();
            }

            return response;
        }

        public static string PostRoute(string path, NameValueCollection queryString = null, string content = null)
        {

            // Query parsing here follows the same rules as in GetRoute: one '?', '&' between
            // items, and only the first two '=' pieces used.
            if (queryString == null)
            {
                queryString = new NameValueCollection();
                string[] queryStrings = path.Split(new char[] { '?' });

                if (queryStrings.Length == 2 && queryStrings[1] != null)
                {
                    string[] queryitems = queryStrings[1].Split(new char[] { '&' });

                    foreach (string querytem in queryitems)
                    {
                        string[] queryObj = querytem.Split(new char[] { '=' });

                        if (queryObj.Length > 1)
                        {
                            var key = queryObj[0].Trim(new char[] { '?', ' ' });

                            var value = queryObj[1].Trim();

                            queryString.Add(key, value);
                        }
                    }
                }
            }

            // Body values are merged into the same collection after the query values. A key
            // present in both ends up as "query,body".
            if (content != null)
            {

                // Malformed JSON, a null result, or any other exception while merging is
                // swallowed. Routing then continues with whatever keys were added before the
                // failure.
                try
                {
                    dynamic data = JsonConvert.DeserializeObject(content);

                    // Only a top-level JSON object is merged; arrays and bare values are ignored.
                    if (data.GetType() == typeof(JObject))
                    {
                        foreach (dynamic res in data)
                        {
                            // Values go through ToString: a string gives its text, true gives
                            // "True" (which bool.Parse still accepts), and a nested object gives
                            // its JSON text.
                            queryString.Add(res.Name.ToString(), res.Value.ToString());
                        }
                    }

                }
                catch (Exception)
                {

                }
            }

            var response = ConstructJSON(true, "Route not found/implemented");

            // EndsWith means a path with a query such as "/connect?identifier=x" does not match.
            // Only a path ending in "/connect" reaches Connect, taking its keys from a passed
            // collection or from the body.
            if (path.EndsWith("/connect"))
            {
                response = Connect(queryString);
            }
            return response;

        }

    }


}
