using System;
using System.Net.Http;

namespace proxyServer
{
    class PostMessage
    {
        public PostMessage()
        {}

        public static string SendPost(string baseUri, string content)
        {
            if (!String.IsNullOrEmpty(baseUri))
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUri);
                    var response = new StringContent(content);
                    var result = client.PostAsync("", response).Result;
                        return (result.StatusCode).ToString();
                }
            }
            else
                return "-1";
        }
    }
}
