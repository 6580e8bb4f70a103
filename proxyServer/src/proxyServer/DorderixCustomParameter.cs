using System.Net.Http;
using System.Net.Http.Headers;

namespace proxyServer
{
    /// <summary>
    /// Parameters for Hikvision camera control via ISAPI
    /// </summary>
    public class DorderixCustomParameter
    {
        /// <summary>
        /// These hold a camera's access credentials.
        /// </summary>
        public string arcID { get; set; }
        public string arcKey { get; set; }
    }
}
