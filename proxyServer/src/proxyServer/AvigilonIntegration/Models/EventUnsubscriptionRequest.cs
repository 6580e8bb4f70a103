/*
 * Carries and checks a request to end an event subscription, keyed by a required identifier with
 * an optional subscription id.
 */
using Newtonsoft.Json;

namespace proxyServer.AvigilonIntegration.Models
{
    public class EventUnsubscriptionRequest
    {
        /// <summary>
        /// Json.NET throws during deserialization if "identifier" is absent or null, and Validate
        /// still rejects an empty or blank value.
        /// </summary>
        [JsonProperty("identifier", Required = Required.Always)]
        public string Identifier { get; set; }
        
        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }
        
        /// <summary>
        /// Validate the unsubscription request
        /// </summary>
        /// <returns>Tuple indicating validity and error message</returns>
        public (bool IsValid, string ErrorMessage) Validate()
        {
            if (string.IsNullOrWhiteSpace(Identifier))
            {
                return (false, "Identifier is required");
            }
            
            return (true, null);
        }
    }
}
