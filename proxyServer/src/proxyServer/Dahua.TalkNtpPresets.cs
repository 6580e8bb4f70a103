/*
 * Drives three device operations through the NetSDK NETClient wrapper for this partial class:
 * opening and closing a talk session with recording, reading the device's NTP settings, and moving
 * a PTZ camera by action or to a preset. Each device call copies a managed SDK structure into
 * unmanaged memory with Marshal, passes that pointer under the shared _LoginID, and frees the
 * buffer afterward. The talk state lives in m_TalkID, which is non-zero only while a session is
 * open, so start and stop requests must alternate for the handle to match the device. syncNTP
 * refreshes the shared fields ntp_config, ntp_update_interval, next_ntpcheck and time_offset_mins
 * only when the read succeeds. AudioAnnoucementControl and the preset ptzControl answer with JSON
 * strings whose errorCode is 0 on success and -1 on failure.
 */
using System;
using System.Runtime.InteropServices;
using NetSDKCS;
using System.Timers;
using VideoOS.Platform.SDK.Export;
using Newtonsoft.Json.Linq;
using System.Dynamic;

namespace proxyServer {
    // PTZ COMMANDS : https://dahuawiki.com/HTTP/NetSDK_DHSDK_(C/C%2B%2B,_.NET,_Java,_Python,_Android,_Linux_Versions)#PTZ
    // SDC search : https://dahuawiki.com/Search_(SDC)
    public partial class Dahua : Device {

