/*
 * Streams recorded JPEG frames for playback sessions and answers clip-list queries.
 * JPEGFetchThread first sends the frames found in the first second after the start time. It then
 * loops, reading this stream's control entry in actionList for pause, direction, fast sequence,
 * single steps and switch times, pulls the next or previous frame, and passes it to
 * WriteToPlayback tagged with a StreamingMode. JpegListFetchThread sends a given frame list
 * through a TCP helper and keeps reading forward from the source. ClipList checks the query
 * parameters and forwards them to an overload.
 */
using proxyServer.models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using VideoOS.Platform.Data;
using System.Linq;
using System.Timers;
using System.Collections.Concurrent;
using static System.Net.WebRequestMethods;
using Newtonsoft.Json;
using System.Net;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Serilog;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Runs on its own thread until a fetch returns no frame or an exception is caught. Control
        /// state is only read here, from the first actionList entry whose StreamID matches
        /// streamIdentifier; setting that entry's fields changes the stream while it runs.
        /// </summary>
        public void JPEGFetchThread(string streamIdentifier, JPEGVideoSource _jpegVideoSource, DateTime startTime, PortDetails res, bool? liveNoTransmit, bool? diagnostics)
        {
            // Holds the last frame fetched; the main loop runs only while it is non-null.
            JPEGData jpegData = null;
            // Base time for the seconds-based seek branch, updated to each fetched frame's time.
            DateTime currentTime = startTime;
            bool isForward = true;
            bool isPlay = true;
            bool isFastForward = false;
            bool isFastSequence = false;
            // A step flag is set only by dequeuing one entry from the StepList, and lasts for one
            // iteration.
            bool isStep = false; bool isStepForward = false, isStepReverse = false;

            // Sent with each frame so the receiver knows the mode it came from.
            StreamingMode scaleStatus = StreamingMode.PLAYBACK;
            // Every read of the control entry resets this to 0, which selects the plain forward or
            // reverse branch below.
            double seekIncrement = 0;
            try
            {
                // The source must be initialised before the first Get call.
                _jpegVideoSource.Init();
                TimeSpan t = new TimeSpan(0, 0, 1); // 1000 milliseconds timespan 
                List<object> data = new List<object>();
                // Asks for a one-second window from startTime so that at least one frame comes
                // back to start from.
                data = _jpegVideoSource.Get(startTime, t, 1); //1000 ms of padding to get atleast one frame
                // Called before the first WriteToPlayback for this stream, so the limits cover
                // every frame it sends.
                SetEnqueueDequeueMaxLength(streamIdentifier, 500, 2000);
                if (data != null && data.Count > 0)
                {
                    foreach (JPEGData j in data)
                    {
                        jpegData = j;
                        WriteToPlayback(jpegData, streamIdentifier, null, StreamingMode.PLAYBACK, false);
                        // Paces the first frames by their recorded gap. Milliseconds is only the
                        // millisecond part of the TimeSpan: a 40 ms gap sleeps 40 ms, while a 1.25
                        // s gap sleeps 250 ms.
                        Thread.Sleep((j.NextDateTime - j.DateTime).Milliseconds);
                    }
                }

                // If the first window held no frames, the method returns without streaming.
                if (jpegData != null)
                {
                    while (jpegData != null)
                    {
                        // Cleared each iteration, so a switch time is only acted on when the
                        // control entry carries one.
                        DateTime? startSwitchTime = null;

                        // The match is looked up again for each field, so every value comes from
                        // whichever entry matches first at the moment of that lookup.
                        if (actionList.Count > 0 && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier) != null && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StreamID != null)
                        {
                            isForward = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isForward;
                            isPlay = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isPlay;
                            isFastForward = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isFastForward;
                            isFastSequence = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).fastseq;
                            seekIncrement = 0;
                            startSwitchTime = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StartSwitchTime;

                            if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList != null)
                            {
                                Console.WriteLine(String.Format("Step Read 1:{0}", actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Count));
                            }
                            // Each queued bool is one step request, true for forward and false for
                            // reverse. One request is taken per iteration, and isStep is cleared
                            // so the wait loop below does not hold it back.
                            if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Count > 0)
                            {
                                if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Dequeue())
                                {
                                    isStepForward = true; isStepReverse = false;
                                }
                                else
                                {
                                    isStepReverse = true; isStepForward = false;
                                }
                                isStep = false;
                            }
                            else
                            {
                                isStepReverse = isStepForward = false;
                                // With no steps queued, isStep follows isOneTimeCallComplete. The
                                // step branch sets that flag after serving a step, so the thread
                                // then waits until a new step is queued or the flag is cleared.
                                isStep = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isOneTimeCallComplete;
                            }
                        }
                        // Waits while paused or after a finished step, reading the same control
                        // fields as above on each pass.
                        while (!isPlay || isStep)
                        {
                            if (actionList.Count > 0 && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier) != null && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StreamID != null)
                            {
                                isForward = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isForward;
                                isPlay = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isPlay;
                                isFastForward = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isFastForward;
                                isFastSequence = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).fastseq;
                                seekIncrement = 0;
                                if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList != null)
                                {
                                    Console.WriteLine(String.Format("Step Read 2:{0}", actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Count));
                                }
                                if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Count > 0)
                                {
                                    if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Dequeue())
                                    {
                                        isStepForward = true; isStepReverse = false;
                                    }
                                    else
                                    {
                                        isStepReverse = true; isStepForward = false;
                                    }
                                    isStep = false;
                                }
                                else
                                {
                                    isStepReverse = isStepForward = false;
                                    isStep = actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isOneTimeCallComplete;
                                }
                            }
                            // Polling once a second means a pause, resume or step request can take
                            // up to a second to apply.
                            Thread.Sleep(1000);
                        }

                        // An absolute seek requested through res is applied once and then cleared,
                        // so later iterations continue from the new position.
                        if (res.SeekTime != null)
                        {
                            _jpegVideoSource.GoTo((DateTime)res.SeekTime, "");
                            res.SeekTime = null;
                        }

                        // A step fetches exactly one frame in the requested direction and then
                        // marks the step done.
                        if (isStepForward || isStepReverse)
                        {
                            if (actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList != null)
                                Console.WriteLine(String.Format("Step Processing:{0}", actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StepList.Count));
                            Console.WriteLine("Step Processing: " + (isStepForward ? "Forward" : "Reverse"));
                            if (isStepForward)
                            {
                                scaleStatus = StreamingMode.PLAYBACK_STEP_FORWARD;
                                // The source is moved to the switch time before stepping, and the
                                // entry's StartSwitchTime is cleared so the jump happens only
                                // once.
                                if (startSwitchTime != null)
                                {
                                    _jpegVideoSource.GoToWithResult(startSwitchTime ?? currentTime.AddMilliseconds(100), "Forward");
                                    actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StartSwitchTime = null;
                                }
                            }
                            else
                            {
                                scaleStatus = StreamingMode.PLAYBACK_STEP_REVERSE;
                                if (startSwitchTime != null)
                                {
                                    _jpegVideoSource.GoToWithResult(startSwitchTime ?? currentTime.AddMilliseconds(-100), "Reverse");
                                    actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StartSwitchTime = null;
                                }
                            }

                            // GetNext's result is cast with as, so anything that is not a JPEGData
                            // becomes null and ends the loop.
                            jpegData = isStepForward ? _jpegVideoSource.GetNext() as JPEGData : _jpegVideoSource.GetPrevious();

                            // Makes the next iteration's control read set isStep, which holds the
                            // thread in the wait loop after this single frame.
                            if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier) != null && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StreamID != null)
                                actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).isOneTimeCallComplete = true;
                        }
                        else if (isForward && seekIncrement == 0)
                        {
                            // Normal forward playback. The source is repositioned only when a
                            // switch time was given, then reads the next frame.
                            scaleStatus = StreamingMode.PLAYBACK;
                            if (startSwitchTime != null)
                            {
                                _jpegVideoSource.GoToWithResult(startSwitchTime ?? DateTime.MinValue, "Forward");
                                actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StartSwitchTime = null;
                            }
                            jpegData = _jpegVideoSource.GetNext() as JPEGData;
                        }
                        else if (!isForward && seekIncrement == 0)
                        {
                            // Reverse playback works the same way as forward but reads the
                            // previous frame.
                            scaleStatus = StreamingMode.PLAYBACK_REVERSE;
                            if (startSwitchTime != null)
                            {
                                _jpegVideoSource.GoToWithResult(startSwitchTime ?? DateTime.MinValue, "Reverse");
                                actionList.FirstOrDefault(x => x.StreamID.Equals(streamIdentifier)).StartSwitchTime = null;
                            }
                            jpegData = _jpegVideoSource.GetPrevious();
                        }
                        else
                        {
                            // Moves by whole seconds from the last frame's time: at 10:00:00 with
                            // an increment of 5, forward gives 10:00:05 and reverse gives
                            // 09:59:55.
                            currentTime = isForward ? currentTime.AddSeconds(seekIncrement) : currentTime.AddSeconds(-1 * seekIncrement);
                            _jpegVideoSource.GoTo(currentTime, isForward ? "Forward" : "Reverse");
                            // In fast-sequence mode the direction comes from isFastForward, not
                            // isForward, and whole sequences are read instead of single frames.
                            if (isFastSequence)
                            {
                                if (isFastForward)
                                {
                                    jpegData = _jpegVideoSource.GetNextSequence();
                                }
                                else
                                {
                                    jpegData = _jpegVideoSource.GetPreviousSequence();
                                }
                            }
                            else
                            {
                                if (isForward)
                                {
                                    jpegData = _jpegVideoSource.GetNext() as JPEGData;
                                }
                                else
                                {
                                    jpegData = _jpegVideoSource.GetPrevious();
                                }
                            }
                        }

                        if (jpegData != null)
                        {
                            // Keeps currentTime at the last frame fetched, which the relative seek
                            // below counts from.
                            currentTime = jpegData.DateTime;
                            // A null liveNoTransmit counts as false, so frames are sent unless the
                            // caller passes true. Frames past the end time (the source's times are
                            // UTC) are not sent, while the controls can still move back into range.
                            if ((!liveNoTransmit ?? true) && !(jpegData.DateTime > res.EndTime?.ToUniversalTime()))
                            {
                                // Logs the frame's recorded time next to the local wall-clock
                                // time.
                                Console.WriteLine("* " + streamIdentifier + " : " + jpegData.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                WriteToPlayback(jpegData, streamIdentifier, null, scaleStatus, false);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends this stream's thread; it is only logged to the console.
                Console.WriteLine("JPEGFetchThread error: {0}", e.Message);
                Console.WriteLine("JPEGFetchThread errorDetails: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Sends a caller-supplied list of frames and then reads forward from the source with no
        /// pacing. Frames go through a TCP helper started here rather than through the default
        /// path.
        /// </summary>
        public void JpegListFetchThread(string streamIdentifier, List<object> jpegVideoSourceList, JPEGVideoSource _jpegVideoSource, DateTime startTime)
        {
            try
            {
                // 10 × 6000 = 60000 ms, a 60-second socket timeout.
                const int socketTimeoutMiliSec = 10 * 6000;
                TCPHelper tcpHelper = new TCPHelper(true, false, socketTimeoutMiliSec);
                // The port is fixed, so every call starts a server on 10102.
                tcpHelper.StartTcpServer(10102);

                JPEGData rawData = null;
                if (jpegVideoSourceList != null && jpegVideoSourceList.Count > 0)
                {
                    // Each element is cast directly to JPEGData; any other type throws an
                    // InvalidCastException, which the catch below logs.
                    foreach (object j in jpegVideoSourceList)
                    {
                        rawData = (JPEGData)j;
                        WriteToPlayback(rawData, streamIdentifier, tcpHelper, StreamingMode.PLAYBACK, false);
                    }
                }
                // An empty or null list leaves rawData null, so this loop is skipped and nothing
                // more is read from the source.
                while (rawData != null)
                {
                    // Continues from the source's current position, with no sleep between frames.
                    rawData = _jpegVideoSource.GetNext() as JPEGData;
                    Console.WriteLine(DateTime.Now.ToString() + " : " + "Data Time:" + rawData.DateTime.ToString());
                    WriteToPlayback(rawData, streamIdentifier, tcpHelper, StreamingMode.PLAYBACK, false);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("RawFetchThread error: {0}", e.Message);
                Console.WriteLine("RawFetchThread errorDetails: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Reads the query fields by their exact keys; keys that are absent come back as null.
        /// </summary>
        public override string ClipList(NameValueCollection queryString)
        {
            string identifier = queryString["identifier"];
            string cameraID = queryString["camid"];
            string externalSensorId = queryString["externalSensorId"];
            string sensorId = queryString["sensorId"];
            string startTime = queryString["starttime"];             // UTC start
            string endTime = queryString["endtime"];                 // UTC end
            // Only camid and starttime are required. The identifier, the sensor ids and endtime
            // are passed on even when null.
            if (cameraID != null && startTime != null)
            {
                return ClipList(identifier, externalSensorId, sensorId, cameraID, startTime, endTime);
            }

            // Missing required arguments produce an error JSON with code -1 instead of a clip
            // list.
            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }
    }
}
