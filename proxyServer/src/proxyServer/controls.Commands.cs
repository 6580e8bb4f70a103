/*
 * Runs a WebSocket control channel for live streams and device microphones. Each JSON text message
 * is turned into named fields, the device is looked up by its identifier in
 * SessionManager.instances, the command is sent to that device, and one JSON reply is sent per
 * command. Turning a microphone on also starts a one-shot timer, stored in micTimers under an
 * identifier-and-sensor key, that later calls AutoMicOff; an explicit AUDIO_MIC_OFF goes through
 * the same method. OnMessage and AutoMicOff both write the shared _device field.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using VideoOS.Platform;
using WebSocketSharp.Server;

namespace proxyServer
{
    public partial class controls : WebSocketBehavior
    {
        /// <summary>The key of a microphone's timer: identifier and sensorId joined with "_".</summary>
        private static string MicKey(string identifier, string sensorId) => identifier + "_" + sensorId;

        /// <summary>
        /// Turns a microphone off and drops its timer. It is called directly for AUDIO_MIC_OFF and
        /// by the timer that AUDIO_MIC_ON starts, in which case it runs on a thread-pool thread.
        /// </summary>
        private void AutoMicOff(string identifier, string streamingId, string sensorId)
        {
            string res = string.Empty;
            string cameraNumber = null;
            string micKey = MicKey(identifier, sensorId);
            dynamic responseData = new System.Dynamic.ExpandoObject();
            dynamic response = new System.Dynamic.ExpandoObject();

            try
            {
                // A missing key means the microphone was already turned off here or never turned
                // on; the method then only logs and sends no reply.
                if (!micTimers.ContainsKey(micKey))
                {
                    Serilog.Log.Information($"Audio already closed for sensorId: {sensorId}");
                    return;
                }

                if (!SessionManager.instances.TryGetValue(identifier, out _device))
                {
                    response.responseData = "Device not found in the session manager.";
                    response.response = responseData;
                    SendFinalResponse(response);
                    return;
                }

                // On these early failures the reply carries only the message, with no command
                // name, and the timer stays in micTimers.
                if (!_device.GetCamIdFromStreamingID(streamingId, ref cameraNumber))
                {
                    response.responseData = "Failed to find camera ID from streaming ID.";
                    response.response = responseData;
                    SendFinalResponse(response);
                    return;
                }

                NameValueCollection controlRequest = new NameValueCollection
                {
                    { "identifier", identifier },
                    { "cameraNumber", cameraNumber },
                    { "action", "0" },
                    { "streamingid", streamingId }
                };

                // Action "0" is off; AUDIO_MIC_ON sends "1" through the same call.
                res = _device.AudioAnnoucementControl(controlRequest);

                responseData.command = "AUDIO_MIC_OFF";
                response.responseData = res;
                response.response = responseData;

                _device.SetLastAccess();

                // For an explicit AUDIO_MIC_OFF this cancels the pending timer; once the key is
                // gone, any later call returns at the first check.
                micTimers[micKey].Dispose();
                micTimers.Remove(micKey); // Remove the timer for this microphone after execution.

                // A timer call can come after the client has left, so the reply is sent only while
                // the socket state's text is not "Closed".
                if (this.State.ToString() != "Closed")
                {
                    SendFinalResponse(response);
                }
                else
                {
                    Serilog.Log.Information($"Connection closed before response could be sent. Identifier: {identifier}");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Error in AutoMicOff for identifier: {identifier}. Exception: {ex.Message}", ex);
                response.responseData = "An error occurred while processing the request.";
                response.response = responseData;

                SendFinalResponse(response);
            }
        }

        /// <summary>
        /// Runs a live or microphone command sent as JSON text, e.g. {"command":"LIVE_PAUSE","identifier":"m1","streamingid":"..."};
        /// its fields are read under the names the HTTP routes read. Each command is answered in the shape AutoMicOff uses.
        /// </summary>
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            dynamic responseData = new System.Dynamic.ExpandoObject();
            dynamic response = new System.Dynamic.ExpandoObject();
            response.response = responseData;
            try
            {
                NameValueCollection fields = new NameValueCollection();
                // Each top-level property becomes a string field, with a JSON string giving its
                // text without quotes; a field absent from the message reads as null. Text that is
                // not a JSON object throws and gets the generic error reply.
                foreach (var field in Newtonsoft.Json.Linq.JObject.Parse(e.Data).Properties())
                    fields[field.Name] = field.Value.ToString();
                string identifier = fields["identifier"], streamingId = fields["streamingid"], sensorId = fields["sensorId"];
                responseData.command = fields["command"];

                // A missing identifier or unknown device is answered at once; otherwise the device
                // and identifier are kept on this connection.
                if (identifier == null || !SessionManager.instances.TryGetValue(identifier, out _device))
                {
                    response.responseData = "Device not found in the session manager.";
                    SendFinalResponse(response);
                    return;
                }
                _identifier = identifier;

                switch (fields["command"])
                {
                    case "LIVE_PAUSE":
                    case "LIVE_PLAY":
                        // Both commands use one call, with true meaning pause.
                        response.responseData = _device.LivePlayPause(streamingId, fields["command"] == "LIVE_PAUSE");
                        break;
                    case "LIVE_PROFILE_CHANGE":
                        response.responseData = _device.ProfileChange(fields);
                        break;
                    case "AUDIO_MIC_ON":
                        string cameraNumber = null;
                        if (!_device.GetCamIdFromStreamingID(streamingId, ref cameraNumber))
                        {
                            response.responseData = "Failed to find camera ID from streaming ID.";
                            break;
                        }
                        // The device gets the incoming fields plus cameraNumber and action, so any
                        // other fields in the message go along too.
                        fields["cameraNumber"] = cameraNumber;
                        fields["action"] = "1";
                        response.responseData = _device.AudioAnnoucementControl(fields);
                        string micKey = MicKey(identifier, sensorId);
                        // A repeated AUDIO_MIC_ON for the same key disposes the running timer and
                        // replaces it, so the countdown restarts instead of a second one running.
                        if (micTimers.TryGetValue(micKey, out System.Threading.Timer running))
                            running.Dispose();
                        // A due time of micOffIn with an infinite period makes the timer fire
                        // once, using this message's identifier, streaming ID and sensor ID.
                        micTimers[micKey] = new System.Threading.Timer(_ => AutoMicOff(identifier, streamingId, sensorId), null, micOffIn, System.Threading.Timeout.Infinite);
                        break;
                    case "AUDIO_MIC_OFF":
                        // AutoMicOff stops the timer and answers.
                        AutoMicOff(identifier, streamingId, sensorId);
                        return;
                    default:
                        response.responseData = "Command not supported.";
                        break;
                }
                // Every path that reaches here, including an unsupported command, refreshes the
                // device's last access and replies once.
                _device.SetLastAccess();
                SendFinalResponse(response);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Error in controls OnMessage: {ex.Message}", ex);
                response.responseData = "An error occurred while processing the request.";
                SendFinalResponse(response);
            }
        }

        private void SendFinalResponse(dynamic finalResponse)
        {
            // The ExpandoObject's members become JSON properties, e.g.
            // {"response":{"command":"LIVE_PLAY"},"responseData":...}, sent as one text message.
            string jsonData = JsonConvert.SerializeObject(finalResponse);
            Send(jsonData);
        }

        protected override void OnOpen()
        {
            try
            {
                Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Controls: OnOpen", -1), LogType.WebSocketProcessing);
                Console.WriteLine("Controls Open");
            }
            catch (Exception ex)
            {
                // If logging the open fails, the error is sent to the client as JSON.
                string response = SessionManager.ConstructJSON(true, "Error while establishing the connection " + ex.Message, -1);
                Console.WriteLine("Exception in WEBSOCKET");
                Console.WriteLine(ex);
                Send(response);
            }
        }

    }
}
