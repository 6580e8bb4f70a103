/*
 * Turns one incoming HTTP request into a Response by matching its method and path and calling the
 * matching SDK feature with query-string arguments. HttpService builds one instance per request
 * and passes in the shared client response. Each SDK-backed path first checks that response's
 * isSuccess. If it is false, the path returns an Error status with the SDK's message instead of
 * calling the feature. Requests whose method and path match nothing get back the newly constructed
 * Response unchanged.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Net;
using Torrolor.SDK.Features;
using Torrolor.Utils;

namespace Torrolor.ProxyManager
{
    public class Routing
    {
        HttpListenerRequest req;
        ClientParameters clientParameters;
        Process process;

        public Routing(HttpListenerRequest _req, ClientParameters _clientParameters)
        {
            req = _req;
            clientParameters = _clientParameters;

            // Held so that /shutdown can end the hosting process.
            process = Process.GetCurrentProcess();
        }

        public Response FeatureCall(ClientResponse clientResponse)
        {
            Response response = new Response();

            if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/shutdown")
            {
                // Logs out of the SDK before Kill terminates the current process, so no reply is
                // expected for this request.
                ProxySDK.Logout();
                process.Kill();
            }

            // Each path is tested with its own if rather than else-if, but since the paths are
            // distinct, at most one block runs.
            if (req.HttpMethod == "GET")
            {
                #region Audio Control
                if (req.Url.AbsolutePath == "/deviceAudio")
                {
                    if (clientResponse.isSuccess)
                    {
                        // Loads channel info for index 0 before the audio call and discards the
                        // return value.
                        GetChannelInfo.GetChannels(clientResponse, 0);
                        // When a value is missing or not numeric, TryParse fails and the ternary
                        // falls back to a default, e.g. cameraNumber=abc gives 1. action accepts
                        // true or false in any letter case, and any other value becomes false.
                        int iCameraNumber = int.TryParse(req.QueryString.Get("cameraNumber"), out iCameraNumber) ? iCameraNumber : 1;
                        bool bAction = bool.TryParse(req.QueryString["action"], out bAction) ? bAction : false;

                        response.data = Audio.AudioControl(clientResponse, iCameraNumber, bAction);
                        response.message = "Audio Request";
                    }
                    else
                    {
                        response.data = null;
                        response.status = "Error";
                        response.message = clientResponse.message;
                    }
                }
                #endregion

                #region PTZ Control & Status
                if (req.Url.AbsolutePath == "/ptzcontrol")
                {
                    if (clientResponse.isSuccess)
                    {
                        // Camera id and argument default to 1. action is passed through as given
                        // and is null when absent.
                        int iCameraId = int.TryParse(req.QueryString.Get("camid"), out iCameraId) ? iCameraId : 1;
                        string strAction = req.QueryString.Get("action");
                        int iArgument = int.TryParse(req.QueryString.Get("argument"), out iArgument) ? iArgument : 1;

                        response.data = PTZPreset.ptzcontrol(clientResponse, iCameraId, strAction, iArgument);
                        response.message = "PTZPreset Status";
                    }
                    else
                    {
                        response.data = null;
                        response.status = "Error";
                        response.message = clientResponse.message;
                    }
                }
                #endregion

                #region Clip Info
                if (req.Url.AbsolutePath == "/clipInfoList")
                {
                    if (clientResponse.isSuccess)
                    {
                        int iCamId = int.TryParse(req.QueryString["index"], out iCamId) ? iCamId : 1;
                        int iStreamType = int.TryParse(req.QueryString["stream"], out iStreamType) ? iStreamType : 1;
                        int iClipType = int.TryParse(req.QueryString["type"], out iClipType) ? iClipType : 0;
                        // These times have no explicit fallback: a missing or invalid value leaves
                        // 0, because TryParse assigns 0 when it fails.
                        long.TryParse(req.QueryString.Get("starttime"), out long startTime);
                        long.TryParse(req.QueryString.Get("endtime"), out long endTime);
                        

                        response.data = GetClipInfoList.ClipExtraction(clientResponse, iCamId, iStreamType, iClipType, startTime, endTime);
                        response.message = "GetClipInfoList Status";
                    }
                    else
                    {
                        response.data = null;
                        response.status = "Error";
                        response.message = clientResponse.message;
                    }
                }
                #endregion

                #region Discover List
                if (req.Url.AbsolutePath == "/getHealth")
                {
                    if (clientResponse.isSuccess)
                    {
                        // The index defaults to 0, and the channel list from GetChannels becomes
                        // the response data itself.
                        int index = int.TryParse(req.QueryString["index"], out index) ? index : 0;
                        response.data = GetChannelInfo.GetChannels(clientResponse, index);
                        response.message = "Channel discover Status";
                    }
                    else
                    {
                        response.data = null;
                        response.status = "Error";
                        response.message = clientResponse.message;
                    }
                }
                #endregion

                #region Version details
                if (req.Url.AbsolutePath == "/getVersion")
                {
                    // Answered even when SDK initialization failed, because no isSuccess check
                    // guards this path. The version comes from the running assembly's metadata.
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    response.message = "Probe for version";
                    response.Version = version;
                }
                #endregion

                #region Execute command
                if (req.Url.AbsolutePath == "/executeCommand")
                {
                    if (clientResponse.isSuccess)
                    {
                        int iRelay = int.TryParse(req.QueryString["relay"], out iRelay) ? iRelay : 0;
                        // With no action the command defaults to info. Lower-casing lets
                        // action=INFO and action=info run the same command.
                        string command = req.QueryString["action"] ?? "info";
                        int index = int.TryParse(req.QueryString["index"], out index) ? index : 0;
                        // Channels for the requested index are loaded before the command runs
                        // against that same index.
                        GetChannelInfo.GetChannels(clientResponse, index);

                        response.data = ExecuteCommand.ExecuteGenericCommand(clientResponse, index, iRelay, command.ToLower());
                        response.message = "ExecuteCommand Status";
                    }
                    else
                    {
                        response.data = null;
                        response.status = "Error";
                        response.message = clientResponse.message;
                    }
                }
                #endregion
            }

            // Only the error branches set status, so successful replies keep whatever status a new
            // Response starts with.
            return response;
        }
    }
}
