/*
 * Requests a live-stream URL for a channel and stream over HTTP with digest authentication. The
 * credentials come from the static clientParameters, which only the constructor assigns, so an
 * instance must be created before GetLiveStreamURL is called. The response body is returned
 * unparsed as a string.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

using Torrolor.Utils;

namespace Torrolor.SDK.Features
{
    public class LiveStreamURL
    {
        static ClientParameters clientParameters;
        public LiveStreamURL(ClientParameters _clientParameters)
        {
            clientParameters = _clientParameters;
        }
        internal static dynamic GetLiveStreamURL(int channelId, int streamId)
        {
            string url = "http://203.0.113.10:2601/LAPI/V1.0/Channels/" +
                channelId + "/Media/Video/Streams/" + streamId + "/LiveStreamURL?TransProtocol=0&TransType=1";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            CredentialCache mycache = new CredentialCache();
            NetworkCredential myNetworkCredential =
                new NetworkCredential(clientParameters.userName, clientParameters.password);
            // The digest credential is registered for this exact URL, so the cache supplies it
            // only for this request's address.
            mycache.Add(new Uri(url), "Digest", myNetworkCredential);
            request.PreAuthenticate = true;
            request.Credentials = mycache;
            
            // GetResponse throws a WebException for an error status instead of returning, so no
            // status check follows.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Encoding encoding = Encoding.GetEncoding("utf-8");
            StreamReader reader = new StreamReader(response.GetResponseStream(), encoding);
            string streamingURL = reader.ReadToEnd();
            // Closing the response also releases the stream the reader drew from, once the whole
            // body has been read.
            response.Close();
            return streamingURL;
        }

    }
}
