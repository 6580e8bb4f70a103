/*
 * Exposes three device operations as JSON-string results: downloading a recorded clip for a time
 * range, taking a snapshot, and a health query. ClipDownload starts an SDK download into the
 * dahuaClip folder under the application base directory, and DownLoadPosCallBack reacts to
 * progress on the handle stored in m_DownloadID. Snapshot requests a picture and polls the
 * snapComplete and snapError flags. SnapRevCallBack sets those flags and stores the picture as
 * Base64 in buf, so the two methods pass the image through these shared fields.
 */
using NetSDKCS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using System.Runtime.InteropServices;

namespace proxyServer
{
    public partial class Dahua : Device
    {
        //-------------------------- Methods -----------------------------

        #region Clip Section

        public override string ClipDownload(string cameraIdentifier, string startTime, string endTime, string eventId, string downloadPath)
        {
            dynamic message = new ExpandoObject();

            // We don't run if the start and eat times are the same
            if (long.Parse(startTime) == long.Parse(endTime))
            {
                message.errorCode = NETClient.GetLastError();
                message.response = "The start time is the same ad the end time!";
                return JsonConvert.SerializeObject(message);
            }
            // same thing if the start time is greater than the end time
            else if (long.Parse(startTime) > long.Parse(endTime))
            {
                message.errorCode = NETClient.GetLastError();
                message.response = "The start time is greater than the end time!";
                return JsonConvert.SerializeObject(message);
            }

            // Convert the times from unix to DateTime
            DateTimeOffset startDateTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(startTime));
            DateTimeOffset endDateTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(endTime));