        /// <summary>
        /// cameraIdentifier is parsed with int.Parse, which throws on non-numeric input before any
        /// device call. A start request (state true) opens a session only when m_TalkID is zero, so
        /// a second start while one is open does nothing and still reports ok. A stop request
        /// (state false) runs RecordStop and StopTalk whatever m_TalkID holds, then clears it.
        /// </summary>
        public override string AudioAnnoucementControl(string cameraIdentifier, bool state) {
            int camid = int.Parse(cameraIdentifier);
            if (m_TalkID == System.IntPtr.Zero && state != false) {
                IntPtr pOutSpeak = IntPtr.Zero;
                IntPtr pOutTransfer = IntPtr.Zero;
                IntPtr pOutChannel = IntPtr.Zero;
                // Set encoding type
                IntPtr pWaveFormat = IntPtr.Zero;
                // Audio format applied before StartTalk: 16-bit PCM at 8000 Hz with a packet
                // period of 25, plus a 60-byte reserved array so the field has a value when the
                // structure is marshalled.
                var waveFormat = new NET_DEV_TALKDECODE_INFO
                {
                    encodeType = EM_TALK_CODING_TYPE.PCM,
                    dwSampleRate = 8000,
                    nAudioBit = 16,
                    nPacketPeriod = 25,
                    reserved = new byte[60],
                };
                // Each SetDeviceMode call reads from its own freshly allocated unmanaged copy;
                // these buffers are kept until after StartTalk and released together below.
                pWaveFormat = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_DEV_TALKDECODE_INFO)));
                Marshal.StructureToPtr(waveFormat, pWaveFormat, true);
                NETClient.SetDeviceMode(_LoginID, EM_USEDEV_MODE.TALK_ENCODE_TYPE, pWaveFormat);
                // Available speakers
                NET_SPEAK_PARAM speaker = new NET_SPEAK_PARAM()
                {
                    dwSize = (uint)Marshal.SizeOf(typeof(NET_SPEAK_PARAM)),
                    nMode = 0,
                    bEnableWait = false,
                    nSpeakerChannel = 0,
                };
                pOutSpeak = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_SPEAK_PARAM)));
                Marshal.StructureToPtr(speaker, pOutSpeak, true);
                NETClient.SetDeviceMode(_LoginID, EM_USEDEV_MODE.TALK_SPEAK_PARAM, pOutSpeak);
                // Talk forwarding
                NET_TALK_TRANSFER_PARAM struTransfer = new NET_TALK_TRANSFER_PARAM()
                {
                    dwSize = (uint)Marshal.SizeOf(typeof(NET_TALK_TRANSFER_PARAM)),
                };
                // A negative camid turns forwarding off and skips channel selection, leaving
                // pOutChannel zero. For example camid 3 writes 3 as a 32-bit int, selects that
                // talk channel, and then enables forwarding.
                if (camid < 0) {
                    struTransfer.bTransfer = false;
                } else {
                    struTransfer.bTransfer = true;
                    // choose a channel
                    pOutChannel = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                    Marshal.WriteInt32(pOutChannel, camid);
                    NETClient.SetDeviceMode(_LoginID, EM_USEDEV_MODE.TALK_TALK_CHANNEL, pOutChannel);
                }
                pOutTransfer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_TALK_TRANSFER_PARAM)));
                Marshal.StructureToPtr(struTransfer, pOutTransfer, true);
                NETClient.SetDeviceMode(_LoginID, EM_USEDEV_MODE.TALK_TRANSFER_MODE, pOutTransfer);
                // All the mode settings above are applied before StartTalk is called;
                // m_AudioDataCallBack is passed as the callback and IntPtr.Zero as the user data.
                m_TalkID = NETClient.StartTalk(_LoginID, m_AudioDataCallBack, IntPtr.Zero);
                Marshal.FreeHGlobal(pWaveFormat);
                Marshal.FreeHGlobal(pOutSpeak);
                Marshal.FreeHGlobal(pOutTransfer);
                // pOutChannel is still zero when camid was negative, and FreeHGlobal on a zero
                // pointer does nothing.
                Marshal.FreeHGlobal(pOutChannel);
                // The error body is built by string concatenation from the SDK's last error and
                // deviceId, not through the JSON serializer used for success.
                if (IntPtr.Zero == m_TalkID) {
                    return "{\"errorCode\" : -1, \"errorMessage\": \"" + NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }
                // If recording cannot start, the talk session is closed and the handle cleared so
                // a later start request can retry. The method then returns an error response.
                if (!NETClient.RecordStart(_LoginID)) {
                    NETClient.StopTalk(m_TalkID);
                    m_TalkID = IntPtr.Zero;
                    return "{\"errorCode\" : -1, \"errorMessage\": \"" + NETClient.GetLastError() + "\", \"DeviceID\": \"" + deviceId + "\"}";
                }
            } else if (!state) {
                // Recording is stopped before the talk session, the reverse of the start order.
                NETClient.RecordStop(_LoginID);
                NETClient.StopTalk(m_TalkID);
                m_TalkID = IntPtr.Zero;
            }

            Console.WriteLine("Camera: " + cameraIdentifier + " ,action: " + state.ToString());
            // Every path except a failed StartTalk or RecordStart ends here with errorCode 0.
            dynamic response = new ExpandoObject();
            response.errorCode = 0;
            response.message = "ok";
            return Newtonsoft.Json.JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Reads the device's NTP configuration and caches it, returning true only when
        /// GetDevConfig succeeds and reports exactly the size of NET_DEV_NTP_CFG. On false the
        /// cached fields keep their previous values, and any exception is turned into false.
        /// </summary>
        private bool syncNTP() {
            IntPtr tempPtr = IntPtr.Zero;
            uint bytesReturned = 0;
            try {
                tempPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_DEV_NTP_CFG)));
                // The current ntp_config is copied into the buffer first, so the buffer holds that
                // content before the SDK writes into it.
                Marshal.StructureToPtr(ntp_config, tempPtr, true);
                // Channel -1, the buffer size and m_WaitTime as the wait time go to the SDK;
                // bytesReturned reports how much it wrote.
                if (NETClient.GetDevConfig(_LoginID, EM_DEV_CFG_TYPE.NTP_CFG, -1, tempPtr, (uint)Marshal.SizeOf(typeof(NET_DEV_NTP_CFG)), ref bytesReturned, m_WaitTime)) {
                    if ((int)bytesReturned == Marshal.SizeOf(typeof(NET_DEV_NTP_CFG))) {
                        ntp_config = (NET_DEV_NTP_CFG)Marshal.PtrToStructure(tempPtr, typeof(NET_DEV_NTP_CFG));
                        ntp_update_interval = ntp_config.nUpdateInterval;
                        // The next check is due nUpdateInterval minutes from now; for example an
                        // interval of 60 read at 10:00 gives next_ntpcheck 11:00.
                        next_ntpcheck = DateTime.Now.AddMinutes(ntp_config.nUpdateInterval);
                        // Maps the zone enum to a fixed value: ZONE_0 gives 0, ZONE_1 to ZONE_19
                        // give rising positive values, and ZONE_20 to ZONE_32 give falling
                        // negative ones. A zone with no case leaves time_offset_mins at its
                        // previous value.
                        switch (ntp_config.emTimeZone) {
                            case EM_TIME_ZONE_TYPE.ZONE_0:
                                time_offset_mins = 0;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_1:
                                time_offset_mins = +3600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_2:
                                time_offset_mins = +7200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_3:
                                time_offset_mins = +10800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_4:
                                time_offset_mins = +12600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_5:
                                time_offset_mins = +14400;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_6:
                                time_offset_mins = +16200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_7:
                                time_offset_mins = +18000;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_8:
                                time_offset_mins = +19800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_9:
                                time_offset_mins = +20700;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_10:
                                time_offset_mins = +21600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_11:
                                time_offset_mins = +23400;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_12:
                                time_offset_mins = +25200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_13:
                                time_offset_mins = +28800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_14:
                                time_offset_mins = +32400;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_15:
                                time_offset_mins = +34200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_16:
                                time_offset_mins = +36000;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_17:
                                time_offset_mins = +39600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_18:
                                time_offset_mins = +43200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_19:
                                time_offset_mins = +46800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_20:
                                time_offset_mins = -3600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_21:
                                time_offset_mins = -7200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_22:
                                time_offset_mins = -10800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_23:
                                time_offset_mins = -12600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_24:
                                time_offset_mins = -14400;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_25:
                                time_offset_mins = -18000;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_26:
                                time_offset_mins = -21600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_27:
                                time_offset_mins = -25200;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_28:
                                time_offset_mins = -28800;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_29:
                                time_offset_mins = -32400;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_30:
                                time_offset_mins = -36000;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_31:
                                time_offset_mins = -39600;
                                break;
                            case EM_TIME_ZONE_TYPE.ZONE_32:
                                time_offset_mins = -43200;
                                break;
                        }
                        Console.WriteLine(time_offset_mins);
                        return true;
                    }
                }
                return false;
            } catch (Exception) {
                return false;
            } finally {
                // Runs on every path; if AllocHGlobal threw, tempPtr is still zero and freeing it
                // does nothing.
                Marshal.FreeHGlobal(tempPtr);
            }
        }

        /// <summary>
        /// Alter the PTZ on a camera setting the pan and tilt motion
        /// </summary>
        /// <param name="queryString">Passed the cameraType and the action to perform on the cameraid URI Parameter</param>
        /// <returns></returns>
        public override string ptzControl(System.Collections.Specialized.NameValueCollection queryString) {
            // momentSpeed defaults to 2 when absent, and a present but non-numeric value throws
            // from double.Parse. When both action and preset are given, action wins; preset is
            // used only without action, and a missing camid gives the Invalid argument response.
            double momentSpeed = (queryString["momentSpeed"] == null) ? 2 : double.Parse(queryString["momentSpeed"]);
            string cameraid = queryString["camid"];
            string action = queryString["action"];
            string preset = queryString["preset"];
            if (cameraid != null && action != null) return ptzControl(cameraid, action, momentSpeed);
            else if (preset != null && cameraid != null) return ptzControl(cameraid, preset);
            else return SessionManager.ConstructJSON(true, "Invalid argument", -1);
        }

        /// <summary>
        /// Make device to move to a specific preset
        /// </summary>
        /// <param name="cameraId">Camera ID</param>
        /// <param name="preset"></param>
        /// <returns></returns>
        public override string ptzControl(string cameraId, string preset) {
            bool result = false;

            // Int32.Parse throws on a non-numeric camera id; Convert.ToInt32 below returns 0 for a
            // null preset and throws on non-numeric text.
            int camera_id = Int32.Parse(cameraId);

            dynamic json = new JObject();
            dynamic response = new ExpandoObject();
            int iPresetIndex = Convert.ToInt32(preset) ;
            NET_PTZ_SPEED_UNIT stuSpeed = new NET_PTZ_SPEED_UNIT();
            // Zero is set for all three speed components before the speed is packed into the
            // preset structure.
            stuSpeed.fPositionX = stuSpeed.fPositionY = stuSpeed.fZoom = 0.0f;
            stuSpeed.szReserve = new byte[32];

            NET_PTZ_CONTROL_GOTOPRESET stuPreSet = new NET_PTZ_CONTROL_GOTOPRESET();
            stuPreSet.nPresetIndex = iPresetIndex;
            stuPreSet.stuSpeed = stuSpeed;
            IntPtr pGotoPreset = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_PTZ_CONTROL_GOTOPRESET)));
            // fDeleteOld is false because the memory was just allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(stuPreSet, pGotoPreset, false);

            // The preset index is passed both as the second command parameter and inside the
            // GOTOPRESET structure at pGotoPreset.
            result = NETClient.PTZControl(_LoginID,camera_id , EM_EXTPTZ_ControlType.POINT_MOVE_CONTROL, 0, iPresetIndex , 0, false, pGotoPreset );
            // The buffer is freed right after the call; only result and the SDK's last error are
            // read afterward.
            Marshal.FreeHGlobal(pGotoPreset);
            response.errorCode = NETClient.GetLastError();

            if (result)
            {
                json.errorMessage = "Ok";
                json.errorCode = 0;
            }
            else
            {
                // On failure the SDK's last error is reported as a hexadecimal string, for example
                // an error value of 23 becomes "17".
                json.errorMessage = DHNetSDK.CLIENT_GetLastError().ToString("X");
                json.errorCode = -1;
            }
            // JObject.ToString gives indented JSON with errorMessage and errorCode.
            return json.ToString();

        }


    }
}
