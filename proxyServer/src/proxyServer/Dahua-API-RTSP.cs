using Newtonsoft.Json;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using VideoOS.Platform.SDK.Media;
using VideoOS.Platform.SDK.Platform;
using proxyServer.models;
using VideoOS.Platform;

namespace proxyServer
{
  public partial class Dahua : Device
  {
    /// <summary>
    /// Handles live streaming for Dahua devices via RTSP and Web Socket.
    /// </summary>
    /// <param name="cameraIdentifier">The Camera Identifier</param>
    /// <param name="play">To Play or Stop.</param>
    /// <param name="streamingid"> The unique streaming id.</param>
    /// <param name="startPort">The starting port to be used by the TCP Server.</param>
    /// <param name="endPort">The ending port to be used by the TCP Server</param>
    /// <param name="streamingMediaType">The streaming media types - NONE, AUDIO, VIDEO, AUDIOVIDEO, IMAGES</param>
    /// <returns>A dynamic property object containing port, control port, and RTSP details for connecting to the stream.</returns>
    public override string LiveStream(string cameraIdentifier, bool play, string streamingid, int startPort, int endPort, StreamingMediaType streamingMediaType, bool disconnectCheck = true)
    {
      // Preset to a failure result so the catch block and the failed-preview exit return an error
      // JSON without building a new object.
      dynamic response = new System.Dynamic.ExpandoObject();
      response.errorCode = -1;
      response.errorMessage = "Streaming request failed";
      response.DeviceID = deviceId;

      try
      {
        // A stop request only releases the given streamingid; it never starts a new stream and
        // always reports errorCode 0.
        if (!play)
        {
          Logger.Log($"LiveStream ==> cameraIdentifier :: {streamingid} play :: {play}", LogType.Default);
          StopRealPlay(streamingid);
          response.errorCode = 0;
          response.errorMessage = "Streaming request stopped";
          return JsonConvert.SerializeObject(response);
        }

        var playIdsToStop = playIdsMap.Keys.Where(key => key.StartsWith(deviceId + "_" + cameraIdentifier + "_")).ToList();
        foreach (var playId in playIdsToStop)
        {
          StopRealPlay(playId);
        }

        // The device and camera prefix restricts the match to this camera's live keys, built as
        // "device_camera_time"; playback keys start with "PlyBck_".
        var existingStreamId = playIdsMap.Keys.FirstOrDefault(key => key.StartsWith(deviceId + "_" + cameraIdentifier + "_"));

        // A stream is reused only when it also has port details; otherwise a new preview is
        // started.
        if (existingStreamId != null && portDetailsMap.ContainsKey(existingStreamId))
        {
          dynamic existingResponse = new System.Dynamic.ExpandoObject();
          existingResponse.isExistingStream = true;
          existingResponse.errorCode = 0;
          existingResponse.port = existingStreamId;
          existingResponse.pid = currentProcess.Id;
          existingResponse.streamingid = existingStreamId;
          existingResponse.controlPort = string.Format("ws://localhost:{0}/controls", BaseServer.port);
          existingResponse.tcpPort = portDetailsMap[existingStreamId].TCPPort;
          existingResponse.rtsp = string.Format("tcp://127.0.0.1:{0}", portDetailsMap[existingStreamId].TCPPort);
          existingResponse.streamingmediatype = streamingMediaType.ToString();
          existingResponse.socketUrl = string.Format("ws://localhost:{0}/streaming?id={1}&camera={2}&streamingid={3}", BaseServer.port, this.deviceId, cameraIdentifier, existingStreamId);
          return JsonConvert.SerializeObject(existingResponse);
        }

        // Start streaming Live video from Camera.
        var streamingId = string.Format("{0}_{1}_{2}", deviceId, cameraIdentifier, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // StartPreview needs a numeric identifier; a non-numeric camera throws FormatException,
        // which the catch turns into an error JSON.
        if (StartPreview(streamingId, srNo, Convert.ToInt32(cameraIdentifier), encryptionKey, false, play) == false)
        {
          response.errorMessage = "Invalid command";
          return JsonConvert.SerializeObject(response);
        }

        // The queue is created only once per streaming id, so a repeated id keeps its existing
        // queue.
        if (!streamingQueues.ContainsKey(streamingId))
        {
          AddQueue(streamingId);
        }

        var Port = PortHelper.GetAvailablePort();
        var TCP = new TCPHelper(false, disconnectCheck, 60000);
        // Releasing resources on client disconnect means an idle stream does not outlive its last
        // viewer.
        TCP.OnClientDisconnected += async (clientIp) => await ReleaseDeviceResources(clientIp);
        TCP.StartTcpServer(Port);
        var details = new PortDetails(true, null, cameraIdentifier, streamingMediaType, false, TCP, new IPEndPoint(IPAddress.Parse("192.168.1.100"), m_WaitTime), (DateTime?)null, (int?)Port, (int?)null, (int?)null, (int?)null, (int?)null, (bool?)null, (bool?)null, null, (bool?)null);
        // Registering here is what lets later requests for the same camera reuse this stream.
        portDetailsMap[streamingId] = details;

        return CreateSuccessResponse(Port, cameraIdentifier, streamingId, streamingMediaType);
      }
      catch (Exception ex)
      {
        response.errorCode = -1;
        response.errorMessage = ex.Message;
        return JsonConvert.SerializeObject(response);
      }
    }
    /// <summary>
    /// Runs when the TCP helper finds a viewer of the live stream gone: stops the real play, drops the stream's port entry and stops its TCP server.
    /// </summary>
    private System.Threading.Tasks.Task ReleaseDeviceResources(string streamId)
    {
      return System.Threading.Tasks.Task.Run(() =>
      {
        StopRealPlay(streamId);
        if (portDetailsMap.TryRemove(streamId, out PortDetails details))
          details.TCPHelper?.StopTcpServer();
      });
    }
  }
}