            // The DateTime is rebuilt from the UTC parts of the offset, so Unix 60 becomes
            // 00:01:00 on the epoch day with an unspecified Kind.
            DateTime cliptimeStart = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, startDateTime.Hour, startDateTime.Minute, startDateTime.Second);
            DateTime cliptimeEnd = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, endDateTime.Hour, endDateTime.Minute, endDateTime.Second);

            int type = 1; // The type is 1, which is file stream
            // Boxes the int into unmanaged memory because SetDeviceMode takes a pointer. The
            // memory is freed right after the call, so each request allocates and releases its own
            // block.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
            Marshal.StructureToPtr(type, ptr, true);
            NETClient.SetDeviceMode(_LoginID, EM_USEDEV_MODE.RECORD_STREAM_TYPE, ptr);
            Marshal.FreeHGlobal(ptr);

            // create directory if it doesn't exist
            string videoFilepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dahuaClip");
            if (!Directory.Exists(videoFilepath))
            {
                Directory.CreateDirectory(videoFilepath);
            }

            // full clip path name
            sVideoFileName = Path.Combine(videoFilepath, eventId + ".mp4");

            // the clip must be written inside the clip directory
            string clipDirectory = Path.GetFullPath(videoFilepath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects any event id whose resolved path lands outside the clip directory, such as
            // one whose ".." segments climb above it. The trailing separator stops a sibling like
            // "dahuaClipX" from passing the prefix test.
            if (!Path.GetFullPath(sVideoFileName).StartsWith(clipDirectory, StringComparison.OrdinalIgnoreCase))
            {
                message.errorCode = -1;
                message.response = "Invalid event id";
                return JsonConvert.SerializeObject(message);
            }

            // download file
            // Use DownloadByTime function to download clips and generate a video file.
            m_DownloadID = NETClient.DownloadByTime(_LoginID, int.Parse(cameraIdentifier), EM_QUERY_RECORD_TYPE.ALL, cliptimeStart, cliptimeEnd, sVideoFileName, cbTimeDownLoadPos, IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero);

            // A zero handle means the SDK did not start the download. Otherwise the method returns
            // before the transfer finishes, and cbTimeDownLoadPos reports its progress.
            if (m_DownloadID == IntPtr.Zero)
            {
                message.errorCode = NETClient.GetLastError();
                message.response = "Download Failed";
                return JsonConvert.SerializeObject(message);
            }

            return JsonConvert.SerializeObject(new { errorCode = 0, response = "Clip downloaded successfully", eventID=sVideoFileName });
        }

        public void DownLoadPosCallBack(IntPtr lPlayHandle, uint dwTotalSize, uint dwDownLoadSize, int index, NET_RECORDFILE_INFO recordfileinfo, IntPtr dwUser)
        {
            result = false;
            // Progress for any handle other than the current download is ignored, but result is
            // still reset to false.
            if (lPlayHandle == m_DownloadID)
            {
                int nPos = 0;
                // UInt32.MaxValue marks the end of the download, and UInt32.MaxValue minus one
                // marks a failure. Only the end case sets result to true.
                if (UInt32.MaxValue == dwDownLoadSize)
                {
                    nPos = -1;
                    result = true;
                    Console.WriteLine(nPos.ToString() + "Download End");
                }
                else if (4294967294 == dwDownLoadSize)
                {
                    nPos = DOWNLOAD_FAILED;
                    Console.WriteLine(nPos.ToString() + "DOWNLOAD_FAILED");
                }
                else if (dwDownLoadSize >= dwTotalSize)
                {
                    nPos = 100;
                }
                else
                {
                    // The percentage is computed in unsigned integer arithmetic and truncated, so
                    // 512 of 2048 bytes gives 25.
                    nPos = (int)(dwDownLoadSize * 100 / dwTotalSize);
                }
            }
        }

        #endregion

        #region Snapshot Section

        public override string Snapshot(NameValueCollection queryString)
        {
            string cameraIdentifier = queryString["cameraid"];
            string time = queryString["time"];
            if (cameraIdentifier != null)
            {
                // A missing time is passed on as an empty string, and the overload below does not
                // read it.
                return Snapshot(cameraIdentifier, (time == null) ? "" : time);
            }

            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }

        public override string Snapshot(string cameraIdentifier, string time)
        {
            JArray data = new JArray();

            // Is important to convert the string into an integer
            int channelNumber = int.Parse(cameraIdentifier);

            NET_SNAP_PARAMS pstuSnapParams = new NET_SNAP_PARAMS();
            pstuSnapParams.Channel = (uint)channelNumber;
            pstuSnapParams.Quality = 6;
            pstuSnapParams.ImageSize = 2;
            pstuSnapParams.mode = 0;
            pstuSnapParams.InterSnap = 0;

            dynamic response = new JObject();

            // Both flags are cleared before the request, so the wait loop only reacts to the
            // callback for this snapshot.
            snapComplete = snapError = false;
            if (!NETClient.SnapPictureEx(_LoginID, pstuSnapParams, IntPtr.Zero))
            {
                // If the SDK refuses the request, the result is an empty JSON array, "[]".
                return data.ToString();
            }
            else
            {
                // The picture arrives on SnapRevCallBack; wait up to m_WaitTime for it.
                for (int i = 0; i < m_WaitTime / 100 && !snapComplete && !snapError; i++) System.Threading.Thread.Sleep(100);
                // The loop stops on completion, on error, or after m_WaitTime/100 sleeps of 100
                // ms, so 1000 gives at most 10 sleeps. buf is then read as it stands.
                response.buffer = buf;
                Console.WriteLine("Buffer: " + buf);

                data.Add(response);
            }

            return data.ToString();
        }

        private void SnapRevCallBack(IntPtr lLoginID, IntPtr pBuf, uint RevLen, uint EncodeType, uint CmdSerial, IntPtr dwUser)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "image";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            #region func NET_DEVSTATE_SNAP_REV
            // Only payloads with an EncodeType of 10 are copied. Any other value leaves both flags
            // unset, so Snapshot waits until its time limit.
            if (EncodeType == 10)
            {
                DateTime Timer;
                Timer = DateTime.Now;
                byte[] bufs = new byte[RevLen];
                // The unmanaged buffer is copied into a managed array of RevLen bytes before it is
                // Base64-encoded.
                Marshal.Copy(pBuf, bufs, 0, (int)RevLen);
                try
                {
                    buf = Convert.ToBase64String(bufs);
                    snapComplete = true;
                }
                catch
                {
                    snapError = true;
                }
            }
            #endregion
        }
        #endregion

        #region Health
        public override string Health(NameValueCollection queryString)
        {
            string pullHealth = queryString["pullHealth"];
            if (pullHealth == null)
            {
                // With no pullHealth parameter, the overload is called with false.
                return Health(false);
            }

            if (pullHealth != null)
            {
                // bool.Parse accepts only "true" or "false" in any case and throws FormatException
                // for any other text.
                bool enumCheckBool = bool.Parse(pullHealth);
                return Health(enumCheckBool);
            }

            return SessionManager.ConstructJSON(true, "Invalid arguments", -1);
        }
        #endregion
    }
}
