/*
 * Builds a fixed JSON list of three stream profiles (High, Medium, Low), each with a string value
 * and a default flag, for callers of this receiver.
 */
using System;
using System.Collections;
using System.Dynamic;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Live;
using VideoOS.Platform.Util;
using VideoOS.Platform.SDK.Media;
using VideoOS.Platform.SDK.Export;
using Newtonsoft.Json;
using System.Net.Http;

using System.Web;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        public string getProfile(bool isLive)
        {
            Dictionary<String, ProfileListDetails> profiles = new Dictionary<String, ProfileListDetails>();
            profiles.Add("High", new ProfileListDetails("High", "100", true));
            profiles.Add("Medium", new ProfileListDetails("Medium", "75", false));
            profiles.Add("Low", new ProfileListDetails("Low", "50", false));

            ArrayList profilelist = new ArrayList();
            foreach (KeyValuePair<String, ProfileListDetails> item in profiles)
            {
                // Json.NET writes an ExpandoObject's members as object properties, so each entry
                // becomes a flat JSON object.
                dynamic jsonObj = new ExpandoObject();
                jsonObj.name = item.Key;
                // The value is stored as a string, so it serializes as "100", not 100.
                jsonObj.value = item.Value.Value;
                jsonObj.isDefault = item.Value.IsDefault;
                profilelist.Add(jsonObj);
            }
            dynamic jsonData = new ExpandoObject();
            jsonData.profile = profilelist;
            // Produces {"profile":[{"name":"High","value":"100","isDefault":true}, ...]}.
            return JsonConvert.SerializeObject(jsonData);
        }
    }
}
