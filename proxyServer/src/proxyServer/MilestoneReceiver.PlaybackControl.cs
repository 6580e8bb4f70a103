using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using proxyServer.models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Dynamic;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using System.Net.WebSockets;
using VideoOS.Platform.SDK.Platform;
using proxyServer;
using System.Windows.Forms;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Queues or updates one playback action per stream and returns JSON; a bad camera id
        /// returns errorCode -1, otherwise errorCode 0 with the resolved camera id as "port".
        /// </summary>
        public new string PlaybackControl(string identifier, string cameraIdentifier, string flag, string options, string streamingid, DateTime? starttime = null)
        {
            Guid cameraId;
            if(!Guid.TryParse(cameraIdentifier, out cameraId))
            {
                // A non-GUID camera id is read as a channel number of this device's sensor list, so
                // "2" picks the sensor of channel 2; a non-numeric value or a number not in the list
                // gives the error below.
                try
                {
                    cameraIdentifier = sensorDetails[this.deviceId][Convert.ToInt32(cameraIdentifier)].ToString();
                }
                catch (Exception)
                {
                    cameraIdentifier = null;
                }
                if(!Guid.TryParse(cameraIdentifier, out cameraId))
                {
                    dynamic error = new ExpandoObject();
                    error.errorCode = -1;
                    error.errorMessage = "Invalid Command";
                    error.DeviceID = this.deviceId;
                    return JsonConvert.SerializeObject(error);
                }
            }
            // The stream named by streamingid, else the first whose key starts with the camera GUID
            // before the first underscore; with no match the stream id is null.
            string streamIdentifier = streamingid != null && portList.ContainsKey(streamingid) ? streamingid : portList.Where(x => x.Key.Split('_')[0] == cameraId.ToString()).Select(x => x.Key).FirstOrDefault();
            
            // Throws on a null or non-numeric options string, even for pause or step commands.
            double speedvalue = Convert.ToDouble(options);

            var isForward = false;
            var isPlay = true;
            var isFastForward = false;
            bool fastseq = false;
            bool isStepForward = false;
            bool isStepReverse = false;

            //Check if we are going forward or backwards
            if (flag.ToString().Equals(capability.PLAYBACK_REVERSE.ToString()))
                isForward = false;
            else if (flag.ToString().Equals(capability.PLAYBACK_STEP_FORWARD.ToString()))
                isStepForward = true;
            else if (flag.ToString().Equals(capability.PLAYBACK_STEP_REVERSE.ToString()))
                isStepReverse = true;
            else
                isForward = true;

            //Check if we are playing or puasing
            if (flag.ToString().Equals(capability.PLAYBACK_PAUSE.ToString()))
                isPlay = false;


            //prevent controller from initiating duplicate request
            var actionexists = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier);
            // An existing action for the stream is updated in place instead of adding a second
            // action for it.
            if (actionexists != null && actionexists.StreamID != null)
            {
                actionexists.isForward = isForward;
                actionexists.isOneTimeCallComplete = false;
                actionexists.isPlay = isPlay;
                // Speed is taken from each command, so later commands can change it.
                actionexists.Speed = speedvalue;
                actionexists.StartSwitchTime = starttime;
                var action = actionexists;
                // Each step command adds one entry, true for forward and false for reverse, so
                // repeated steps queue up in order.
                if (isStepForward || isStepReverse)
                {
                    action.StepList.Enqueue(isStepForward);
                }
                else
                {
                    // Any non-step command drops pending steps so they do not run after play,
                    // pause or reverse.
                    action.StepList.Clear();
                }

                Console.WriteLine(string.Format("Step Queue:{0}", action.StepList.Count));
            }
            // With no stream for the camera there is nothing to control, and an action with a null
            // stream id would break the lookups in JPEGFetchThread.
            else if (streamIdentifier != null)
            {
                var stepQueue = new Queue<bool>();
                if (isStepForward || isStepReverse)
                {
                    stepQueue = new Queue<bool>();
                    stepQueue.Enqueue(isStepForward);
                }
                actionList.Add(new ActionListDetails { StreamID = streamIdentifier, isForward = isForward, isPlay = isPlay, isFastForward = isFastForward, fastseq = fastseq, Speed = speedvalue, StepList = stepQueue, StartSwitchTime = starttime});
            }

            dynamic res = new ExpandoObject();
            res.errorCode = 0;
            res.port = cameraIdentifier;
            res.pid = currentProcess.Id;

            return JsonConvert.SerializeObject(res);
        }

        /// <summary>
        /// Only identifier, action, cameraNumber and timeoutSeconds are passed on; "control" is
        /// read but not used.
        /// </summary>
        public override string AudioAnnoucementControl(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string input_value = queryString["action"];
            string cameraNumber = queryString["cameraNumber"];
            string control = queryString["control"];
            string timeoutSeconds = queryString["timeoutSeconds"];
            return AudioAnnoucementControl(identifier, cameraNumber, input_value, timeoutSeconds);
        }
    }
}
