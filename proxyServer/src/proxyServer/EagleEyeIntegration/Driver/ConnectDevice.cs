/*
 * Connects to Eagle Eye Networks by fetching an access token, base URL and serial from a token
 * endpoint, then uses them to look up a device's audio push feed. Connect must succeed first. It
 * fills the instance fields that GetAccessToken, IsTokenValid and GetFeedInfoAsync later read.
 * Every instance shares one static HttpClient. Disconnect, Logout and Dispose only clear the
 * connected flag, so the stored token stays until a later successful Connect overwrites it.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using proxyServer.Common.DriverInterfaces;
using proxyServer.EagleEyeIntegration.Models;

namespace proxyServer.EagleEyeIntegration.Driver
{
    public class ConnectDevice : IConnectDevice, IDisposable
    {
        private readonly Device _owner;
        private bool _disposed;
        /// <summary>
        /// Set true only after a token has been stored, and checked first by GetFeedInfoAsync.
        /// </summary>
        private bool _isConnected;
        
        private string _baseUrl;
        private string _accessToken;
        private string _tokenType;
        /// <summary>
        /// Before any Connect this holds default(DateTime), the minimum value. IsTokenValid is
        /// therefore false and GetAccessToken returns null until a token has been fetched.
        /// </summary>
        private DateTime _tokenExpiry;
        private string _userName;
        private string _password;
        private string _srNo;
        
        /// <summary>
        /// Created once in the static constructor and reused by all instances and requests.
        /// </summary>
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// Read once when the type is initialized. The built-in default is used when the app
        /// setting is absent.
        /// </summary>
        private static readonly string TOKEN_ENDPOINT = System.Configuration.ConfigurationManager.AppSettings["EagleEyeTokenEndpoint"] ?? "https://eagleeyeproxy.example/getEagleEyeToken";
        
        static ConnectDevice()
        {
            var handler = new HttpClientHandler();
            
            // The 30-second timeout covers every request. When a request runs longer, the call
            // throws, and the catch blocks below turn that into false or null.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public ConnectDevice(Device owner)
        {
            _owner = owner;
        }

        public bool Initialize()
        {
            Logger.Log("ConnectDevice initialized for Eagle Eye", LogType.Default);
            return true;
        }

        public bool Connect(string identifier, int? port, string userName, string password)
        {
            try
            {
                // Store credentials for token retrieval
                _userName = userName;
                // Both values are stored before they are checked, so an empty one is still kept.
                // They are only tested for emptiness: the token request carries nothing but the
                // identifier.
                _password = password;
                
                if (string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password))
                {
                    Logger.Log("Username and password are required for Eagle Eye connection", LogType.Error);
                    return false;
                }

                Logger.Log($"Retrieving Eagle Eye token for user: {_userName}", LogType.Default);
                
                // Get access token from the external API synchronously
                var tokenResult = Task.Run(async () => await GetEagleEyeTokenAsync(identifier)).Result;
                // The token fetch above runs on the thread pool, and .Result blocks the caller
                // until it finishes. Any exception that escapes is wrapped and handled by the
                // catch below.
                if (!tokenResult)
                {
                    Logger.Log("Failed to retrieve Eagle Eye token", LogType.Error);
                    return false;
                }

                // Set only after GetEagleEyeTokenAsync has filled the token, base URL, serial and
                // expiry, so a failed fetch leaves the connection flag unchanged.
                _isConnected = true;
                Logger.Log($"Successfully connected to Eagle Eye Networks. BaseUrl: {_baseUrl}", LogType.Default);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Connection failed: {ex.Message}", LogType.Error);
                return false;
            }
        }

        private async Task<bool> GetEagleEyeTokenAsync(string identifier)
        {
            try
            {
                // Call the external API to get Eagle Eye token with identifier parameter
                var requestUrl = $"{TOKEN_ENDPOINT}?identifier={Uri.EscapeDataString(identifier)}";
                // A null identifier makes Uri.EscapeDataString throw. The catch below then turns
                // that into a false result.
                Logger.Log($"Calling token endpoint: {requestUrl}", LogType.Default);
                
                var response = await _httpClient.GetAsync(requestUrl);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Logger.Log($"Token retrieval failed: {response.StatusCode} - {errorContent}", LogType.Error);
                    return false;
                }

                var content = await response.Content.ReadAsStringAsync();
                Logger.Log("Token response received", LogType.Default);
                
                var jsonResponse = JsonConvert.DeserializeObject<EagleEyeTokenResponse>(content);

                // Only a non-empty AccessToken counts as success. BaseUrl and SrNo are copied as
                // they come and may be null.
                if (jsonResponse != null && !string.IsNullOrEmpty(jsonResponse.AccessToken))
                {
                    _accessToken = jsonResponse.AccessToken;
                    _baseUrl = jsonResponse.BaseUrl;
                    // Falls back to Bearer when the response omits a token type.
                    _tokenType = jsonResponse.TokenType ?? "Bearer";
                    _srNo = jsonResponse.SrNo;
                    
                    // Token expiry is in milliseconds from now
                    if (jsonResponse.ExpiresIn > 0)
                    {
                        // ExpiresIn is in milliseconds. For example, 3,600,000 becomes 3,600
                        // seconds, which sets the expiry one hour after now.
                        _tokenExpiry = DateTime.UtcNow.AddSeconds(jsonResponse.ExpiresIn / 1000);
                        Logger.Log($"Token expires at: {_tokenExpiry:yyyy-MM-dd HH:mm:ss} UTC", LogType.Default);
                    }
                    else
                    {
                        // DateTime.MaxValue means the expiry checks in GetAccessToken and
                        // IsTokenValid never fail on time.
                        _tokenExpiry = DateTime.MaxValue; // No expiry info, assume valid
                    }
                    
                    Logger.Log($"Successfully retrieved access token. BaseUrl: {_baseUrl}, SrNo: {_srNo}", LogType.Default);
                    return true;
                }
                else
                {
                    Logger.Log("Invalid token response received", LogType.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Token retrieval error: {ex.Message}", LogType.Error);
                return false;
            }
        }

        public string GetAccessToken()
        {
            // This is also true before any Connect, because the expiry still holds its minimum
            // default value.
            if (DateTime.UtcNow >= _tokenExpiry)
            {
                Logger.Log("Access token has expired", LogType.Warning);
                return null;
            }
            return _accessToken;
        }
        
        public string GetBaseUrl()
        {
            return _baseUrl;
        }
        
        public string GetSrNo()
        {
            return _srNo;
        }
        
        public bool IsTokenValid()
        {
            // Requires both a stored token and an unexpired time. Being connected is not checked
            // here.
            return !string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry;
        }

        /// <summary>
        /// Gets complete feed information including feedId and audioPushHttpsUrl for audio push operations
        /// </summary>
        public async Task<FeedInfo> GetFeedInfoAsync(string srNo)
        {
            try
            {
                // The checks run in order: connection flag, then token validity, then the serial.
                // Each failure logs and returns null without sending a request.
                if (!_isConnected)
                {
                    Logger.Log("Not connected to Eagle Eye Networks", LogType.Error);
                    return null;
                }

                if (!IsTokenValid())
                {
                    Logger.Log("Access token is invalid or expired", LogType.Error);
                    return null;
                }

                if (string.IsNullOrEmpty(srNo))
                {
                    Logger.Log("SrNo is not available. Cannot retrieve feed info.", LogType.Error);
                    return null;
                }

                // Build feed API URL
                var feedUrl = $"{_baseUrl}/api/v3.0/feeds?deviceId={srNo}&include=audioPushHttpsUrl";
                
                var request = new HttpRequestMessage(HttpMethod.Get, feedUrl);
                request.Headers.Add("Accept", "application/json");
                // The stored token is sent as a Bearer credential on this one request, not as a
                // default header on the shared client.
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

                Logger.Log($"Retrieving feed info for device: {srNo}", LogType.Default);
                var response = await _httpClient.SendAsync(request);
                
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Log($"Failed to get feed info: {response.StatusCode}", LogType.Error);
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Logger.Log($"Error response: {errorContent}", LogType.Error);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                Logger.Log($"Feed API response: {content}", LogType.Default);
                
                var jsonResponse = JsonConvert.DeserializeObject<dynamic>(content);
                
                // Parse feed info from response
                if (jsonResponse?.results != null && jsonResponse.results.Count > 0)
                {
                    // Only the first feed in results is used. DeviceId falls back to the srNo
                    // passed in when the response lacks one.
                    var feedInfo = new FeedInfo
                    {
                        DeviceId = jsonResponse.results[0].deviceId?.ToString() ?? srNo,
                        FeedId = jsonResponse.results[0].id?.ToString(),
                        FeedType = jsonResponse.results[0].type?.ToString(),
                        MediaType = jsonResponse.results[0].mediaType?.ToString(),
                        AudioPushHttpsUrl = jsonResponse.results[0].audioPushHttpsUrl?.ToString()
                    };
                    
                    // A feed without an audio push URL is treated as no result, so callers receive
                    // null rather than a partial FeedInfo.
                    if (string.IsNullOrEmpty(feedInfo.AudioPushHttpsUrl))
                    {
                        Logger.Log($"No audioPushHttpsUrl found for device: {srNo}. Speaker may not be associated with this device.", LogType.Warning);
                        return null;
                    }
                    
                    Logger.Log($"Feed info retrieved - DeviceId: {feedInfo.DeviceId}, FeedId: {feedInfo.FeedId}, AudioPushUrl: {feedInfo.AudioPushHttpsUrl}", LogType.Default);
                    return feedInfo;
                }
                else
                {
                    Logger.Log($"No feeds found for device: {srNo}", LogType.Warning);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting feed info: {ex.Message}", LogType.Error);
                return null;
            }
        }

        public void Disconnect()
        {
            try
            {
                // Only clears the flag. The token, base URL and serial stay stored, and the shared
                // HttpClient stays open.
                if (_isConnected)
                {
                    Logger.Log("Disconnecting from Eagle Eye Networks", LogType.Default);
                    _isConnected = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during disconnect: {ex.Message}", LogType.Error);
            }
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        public bool Login(string userName, string password)
        {
            // Returns the current connection state. No login request is made.
            return _isConnected;
        }

        public void Logout()
        {
            Disconnect();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set before Disconnect runs, so repeat calls return at once. The shared
            // static HttpClient is left open for other instances.
            _disposed = true;
            
            Disconnect();
        }
    }
}
