/*
 * Turns pan, tilt, zoom and preset commands for a camera channel into ISAPI requests. The requests
 * are sent through a gateway's transparent passthrough endpoint. Each command checks disposal and
 * asks the owner for its SDK manager, which must report connected. It then makes sure a bearer
 * token is held, builds a path and an XML body, and sends an HTTP PUT or GET, returning true only
 * on a success status. The token and the area domain come from a JSON POST and are reused while
 * the token reports itself valid. Failures are logged and returned as false, except calls made
 * after Dispose, which throw.
 */
using Newtonsoft.Json;
using proxyServer.Common.DriverInterfaces;
using proxyServer.DorderixProConnect.Models;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace proxyServer.DorderixProConnect.Driver
{
    public class Ptz : IPtz
    {
        /// <summary>
        /// Supplies the SDK manager checked before each command, the device serial sent in the
        /// X-Devserial header, and the key and secret used to request a token.
        /// </summary>
        private readonly DorderixProConnectReceiver _owner;
        /// <summary>
        /// Set by Dispose; Move(cameraId, action) and the three preset methods test it first, so
        /// every command, including the direction and zoom wrappers, throws ObjectDisposedException
        /// afterwards.
        /// </summary>
        private bool _disposed = false;

        public Ptz(DorderixProConnectReceiver owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Null until the first fetch that returns a non-empty access token; it holds both the
        /// bearer token and the area domain that prefixes every command URL.
        /// </summary>
        private TokenDetails _token;
        private DorderixProConnectSDKManager _sdkManager;

        public void Initialize(DorderixProConnectSDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Maps codes 0 to 7 onto the eight pan/tilt directions; any other value, negative ones
        /// included, becomes Stop, so a bad code halts the camera instead of failing. For example,
        /// direction 5 with speed 40 becomes UpRight and is sent as pan 40, tilt 40.
        /// </summary>
        public bool Move(string cameraId, int direction, int speed)
        {
            var action = new PtzAction
            {
                Speed = speed
            };

            switch (direction)
            {
                case 0:
                    action.Direction = PtzDirection.Up;
                    break;
                case 1:
                    action.Direction = PtzDirection.Down;
                    break;
                case 2:
                    action.Direction = PtzDirection.Left;
                    break;
                case 3:
                    action.Direction = PtzDirection.Right;
                    break;
                case 4:
                    action.Direction = PtzDirection.UpLeft;
                    break;
                case 5:
                    action.Direction = PtzDirection.UpRight;
                    break;
                case 6:
                    action.Direction = PtzDirection.DownLeft;
                    break;
                case 7:
                    action.Direction = PtzDirection.DownRight;
                    break;
                default:
                    action.Direction = PtzDirection.Stop;
                    break;
            }

            return Move(cameraId, action);
        }

        /// <summary>
        /// With Direction Stop and speed 0, CreatePtzPayload falls through to its all-zero body,
        /// which zeroes pan, tilt, zoom, focus and iris together.
        /// </summary>
        public bool Stop(string cameraId)
        {
            var action = new PtzAction
            {
                Direction = PtzDirection.Stop,
                Speed = 0
            };

            return Move(cameraId, action);
        }

        /// <summary>
        /// Zoom in is sent as a positive zoom value, for example speed 25 gives zoom 25; ZoomOut
        /// below sends the negated value.
        /// </summary>
        public bool ZoomIn(string cameraId, int speed)
        {
            var action = new PtzAction
            {
                Direction = PtzDirection.ZoomIn,
                Speed = speed
            };

            return Move(cameraId, action);
        }

        public bool ZoomOut(string cameraId, int speed)
        {
            var action = new PtzAction
            {
                Direction = PtzDirection.ZoomOut,
                Speed = speed
            };

            return Move(cameraId, action);
        }

        /// <summary>
        /// The order matters: the connection check and the token fetch must both pass before
        /// SendPtzRequest runs, because that method reads _token without checking it for null.
        /// </summary>
        public bool Move(string cameraId, PtzAction action)
        {
            if (_disposed)
                throw new ObjectDisposedException("Ptz");

            try
            {
                var sdkManager = _owner.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                if (!GetTokenIfNeeded())
                {
                    Logger.Log("Failed to get authentication token", LogType.Error);
                    return false;
                }

                // Every move, zoom and stop goes to the same continuous endpoint, so movement
                // started here is ended by sending Stop through this path; cameraId is inserted as
                // the channel segment unchanged.
                string path = $"ISAPI/PTZCtrl/channels/{cameraId}/continuous";
                string ptzPayload = CreatePtzPayload(cameraId, action);
                return SendPtzRequest(path, ptzPayload);
            }
            catch (Exception ex)
            {
                Logger.Log("Error in PTZ move: " + ex.Message, LogType.Error);
                return false;
            }
        }

        public bool GoToPreset(string cameraId, int presetId)
        {
            if (_disposed)
                throw new ObjectDisposedException("Ptz");

            try
            {
                var sdkManager = _owner.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                if (!GetTokenIfNeeded())
                {
                    Logger.Log("Failed to get authentication token", LogType.Error);
                    return false;
                }

                // Uses the same id-and-name body as SetPreset; only the trailing goto segment in
                // the path differs.
                string path = $"ISAPI/PTZCtrl/channels/{cameraId}/presets/{presetId}/goto";
                string payload = CreatePresetPayload(presetId);
                return SendPtzRequest(path, payload);
            }
            catch (Exception ex)
            {
                Logger.Log("Error in PTZ move to preset: " + ex.Message, LogType.Error);
                return false;
            }
        }

        public bool SetPreset(string cameraId, int presetId)
        {
            if (_disposed)
                throw new ObjectDisposedException("Ptz");

            try
            {
                var sdkManager = _owner.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                if (!GetTokenIfNeeded())
                {
                    Logger.Log("Failed to get authentication token", LogType.Error);
                    return false;
                }

                // A PUT to the preset's own path writes preset presetId, named after its number.
                string path = $"ISAPI/PTZCtrl/channels/{cameraId}/presets/{presetId}";
                string payload = CreatePresetPayload(presetId);
                return SendPtzRequest(path, payload);
            }
            catch (Exception ex)
            {
                Logger.Log("Error in PTZ set preset: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// The result only says whether the GET succeeded; the response body is not read, so no
        /// preset list reaches the caller.
        /// </summary>
        public bool GetPresets(string cameraId)
        {
            if (_disposed)
                throw new ObjectDisposedException("Ptz");

            try
            {
                var sdkManager = _owner.GetSDKManager();
                if (sdkManager == null || !sdkManager.IsConnected())
                {
                    Logger.Log("SDK Manager not connected", LogType.Error);
                    return false;
                }

                if (!GetTokenIfNeeded())
                {
                    Logger.Log("Failed to get authentication token", LogType.Error);
                    return false;
                }

                string path = $"ISAPI/PTZCtrl/channels/{cameraId}/presets";
                return SendPtzGetRequest(path);
            }
            catch (Exception ex)
            {
                Logger.Log("Error in PTZ get presets: " + ex.Message, LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Fetches a new token only when none is held or the held one reports invalid, and blocks
        /// the calling thread on the async fetch through Result.
        /// </summary>
        private bool GetTokenIfNeeded()
        {
            if (_token == null || !_token.IsTokenValid())
            {
                var tokenTask = GetTokenAndAreaDomain();
                // A failed fetch returns a TokenDetails with an empty AccessToken rather than
                // null, so this check is what keeps it from replacing _token. Exceptions thrown
                // inside the fetch come out of Result wrapped in an AggregateException and are
                // caught by the calling command.
                if (tokenTask.Result != null && !string.IsNullOrEmpty(tokenTask.Result.AccessToken))
                {
                    _token = tokenTask.Result;
                }
            }

            return _token != null && !string.IsNullOrEmpty(_token.AccessToken);
        }

        private bool SendPtzRequest(string path, string payload)
        {
            // Relies on GetTokenIfNeeded having already filled _token.
            var accessToken = _token.AccessToken;
            var areaDomain = _token.AreaDomain;

            // Format the XML properly
            XmlDocument xdoc = new XmlDocument();
            // Parsing makes a malformed payload throw an XmlException, which the calling command
            // catches and logs, before any request is sent.
            xdoc.LoadXml(payload);
            var body = new StringContent(xdoc.InnerXml, Encoding.UTF8, "application/xml");

            // A new client is built per request, so the device serial and bearer headers set below
            // apply only to this one call.
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-Devserial", _owner.DeviceSerial);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            // The full URL is the area domain, then the gateway prefix, then the ISAPI path, for
            // example
            // {areaDomain}/api/hpcgw/v1/device/transparent/ISAPI/PTZCtrl/channels/1/continuous;
            // the PUT blocks until the response arrives.
            var response = client.PutAsync($"{areaDomain}/api/hpcgw/v1/device/transparent/{path}", body).Result;
            return response.IsSuccessStatusCode;
        }

        private bool SendPtzGetRequest(string path)
        {
            var accessToken = _token.AccessToken;
            var areaDomain = _token.AreaDomain;

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-Devserial", _owner.DeviceSerial);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            var response = client.GetAsync($"{areaDomain}/api/hpcgw/v1/device/transparent/{path}").Result;
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sign rules: positive pan is right, positive tilt is up, and positive zoom, focus and
        /// iris mean in, near and open; negative values mean the opposite. A negative speed
        /// therefore reverses the direction, so Up with speed -30 is sent as tilt -30.
        /// </summary>
        private string CreatePtzPayload(string cameraId, PtzAction action)
        {
            int xSpeed = 0;
            int ySpeed = 0;
            int zSpeed = 0;
            int focusSpeed = 0;
            int irisSpeed = 0;

            switch (action.Direction)
            {
                case PtzDirection.Up:
                    ySpeed = action.Speed;
                    break;
                case PtzDirection.Down:
                    ySpeed = -action.Speed;
                    break;
                case PtzDirection.Left:
                    xSpeed = -action.Speed;
                    break;
                case PtzDirection.Right:
                    xSpeed = action.Speed;
                    break;
                case PtzDirection.UpLeft:
                    xSpeed = -action.Speed;
                    ySpeed = action.Speed;
                    break;
                case PtzDirection.UpRight:
                    xSpeed = action.Speed;
                    ySpeed = action.Speed;
                    break;
                case PtzDirection.DownLeft:
                    xSpeed = -action.Speed;
                    ySpeed = -action.Speed;
                    break;
                case PtzDirection.DownRight:
                    xSpeed = action.Speed;
                    ySpeed = -action.Speed;
                    break;
                case PtzDirection.ZoomIn:
                    zSpeed = action.Speed;
                    break;
                case PtzDirection.ZoomOut:
                    zSpeed = -action.Speed;
                    break;
                case PtzDirection.FocusNear:
                    focusSpeed = action.Speed;
                    break;
                case PtzDirection.FocusFar:
                    focusSpeed = -action.Speed;
                    break;
                case PtzDirection.IrisOpen:
                    irisSpeed = action.Speed;
                    break;
                case PtzDirection.IrisClose:
                    irisSpeed = -action.Speed;
                    break;
                case PtzDirection.Stop:
                default:
                    break;
            }

            // Only one group is sent, checked in this order: pan/tilt, then zoom, focus and iris.
            // Any direction given speed 0 leaves all values at zero and falls through to the stop
            // body; for example, ZoomIn with speed 0 stops every axis.
            if (xSpeed != 0 || ySpeed != 0)
            {
                return $"<PTZData><pan>{xSpeed}</pan><tilt>{ySpeed}</tilt></PTZData>";
            }
            else if (zSpeed != 0)
            {
                return $"<PTZData><zoom>{zSpeed}</zoom></PTZData>";
            }
            else if (focusSpeed != 0)
            {
                return $"<PTZData><focus>{focusSpeed}</focus></PTZData>";
            }
            else if (irisSpeed != 0)
            {
                return $"<PTZData><iris>{irisSpeed}</iris></PTZData>";
            }
            else
            {
                // Stop all movements
                return "<PTZData><pan>0</pan><tilt>0</tilt><zoom>0</zoom><focus>0</focus><iris>0</iris></PTZData>";
            }
        }

        /// <summary>
        /// The preset number fills both the id and the name, so presetId 3 gives
        /// &lt;id&gt;3&lt;/id&gt;&lt;presetName&gt;3&lt;/presetName&gt;.
        /// </summary>
        private string CreatePresetPayload(int presetId)
        {
            return $"<PTZPreset><id>{presetId}</id><presetName>{presetId}</presetName></PTZPreset>";
        }

        /// <summary>
        /// Always returns a non-null TokenDetails; it stays empty when the status is not a success
        /// or the body is empty.
        /// </summary>
        private async Task<TokenDetails> GetTokenAndAreaDomain()
        {
            var td = new TokenDetails();
            // Serialized by Json.NET to an object with appKey and secretKey properties taken from
            // the owner.
            var appKey = new
            {
                appKey = _owner.ApiKey,
                secretKey = _owner.SecretToken
            };
            HttpContent body = new StringContent(JsonConvert.SerializeObject(appKey), Encoding.UTF8, "application/json");
            HttpClient client = new HttpClient();
            // The token request goes to the configured token URL. Later camera commands go to the
            // areaDomain returned here.
            HttpResponseMessage response = client.PostAsync(DorderixProConnectSDKConstants.TokenUrl, body).Result;

            // On failure only the status code is logged, and the empty TokenDetails tells
            // GetTokenIfNeeded that no token was obtained.
            if (response.IsSuccessStatusCode)
            {
                var response_ = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(response_))
                {
                    // Expects errorCode at the root and accessToken and areaDomain under data; if
                    // a property is missing, GetProperty throws, and the exception reaches the
                    // calling command's catch block through Result.
                    var jsonResponse = System.Text.Json.JsonDocument.Parse(response_);
                    td.AccessToken = jsonResponse.RootElement.GetProperty("data").GetProperty("accessToken").GetString();
                    td.AreaDomain = jsonResponse.RootElement.GetProperty("data").GetProperty("areaDomain").GetString();
                    td.ErrorCode = jsonResponse.RootElement.GetProperty("errorCode").GetString();
                }
            }
            else
            {
                Logger.Log($"Failed to get token with status code {response.StatusCode}", LogType.Error);
            }
            return td;
        }

        /// <summary>
        /// Only sets the flag; no client, token or connection is released here.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
