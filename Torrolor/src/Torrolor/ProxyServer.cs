/*
 * Sends a string body by HTTP POST to a given URI and returns the status code's enum name as text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NETSDKHelper;
using Torrolor.ProxyManager;
using Torrolor.Utils;

namespace Torrolor
{
    class ProxyServer
    {

        public static string Post(string baseUri, string content) {
            try {
                using (var client = new HttpClient()) {
                    client.BaseAddress = new Uri(baseUri);
                    StringContent httpContent = new StringContent(content);
                    // Posting to an empty relative path targets BaseAddress itself, and .Result
                    // blocks until the reply arrives.
                    var httpResponseMessage = client.PostAsync("", httpContent).Result;

                    // Error statuses are returned by name, such as "NotFound", and are not thrown.
                    return httpResponseMessage.StatusCode.ToString();
                }
            }
            catch (Exception) {
                // Any exception, such as a malformed URI or a network failure, is reported as
                // "InternalServerError".
                return HttpStatusCode.InternalServerError.ToString();
            }
            
        }
    }
}
