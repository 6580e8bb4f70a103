using Serilog;
using System.Net;
using System.Net.Http;

namespace proxyServer
{
    class PostMessage
    {
        public static string SendPost(string baseUri, string content)
        {

            if (!string.IsNullOrEmpty(baseUri))
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new System.Uri(baseUri);
                    StringContent httpContent = new StringContent(content);
                    HttpStatusCode statusCode = client.PostAsync("", httpContent).Result.StatusCode;
                    return statusCode.ToString();
                }
            }
            else
            {
                return "-1";
            }
        }
    }
}
