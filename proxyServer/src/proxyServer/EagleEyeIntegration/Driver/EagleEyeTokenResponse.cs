using Newtonsoft.Json;

namespace proxyServer.EagleEyeIntegration.Driver
{
    /// <summary>
    /// Response model for Eagle Eye OAuth token endpoint
    /// </summary>
    public class EagleEyeTokenResponse
    {
        /// <summary>
        /// Bearer token for API authentication
        /// </summary>
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Base API URL for this device
        /// </summary>
        [JsonProperty("baseUrl")]
        public string BaseUrl { get; set; }

        /// <summary>
        /// Token type (usually "Bearer")
        /// </summary>
        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Token expiration time
        /// </summary>
        [JsonProperty("expiryofAccessToken")]
        public long ExpiresIn { get; set; }

        /// <summary>
        /// Device serial number
        /// </summary>
        [JsonProperty("srNo")]
        public string SrNo { get; set; }
    }
}
