/*
 * Adapts a camera account to the proxy's Device contract. The constructor builds a ConnectDevice
 * and an Audio driver, and the audio driver is initialized with the connect driver. Connect checks
 * the stored id, user and password, logs in through ConnectDevice, sets deviceConnectionState, and
 * returns JSON carrying a local websocket URL that is also posted to callbackUrl. Audio requests
 * from a query string become StartTalk/StopTalk calls, allowed only while connected, and raw audio
 * bytes go to SendAudio with the streaming id as the channel. Disconnect and Dispose release the
 * audio driver before the connection, and every reply is JSON built by two helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using Newtonsoft.Json;
using proxyServer;
using proxyServer.Common;
using proxyServer.EagleEyeIntegration.Driver;
using proxyServer.EagleEyeIntegration.Models;

namespace proxyServer
{
    /// <summary>
    /// Eagle Eye Networks device implementation
    /// </summary>
    public class eagleeye : Device
    {
        #region Fields

        /// <summary>
        /// Sessions keyed by string; Disconnect stops talk on each held session's CameraId and then
        /// empties it.
        /// </summary>
        private readonly IDictionary<string, AudioSession> _activeSessions;

        #endregion

        /// <summary>
        /// Both drivers are created in InitializeDrivers and receive this device; _audio is
        /// initialized with _connect, so _connect must exist first.
        /// </summary>
        private ConnectDevice _connect;
        private Audio _audio;
        #region Constructor
        /// <summary>
        /// Initialize Eagle Eye device with configuration
        /// </summary>
        /// <param name="collection">Configuration parameters</param>
        public eagleeye(NameValueCollection collection) : base(collection)
        {
            _activeSessions = new Dictionary<string, AudioSession>();
            // Runs after the base constructor has consumed the configuration collection, so the
            // drivers see a device whose base fields are already set.
            InitializeDrivers();
        }

        private void InitializeDrivers()
        {
            _connect = new ConnectDevice(this);
            _audio = new Audio(this);
            // Order matters: the connect driver is initialized before being handed to the audio
            // driver's Initialize.
            _connect?.Initialize();
            _audio?.Initialize(_connect);
        }
        #endregion
        #region Device Lifecycle
        /// <summary>
        /// Connect to Eagle Eye device
        /// </summary>
        /// <param name="eventSubscription">Enable event subscription</param>
        /// <param name="status">Connection status</param>
        /// <param name="eventList">List of events to subscribe</param>
        /// <returns>JSON response</returns>
        public override string Connect(bool eventSubscription, ref bool status, string eventList = "")
        {
            try
            {
                // Checks run in the order id, user, password, and the first missing value returns
                // an error. On these early returns the ref status is left as the caller passed it.
                if (string.IsNullOrEmpty(this.deviceId))
                {
                    Logger.Log("Identifier is required", LogType.Error);
                    return BuildResponse("Connect", errorCode: CommonErrors.InvalidArguments,
                        errorMessage: "Identifier is required", errorFlag: true);
                }

                if (string.IsNullOrEmpty(this.deviceUser))
                {
                    Logger.Log("Eagle Eye username is required", LogType.Error);
                    return BuildResponse("Connect", errorCode: CommonErrors.InvalidArguments,
                        errorMessage: "Username is required", errorFlag: true);
                }

                if (string.IsNullOrEmpty(this.devicePassword))
                {
                    Logger.Log("Eagle Eye password is required", LogType.Error);
                    return BuildResponse("Connect", errorCode: CommonErrors.InvalidArguments,
                        errorMessage: "Password is required", errorFlag: true);
                }
                
                Logger.Log($"Connecting to Eagle Eye Networks with user: {this.deviceUser}", LogType.Default);

                // The device id goes in as the first argument and null as the second; a false
                // result is reported as a token failure.
                if (!_connect.Connect(this.deviceId, null, this.deviceUser, this.devicePassword))
                {
                    status = false;
                    deviceConnectionState = false;
                    Logger.Log("Connection to Eagle Eye failed", LogType.Error);
                    return BuildResponse("Connect", errorCode: CommonErrors.ConnectionFailed,
                        errorMessage: "Failed to retrieve Eagle Eye access token", errorFlag: true);
                }

                status = true;
                deviceConnectionState = true;
                // A serial number from configuration is kept; only a blank one is fetched from the
                // connect driver after login. StartTalk later receives this value.
                if (string.IsNullOrEmpty(srNo)) srNo = _connect.GetSrNo();
                string msgUrl = $"ws://localhost:{BaseServer.port}/controls?id={this.deviceId}";
                Logger.Log($"Eagle Eye device {this.deviceId} connected successfully", LogType.Default);
                
                // Because socketUrl is non-null, BuildResponseJson also posts this reply to
                // callbackUrl before returning it.
                return BuildResponseJson("Device connected to Eagle Eye Networks", socketUrl: msgUrl);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside the login call, leaves the device
                // marked disconnected.
                status = false;
                deviceConnectionState = false;
                Logger.Log($"Connection failed for Eagle Eye device {this.deviceId}: {ex.Message}", LogType.Error);
                return BuildResponse("Connect", errorCode: CommonErrors.ConnectionFailed, 
                    errorMessage: ex.Message, errorFlag: true);
            }
        }

        /// <summary>
        /// Disconnect from Eagle Eye device
        /// </summary>
        /// <param name="status">Disconnection status</param>
        /// <returns>JSON response</returns>
        public override string Disconnect(ref bool status)
        {
            try
            {
                Logger.Log($"Disconnecting Eagle Eye device {this.deviceId}", LogType.Default);

                // Stop all active audio sessions
                foreach (var session in new List<AudioSession>(_activeSessions.Values))
                {
                    // Iterates over a copied list, so a change to _activeSessions during StopTalk
                    // cannot break enumeration. A failure on one session is logged and the loop
                    // moves on to the next.
                    try
                    {
                        _audio?.StopTalk(session.CameraId);
                    }
                    catch (Exception sessionEx)
                    {
                        Logger.Log($"Error stopping audio session {session.SessionId}: {sessionEx.Message}", LogType.Error);
                    }
                }
                _activeSessions.Clear();
                
                // Dispose audio driver
                _audio?.Dispose();
                
                // Disconnect device
                _connect?.Disconnect();
                
                // Status becomes true only if disposal and disconnect both return without
                // throwing. If they throw, status is false and deviceConnectionState keeps its
                // previous value.
                status = true;
                deviceConnectionState = false;
                Logger.Log($"Eagle Eye device {this.deviceId} disconnected successfully", LogType.Default);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to disconnect Eagle Eye device {this.deviceId}: {ex.Message}", LogType.Error);
                status = false;
            }
            // Returns an empty string on both paths; callers learn the outcome only through
            // status.
            return "";
        }
        #endregion
        #region Two-Way Audio
        /// <summary>
        /// Control audio annoucement (start/stop two-way audio)
        /// </summary>
        /// <param name="queryString">Query parameters</param>
        /// <returns>JSON response</returns>
        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            bool state = false;
            // Reads the query keys streamingid, cameraNumber, identifier, action and
            // audioChannelId.
            string streamingId = queryString["streamingid"];
            string cameraId = queryString["cameraNumber"];
            string identifier = queryString["identifier"];
            var op = queryString["action"];
            var audioChannelId = queryString["audioChannelId"];    
            // audioChannelId wins when present. For example, audioChannelId=2 with cameraNumber=5
            // selects channel 2, while an empty audioChannelId falls back to 5.
            var channelId = !string.IsNullOrEmpty(audioChannelId) ? audioChannelId : cameraId;   
            // Any action other than "0", including a missing action (null), means start.
            if (op != "0") state = true;
            
            if (!string.IsNullOrEmpty(channelId))
                return AudioAnnoucementControl(streamingId, identifier, channelId, state);
            else
                return BuildResponse("Audio", errorCode: CommonErrors.InvalidArguments, errorMessage: "Camera ID is required", errorFlag: true);
        }
        
        /// <summary>
        /// Start or stop two-way audio for camera
        /// </summary>
        /// <param name="streamingId">Streaming ID</param>
        /// <param name="identifier">Device identifier</param>
        /// <param name="channelId">Camera/channel ID</param>
        /// <param name="state">True to start, false to stop</param>
        /// <returns>JSON response</returns>
        public string AudioAnnoucementControl(string streamingId, string identifier, string channelId, bool state)
        {
            var op = "Audio";

            try
            {
                // The error message is left empty, so BuildResponse fills in a default of the form
                // "Audio failed for camera X" or a mapped message.
                if (!deviceConnectionState)
                    return BuildResponse(op, cameraId: channelId, errorCode: CommonErrors.DeviceNotConnected, errorMessage: "", errorFlag: true);
                
                if (state)
                {
                    Logger.Log($"Starting Eagle Eye audio for camera: {channelId}", LogType.Default);
                    // Passes the serial number captured during Connect to the audio driver.
                    if (!_audio.StartTalk(channelId, srNo))
                    {
                        return BuildResponse(op, cameraId: channelId, errorCode: 1005, errorMessage: "Failed to start audio", errorFlag: true);
                    }
                }
                else
                {
                    Logger.Log($"Stopping Eagle Eye audio for camera: {channelId}", LogType.Default);
                    if (!_audio.StopTalk(channelId))
                    {
                        return BuildResponse(op, cameraId: channelId, errorCode: 1005, errorMessage: "Failed to stop audio", errorFlag: true);
                    }
                }

                // A successful reply has only response 0 and a message. Unlike the helper-built
                // replies, it carries no errorFlag or DeviceID.
                dynamic response1 = new System.Dynamic.ExpandoObject();
                response1.response = 0;
                response1.message = state ? "Audio started" : "Audio stopped";
                return JsonConvert.SerializeObject(response1);
            }
            catch (Exception ex)
            {
                Logger.Log($"Audio control error: {ex.Message}", LogType.Error);
                return BuildResponse(op, cameraId: channelId, errorCode: CommonErrors.AudioControlFailed, errorMessage: ex.Message, errorFlag: true);
            }
        }
        
        /// <summary>
        /// Send audio data to camera
        /// </summary>
        /// <param name="streamingId">Streaming ID</param>
        /// <param name="devSerial">Device serial</param>
        /// <param name="data">Audio data</param>
        /// <returns>True if successful</returns>
        public override bool SendVoiceTalkStreamData(string streamingId, string devSerial, byte[] data)
        {
            try
            {
                string channelID = null;                
                // GetCamIdFromStreamingID always succeeds here, so the streaming id itself is used
                // as the channel.
                if (GetCamIdFromStreamingID(streamingId, ref channelID))
                {
                    // A null audio driver yields false instead of throwing.
                    return _audio?.SendAudio(channelID, data) ?? false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error sending audio data 1: {ex.Message}", LogType.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Get camera ID from streaming ID
        /// </summary>
        /// <param name="streamingID">Streaming ID</param>
        /// <param name="camid">Camera ID (output)</param>
        /// <returns>True if successful</returns>
        public override bool GetCamIdFromStreamingID(string streamingID, ref string camid)
        {
            // Identity mapping: the camera id equals the streaming id, and the method never
            // reports failure.
            camid = streamingID;
            return true;
        }
        #endregion
        #region Helper Methods
        /// <summary>
        /// Build JSON response
        /// </summary>
        private string BuildResponse(string functionality, string cameraId = null, int errorCode = 0, 
            string errorMessage = null, bool errorFlag = false, object additionalData = null, string socketUrl = null)
        {
            // Every reply carries errorFlag, errorCode and DeviceID; errorMessage is resolved
            // below.
            dynamic response = new System.Dynamic.ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.DeviceID = this.deviceId;
            
            // An explicit errorMessage is always kept. Defaults are built only when the message is
            // empty and errorFlag is set.
            string finalErrorMessage = errorMessage;
            
            // Override the error message if errorCode is application error (404, 400, 500, 503)
            if (string.IsNullOrEmpty(errorMessage) && errorFlag && ErrorCodeMapping.IsApplicationError(errorCode))
            {
                // For example, with an application error code whose mapped text is M and camera
                // "3", the result is "M for camera 3". With no mapped text it becomes "Audio
                // failed for camera 3".
                finalErrorMessage = ErrorCodeMapping.GetErrorMessage(errorCode);
                
                // If still no message, create a generic one
                if (string.IsNullOrEmpty(finalErrorMessage))
                {
                    if (!string.IsNullOrEmpty(cameraId))
                        finalErrorMessage = $"{functionality} failed for camera {cameraId}";
                    else
                        finalErrorMessage = $"{functionality} failed";
                }
                else
                {
                    // Append camera info if available and not already in message
                    if (!string.IsNullOrEmpty(cameraId))
                        finalErrorMessage += $" for camera {cameraId}";
                }
            }
            else if (string.IsNullOrEmpty(errorMessage) && errorFlag)
            {
                // Create default error message based on functionality
                if (!string.IsNullOrEmpty(cameraId))
                    finalErrorMessage = $"{functionality} failed for camera {cameraId}";
                else
                    finalErrorMessage = $"{functionality} failed";
            }
            
            // With errorFlag false and no message, errorMessage is serialized as null.
            response.errorMessage = finalErrorMessage;            
            // Add additional data if provided
            if (additionalData != null)
            {
                // additionalData takes precedence for the response field. Otherwise an error
                // copies its message there, and a success without data leaves response absent.
                response.response = additionalData;
            }
            else if (errorFlag && !string.IsNullOrEmpty(finalErrorMessage))
            {
                response.response = finalErrorMessage;
            }
            if (socketUrl != null) response.socketUrl = socketUrl;             
            string responseStr = JsonConvert.SerializeObject(response);
            // A socketUrl in the reply means it is also pushed to callbackUrl. A post failure is
            // written to the console and the JSON is still returned.
            if (socketUrl != null)
            {
                try
                {
                    PostMessage.SendPost(this.callbackUrl, responseStr);
                }
                catch (Exception resp) { Console.WriteLine("Failed to send to the callback url. " + resp.ToString()); };
            }
            return responseStr;
        }

        /// <summary>
        /// Build JSON response
        /// </summary>
        private string BuildResponseJson(object message, string socketUrl = null, bool errorFlag = false, int errorCode=0)
        {
            // Unlike BuildResponse, the message goes straight into response and no errorMessage
            // field is produced.
            dynamic response = new System.Dynamic.ExpandoObject();
            response.errorFlag = errorFlag;
            response.errorCode = errorCode;
            response.response = message;
            response.DeviceID = this.deviceId;    
            
            // Add additional data if provided
            if (socketUrl!=null) response.socketUrl = socketUrl;          
            string responseStr = JsonConvert.SerializeObject(response);
            if (socketUrl != null)
            {
                try
                {
                    // Same callback rule as BuildResponse: the reply is posted only when socketUrl
                    // is given, and post errors are swallowed after being printed.
                    PostMessage.SendPost(this.callbackUrl, responseStr);
                }
                catch (Exception resp) { Console.WriteLine("Failed to send to the callback url. " + resp.ToString()); }
            }
            return responseStr;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Drivers are released only on explicit disposal, audio before connection. The base class
        /// is always given its turn afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _audio?.Dispose();
                _connect?.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
