/*
 * Handles audio announcements for a camera. It resolves the camera to a platform Item and picks a
 * speaker related to that camera, or else the first speaker found anywhere in the configuration
 * tree. It then captures microphone audio with NAudio and forwards each captured buffer to that
 * speaker through an OutgoingSpeakerController. A one-shot timer ends the session by calling
 * StopPlay. The speaker, controller, wave input and timer are instance fields shared by these
 * methods, so each new request tears down the previous capture first. A per-stream diagnostic
 * snapshot is also built from portList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NAudio.Wave;
using Newtonsoft.Json;
using proxyServer.models;
using Serilog.Context;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Timers;
using VideoOS.Platform.Data;
using System.IO;
using VideoOS.Platform;
using VideoOS.Platform.SDK;
using VideoOS.Platform.SDK.Media;
using VideoOS.Platform.SDK.Export;
using VideoOS.Platform;
using VideoOS.Platform.SDK.Platform;
using System.Drawing.Imaging;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Carries per-stream playback flags, speed and a queue of step directions;
        /// isOneTimeCallComplete starts false for every new instance.
        /// </summary>
        private class ActionListDetails
        {
            public string StreamID { get; set; }
            public bool isForward { get; set; }
            public bool isFastForward { get; set; }
            public bool isPlay { get; set; }
            public bool fastseq { get; set; }
            public double Speed { get; set; }
            public Queue<bool> StepList { get; set; }
            public bool isOneTimeCallComplete { get; set; }
            public DateTime? StartSwitchTime { get; set; }
            public ActionListDetails()
            {
                isOneTimeCallComplete = false;
            }
        }
        /// <summary>
        /// State handed to the stop timer: State must be the MilestoneReceiver to stop, and Timer
        /// is an extra delay in milliseconds slept before stopping.
        /// </summary>
        private class StopPlayTimerObject
        {
            public object State { get; set; }
            public int Timer { get; set; }
            public StopPlayTimerObject()
            { 
            }
        }
        /// <summary>
        /// Profile entry whose name, value and default flag are set only through the constructor.
        /// </summary>
        private class ProfileListDetails
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public bool IsDefault { get; set; }
            public ProfileListDetails(string name, string value, bool isDefault)
            {
                Name = name;
                Value = value;
                IsDefault = isDefault;
            }
        }
        /// <summary>
        /// Returns a JSON string. On success it is {"response":0}, even when no speaker was found
        /// and nothing played. On an exception it is the preset errorCode -1 response.
        /// ExpandoObject keys are case sensitive, so ErrorCode is added alongside errorCode rather
        /// than replacing it.
        /// </summary>
        public string AudioAnnoucementControl(string identifier, string cameraNumber, string action, string option)
        {
            dynamic response = new ExpandoObject();
            response.errorCode = -1;
            response.errorMessage = "Audio request failed";
            response.DeviceID = deviceId;

            try
            {
                // A camera number that is not a GUID is taken as an index into this device's
                // sensorDetails list, e.g. "2" selects sensorDetails[deviceId][2]. Text that is
                // neither a GUID nor an integer throws and reaches the catch below.
                if (!Guid.TryParse(cameraNumber, out _))
                {
                    cameraNumber = sensorDetails[deviceId][Convert.ToInt32(cameraNumber)].ToString();
                    if (!Guid.TryParse(cameraNumber, out _))
                    {
                        dynamic response2 = new ExpandoObject();
                        response2.errorCode = -1;
                        response2.errorMessage = "Invalid Command";
                        response2.DeviceID = deviceId;
                        return JsonConvert.SerializeObject(response2);
                    }
                }
                // Parsed before the speaker lookup, so a non-numeric action fails the whole
                // request through the catch.
                int actionValue = Convert.ToInt32(action);
                Item Item = null;
                // item is a KeyValuePair, and its default has a null Key when the device has no
                // cached camera list.
                var item = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                if (item.Key != null)
                {
                    Item = item.Value.Find(c => c.FQID.ObjectId == Guid.Parse(cameraNumber));
                }
                else
                {
                    // Fills the cache for this device, then repeats the lookup. Item stays null if
                    // no camera has the requested ObjectId.
                    getSelectedCamera(deviceId);
                    item = cameraListCache.Where(c => c.Key == deviceId).FirstOrDefault();
                    Item = item.Value.Find(c => c.FQID.ObjectId == Guid.Parse(cameraNumber));
                }
                // GetSpeaker returns null for a null Item, which sends the search to the whole
                // configuration tree.
                _speaker = GetSpeaker(Item);
                if (_speaker == null)
                {
                    _speaker = GetSpeakerAll(VideoOS.Platform.Configuration.Instance.GetItems());
                }
                if (_speaker != null)
                {
                    // Action 1 opens the microphone; any other number stops playback. The option
                    // gives the open time in seconds, 30 when it does not parse.
                    if (actionValue == 1)
                    {
                        if (!int.TryParse(option, out int openMicTime))
                            openMicTime = 30;
                        Console.WriteLine(PlayAudioFromMic(true, openMicTime * 1000));
                    }
                    else
                    {
                        StopPlay();
                    }
                }

                dynamic response1 = new ExpandoObject();
                response1.response = 0;
                return JsonConvert.SerializeObject(response1);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Live error: {0}", ex.Message);
                Console.WriteLine("Live errorDetails: {0}", ex.StackTrace);
                response.ErrorCode = "Unknown Error";
            }

            return JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Depth-first search that returns the first non-folder Speaker item. Folders are searched
        /// recursively, and the search stops as soon as a child search finds one. Non-folder items
        /// of other kinds are skipped. Returns null when the tree holds no speaker.
        /// </summary>
        private Item GetSpeakerAll(List<Item> items)
        {
            Item Li = null;
            foreach (var Item in items)
            {
                if (Item.FQID.Kind == Kind.Speaker && Item.FQID.FolderType == VideoOS.Platform.FolderType.No)
                {
                    Li = Item;
                    break;
                }
                else
                {
                    if (Item.FQID.FolderType != VideoOS.Platform.FolderType.No)
                    {
                        Li = GetSpeakerAll(Item.GetChildren());
                        if (Li != null)
                        {
                            break;
                        }
                    }
                }
            }
            return Li;
        }

        /// <summary>
        /// Scans only the camera's related items. The loop does not break, so when several speakers
        /// are related, the last one listed wins.
        /// </summary>
        private Item GetSpeaker(Item items)
        {
            Item Li = null;
            if (items != null)
            {
                List<Item> relatedItems = items.GetRelated();
                if (relatedItems.Count > 0)
                {
                    foreach (var Item in relatedItems)
                    {
                        if (Item.FQID.Kind == Kind.Speaker && Item.FQID.FolderType == VideoOS.Platform.FolderType.No)
                        {
                            Li = Item;
                        }
                    }
                }
            }
            return Li;
        }
        private System.Threading.Timer stopMicTimer;
        /// <summary>
        /// Restarts the microphone session. An existing controller is closed with a 100 timeout and
        /// reused, and any previous wave input is stopped and disposed. A new capture then starts
        /// on input device 0 and a stop timer is armed. Returns true once both are running, and
        /// false if any step throws.
        /// </summary>
        public bool PlayAudioFromMic(bool useNAudio, int milliSecondsToStopMic)
        {
            bool retVal = false;
            try
            {
                if (_outgoingSpeakerController == null)
                {
                    _outgoingSpeakerController = new OutgoingSpeakerController();
                }
                else
                {
                    _outgoingSpeakerController.Close(100);
                }
                if (waveInEvent != null)
                {
                    // Unsubscribing first keeps the old device's buffers from reaching
                    // WaveInEvent_DataAvailable once the replacement starts.
                    waveInEvent.DataAvailable -= WaveInEvent_DataAvailable;
                    waveInEvent.StopRecording();
                    waveInEvent.Dispose();
                }
                waveInEvent = new WaveInEvent();
                waveInEvent.DeviceNumber = 0;
                // 8000 Hz, 16-bit stereo gives 8000 × 2 × 2 = 32000 bytes per second. This must
                // match the format given to InitOutgoingWaveFormat in the data handler.
                waveInEvent.WaveFormat = new WaveFormat(8000, 16, 2);
                waveInEvent.DataAvailable += WaveInEvent_DataAvailable;
                waveInEvent.StartRecording();
                // The timer fires once after milliSecondsToStopMic and stops playback; a new
                // request disposes the previous timer so it cannot stop the later session.
                stopMicTimer?.Dispose();
                // A period of Timeout.Infinite makes the timer fire once. Timer = 0 means the
                // callback stops playback without extra delay.
                stopMicTimer = new System.Threading.Timer(timer_Elapsed, new StopPlayTimerObject() { State = this, Timer = 0 }, milliSecondsToStopMic, Timeout.Infinite);
                retVal = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return retVal;
        }

        /// <summary>
        /// Runs for each captured buffer. While the controller is not Busy, it sets the outgoing
        /// format, initialises from a player wrapping this buffer, connects to the chosen speaker
        /// and starts transmitting. Only then is the buffer sent, so the first buffer also opens
        /// the connection. Depends on _speaker being set by AudioAnnoucementControl.
        /// </summary>
        private void WaveInEvent_DataAvailable(object sender, WaveInEventArgs e)
        {
            AudioStreamPlayer audioStreamPlayer = new AudioStreamPlayer(new MemoryStream(e.Buffer, 0, e.BytesRecorded), false);
            audioStreamPlayer.OutgoingWaveFormatChannels = 2;
            audioStreamPlayer.OutgoingWaveFormatBitsPerSample = 16;
            audioStreamPlayer.OutgoingAudioWaveFormatSamplesPerSecond = 8000;
            // 2 channels × 16 bits / 8 = 4 bytes per sample frame.
            audioStreamPlayer.BlockAlign = (short)(audioStreamPlayer.OutgoingWaveFormatChannels * audioStreamPlayer.OutgoingWaveFormatBitsPerSample / 8);
            audioStreamPlayer.DataSize = 0;
            // 8000 / 20 = 400 samples, i.e. 50 ms of audio per forwarded block.
            audioStreamPlayer.ForwardSampleBlockSize = audioStreamPlayer.OutgoingAudioWaveFormatSamplesPerSecond / 20;
            if (!_outgoingSpeakerController.Busy)
            {
                _outgoingSpeakerController.InitOutgoingWaveFormat(2, 16, 8000);
                _outgoingSpeakerController.Init(audioStreamPlayer);
                _outgoingSpeakerController.Connect(_speaker.FQID, 0);
                _outgoingSpeakerController.TransmitStart();
            }
            _outgoingSpeakerController.SendWrappedData(e.Buffer);
        }

        /// <summary>
        /// Static to fit the timer callback signature, so the receiver instance arrives through the
        /// state object.
        /// </summary>
        private static void timer_Elapsed(object state)
        {
            var stopPlayTimerObject = state as StopPlayTimerObject;
            // Blocking sleep holds the pool thread for the given time; the timer's due time is
            // what sets when the audio stops.
            Thread.Sleep(stopPlayTimerObject.Timer);
            (stopPlayTimerObject.State as MilestoneReceiver).StopPlay();
        }

        /// <summary>
        /// Stops capture, then stops transmission before closing the controller with a 100 timeout.
        /// The wave input is left undisposed; the next PlayAudioFromMic call disposes it. Returns
        /// false when no controller was ever created or when any step throws.
        /// </summary>
        public bool StopPlay()
        {
            try
            {
                if (waveInEvent != null)
                {
                    waveInEvent.StopRecording();
                }
                if (_outgoingSpeakerController != null)
                {
                    _outgoingSpeakerController.TransmitStop();
                    _outgoingSpeakerController.Close(100);
                    return true;
                }
                else
                {
                    Console.WriteLine("Error in stopping: No active player found.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in stopping: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Builds one anonymous object per portList entry, keyed by its stream tag. EndPoint and
        /// SeekTime become null when unset, and SeekTime uses the round-trip "o" format.
        /// </summary>
        public override object CustomDiagnostics()
        {
            List<object> returnList = new List<object>();
            foreach(var item in portList)
            {
                var childItem = item.Value;
                var tag = item.Key;
                var response = new
                {
                    StreamID = tag,
                    childItem.IsLive,
                    childItem.IsStreamingSocketOpen,
                    childItem.CamID,
                    childItem.StreamingMediaType,
                    EndPoint = childItem.EndPoint?.ToString(),
                    childItem.TCPPort,
                    childItem.isFileDump,
                    SeekTime = childItem.SeekTime?.ToString("o"),
                    childItem.Width,
                    childItem.Height,
                    childItem.FPS,
                    childItem.Compression,
                    childItem.NoTransmit,
                    childItem.KeyFramesOnly,
                    childItem.SensorName
                };
                returnList.Add(response);
            }
            return returnList;
        }
    }
}
