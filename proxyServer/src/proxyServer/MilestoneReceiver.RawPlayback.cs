/*
 * Streams recorded video for one client session, with each method running its own loop until the
 * video source returns no more data. RawPlayback reads batches of raw frames and strips a fixed
 * header from each. It sends the rest to the session's TCP clients and can also dump it to a file.
 * RawFetchThread sends JPEG frames through WriteToPlayback. Both loops poll the shared actionList
 * entry for their stream ID to pause, change direction or step, and RawPlayback also follows
 * one-shot seek requests stored on its portList entry.
 */
using Newtonsoft.Json;
using proxyServer.models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;

namespace proxyServer
{
    public partial class MilestoneReceiver : Device
    {
        /// <summary>
        /// Pulls frame batches from rawVideoSource until a read yields null, forwarding each frame
        /// and honouring pause and seek requests between reads; closes the source when the loop
        /// ends or an exception is caught.
        /// </summary>
        private void RawPlayback(RawVideoSourceDataList dataArr, RawVideoSource rawVideoSource, string streamingId)
        {
            // Session settings for this stream; FirstOrDefault yields null when portList holds no
            // entry for the ID.
            var res = portList.Where(x => x.Key == streamingId).Select(x => x.Value).FirstOrDefault();
            FileStream fileStream = null;
            bool isForward = true;
            try
            {
                if (res.isFileDump)
                    fileStream = new FileStream($"processed_video_frames_{streamingId}.bin", FileMode.OpenOrCreate);

                // The loop also ends when a read returns something that is not a
                // RawVideoSourceDataList, since the "as" cast then gives null.
                while (dataArr != null)
                {
                    Console.WriteLine("Frames: " + dataArr.List.Count);
                    foreach (RawVideoSourceData item in dataArr.List)
                    {
                        // Sleeping 1 ms per frame paces delivery and yields the CPU between sends.
                        Thread.Sleep(1);
                        Console.WriteLine(streamingId);
                            if(res == null)
                            {
                                // This break leaves only the current batch; the outer loop still
                                // reads the next one.
                                break;
                            }

                            // Each frame begins with HEADER_SIZE bytes of header; for an N-byte
                            // frame, bytes HEADER_SIZE through N-1 are sent.
                            res.TCPHelper.SendFrameToClients(item.Content, HEADER_SIZE, item.Content.Length - HEADER_SIZE);
                        
                        if (res.isFileDump)
                            fileStream.Write(item.Content, HEADER_SIZE, item.Content.Length - HEADER_SIZE);
                       

                        if (actionList.Count > 0)
                        {
                            // Control state is looked up per frame, so a pause takes effect
                            // mid-batch.
                            ActionListDetails details = actionList.FirstOrDefault(x => x.StreamID == streamingId);
                            if (details != null && details.StreamID != null)
                            {
                                isForward = details.isPlay;
                                if (!isForward)
                                {
                                    // Blocks this thread, re-reading isPlay every 500 ms until the
                                    // entry reports play again; frames are neither read nor sent
                                    // meanwhile.
                                    while (!isForward)
                                    {
                                        Thread.Sleep(500);
                                        if (actionList.FirstOrDefault(x => x.StreamID == streamingId) != null)
                                        {
                                            isForward = actionList.FirstOrDefault(x => x.StreamID == streamingId).isPlay;
                                        }
                                    }
                                }
                            }

                        }
                    }
                    // A pending seek takes priority over sequential reading and is cleared after
                    // use, so it is applied exactly once.
                    if (res.SeekTime != null)
                    {
                        dataArr = rawVideoSource.GetAtOrBefore(res.SeekTime ?? DateTime.Now) as RawVideoSourceDataList;
                        res.SeekTime = null;
                    }
                    else
                        dataArr = rawVideoSource.GetNext() as RawVideoSourceDataList;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the source close below still runs.
                Console.WriteLine("On Close stream error");
                Console.WriteLine("Error: "+e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
            // Reached both after a normal end and after a caught exception.
            rawVideoSource.Close();
        }

        /// <summary>
        /// Delivers a preloaded list of JPEG frames, then keeps fetching frames from
        /// _jpegVideoSource in the direction and mode set by this stream's actionList entry.
        /// </summary>
        public void RawFetchThread(string streamIdentifier, List<object> jpegVideoSourceList,  JPEGVideoSource _jpegVideoSource, DateTime startTime, PortDetails res)
        {
            // Holds the last fetched frame; the main loop runs only while it is non-null, so a
            // null or empty preload list means no live fetching at all.
            JPEGData data = null;
            // Timestamp of the last delivered frame, used as the base for step and time-jump
            // positioning.
            DateTime previous_dateTime = startTime;
            bool isForward = true, isPlay = true, isFastForward = false, fastseq = false;
            bool isOneTimeCallComplete = false;
            bool checkStep = false;
            bool checkStepRead = false;
            bool isPause = false;
            double seconds = 0;
            try
            {
                if (jpegVideoSourceList != null && jpegVideoSourceList.Count > 0)
                {
                    foreach (JPEGData buffer in jpegVideoSourceList)
                    {
                        data = buffer;
                        WriteToPlayback(data, streamIdentifier, null, StreamingMode.PLAYBACK);
                    }
                }

                while (data != null)
                {
                    // Reset each pass; only a single step sets it, and the flag is passed on to
                    // WriteToPlayback.
                    isPause = false;
                    if (actionList.Count > 0)
                    {
                        // Refreshes the control flags from the stream's entry before each fetch.
                        ActionListDetails details = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier);
                        if (details != null && details.StreamID != null)
                        {
                            isForward = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isForward;
                            isPlay = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isPlay;
                            isFastForward = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isFastForward;
                            fastseq = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).fastseq;
                            seconds = 0;
                            if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList != null)
                            {
                                Console.WriteLine(string.Format("Step Read 1:{0}", actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Count));
                            }
                            // StepList is a queue of step requests, one consumed per pass: true
                            // means step forward, false means step backward.
                            if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Count > 0)
                            {
                                if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Dequeue())
                                {
                                    checkStepRead = true;
                                    checkStep = false;
                                }
                                else
                                {
                                    checkStep = true;
                                    checkStepRead = false;
                                }
                                isOneTimeCallComplete = false;
                            }
                            else
                            {
                                checkStepRead = checkStep = false;
                                // With no queued steps, the entry's isOneTimeCallComplete decides
                                // whether the thread stays held after a finished step.
                                isOneTimeCallComplete = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isOneTimeCallComplete;
                            }
                        }
                            }
                    // Waits while paused or after a step has been served, re-reading the same
                    // state every second; queuing a new step clears isOneTimeCallComplete and
                    // releases the wait.
                    while (!isPlay || isOneTimeCallComplete)
                    {
                        if (actionList.Count > 0)
                        {
                            ActionListDetails details = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier);
                            if (details != null && details.StreamID != null)
                            {
                                isForward = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isForward;
                                isPlay = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isPlay;
                                isFastForward = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isFastForward;
                                fastseq = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).fastseq;
                                seconds = 0;
                                if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList != null)
                                {
                                    Console.WriteLine(string.Format("Step Read 2:{0}", actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Count));
                                }
                                if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Count > 0)
                                {
                                    if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Dequeue())
                                    {
                                        checkStepRead = true;
                                        checkStep = false;
                                    }
                                    else
                                    {
                                        checkStep = true;
                                        checkStepRead = false;
                                    }
                                    isOneTimeCallComplete = false;
                                }
                                else
                                {
                                    checkStepRead = checkStep = false;
                                    isOneTimeCallComplete = actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isOneTimeCallComplete;
                                }
                            }
                        }
                        Thread.Sleep(1000);
                    }

                    // A step jumps one second from the last frame time and reads a single frame.
                    // For example, last frame at 10:00:05.200 and a forward step gives
                    // GoTo(10:00:06.200, "Forward") and then GetNext.
                    if (checkStepRead || checkStep)
                    {
                        if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList != null)
                        {
                            Console.WriteLine(string.Format("Step Processing:{0}", actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StepList.Count));
                        }
                        Console.WriteLine("Step Processing: " + (checkStepRead ? "Forward" : "Reverse"));
                        isPause = true;
                        if (checkStepRead)
                            _jpegVideoSource.GoTo(previous_dateTime.AddMilliseconds(1000), "Forward");
                        else
                            _jpegVideoSource.GoTo(previous_dateTime.AddMilliseconds(-1000), "Reverse");

                        data = checkStepRead ? _jpegVideoSource.GetNext() as JPEGData : _jpegVideoSource.GetPrevious();

                        if (actionList.FirstOrDefault(x => x.StreamID == streamIdentifier) != null && actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).StreamID != null)
                        {
                            // Marks the step as served so the next pass parks in the wait loop
                            // until another step or a resume.
                            actionList.FirstOrDefault(x => x.StreamID == streamIdentifier).isOneTimeCallComplete = true;
                        }
                    }
                    else
                    if (isForward && seconds == 0)
                        data = _jpegVideoSource.GetNext() as JPEGData;
                    else if (!isForward && seconds == 0)
                        data = _jpegVideoSource.GetPrevious();
                    else
                    {
                        // Moves the position by seconds in the play direction. For example, 2
                        // seconds forward from 10:00:05 gives 10:00:07, then GoTo repositions the
                        // source there.
                        previous_dateTime = isForward
                        ? previous_dateTime.AddSeconds(seconds)
                        : previous_dateTime.AddSeconds(-1 * seconds);

                        _jpegVideoSource.GoTo(previous_dateTime, isForward ? "Forward" : "Reverse");

                        // In sequence mode, the direction comes from isFastForward rather than
                        // isForward.
                        if (fastseq)
                        {

                            if (isFastForward)
                                data = _jpegVideoSource.GetNextSequence();
                            else
                                data = _jpegVideoSource.GetPreviousSequence();
                        }
                        else
                        {
                            if (isForward)
                                data = _jpegVideoSource.GetNext() as JPEGData;
                            else
                                data = _jpegVideoSource.GetPrevious();
                        }
                    }


                    // A null frame is not sent and ends the outer loop on its next check;
                    // previous_dateTime advances only on delivered frames.
                    if (data != null)
                    {
                        previous_dateTime = data.DateTime;
                        WriteToPlayback(data, streamIdentifier, null, StreamingMode.PLAYBACK, isPause);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Errors end the thread after logging; _jpegVideoSource is not closed here.
                Console.WriteLine("RawFetchThread error: {0}", Ex.Message);
                Console.WriteLine("RawFetchThread errorDetails: {0}", Ex.StackTrace);
            }

        }
    }
}
