/*
 * Registers callbacks with the NETDEV SDK for a logged-in device and forwards plain alarm reports
 * to an HTTP callback. eventSubscription creates the delegates and hands them to the SDK, which
 * then calls alarmMessCallBackV30 and the other handlers. For report type 0, alarmMessCallBackV30
 * builds an AlarmInfo with a formatted local time and a looked-up description. UpdateAlarmInfo
 * then serialises it to JSON with the device id and posts it to the configured callback URL.
 * Settings come from the static clientParameters, which the constructor sets.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NETSDKHelper;
using System;
using Torrolor.SDK.Features;
using Torrolor.Utils;
using GeneralDef;

namespace Torrolor.SDK.Features
{
    public class Events
    {
        /// <summary>
        /// The delegates are kept in fields so they stay reachable while the native library holds
        /// their function pointers. A delegate only referenced by native code can be garbage
        /// collected, and the SDK's next call would then fail.
        /// </summary>
        private static NETDEVSDK.NETDEV_AlarmMessCallBack_PF_V30 alarmCBV30 = null;
        private NETDEVSDK.NETDEV_AlarmMessCallBack_PF alarmCB = null;
        private NETDEVSDK.NETDEV_ExceptionCallBack_PF excepCB = null;
        private NETDEVSDK.NETDEV_FaceSnapshotCallBack_PF faceSnapCB = null;
        private NETDEVSDK.NETDEV_PassengerFlowStatisticCallBack_PF passengerCB = null;
        /// <summary>
        /// Static, so it is shared by every Events instance. Each constructor call replaces it, and
        /// UpdateAlarmInfo posts with whichever parameters were set last.
        /// </summary>
        private static ClientParameters clientParameters;

        public Events(ClientParameters _clientParameters)
        {
            clientParameters = _clientParameters;
        }


        #region Events Subscription


        /// <summary>
        /// This Method is used to subscribe NVR Event
        /// </summary>
        /// <returns></returns>
        public bool eventSubscription(ClientResponse clientResponse)
        {

            // The delegates are created even when clientResponse reports failure. In that case
            // none of them is passed to the SDK.
            alarmCB = new NETDEVSDK.NETDEV_AlarmMessCallBack_PF(alarmMessCallBack);
            alarmCBV30 = new NETDEVSDK.NETDEV_AlarmMessCallBack_PF_V30(alarmMessCallBackV30);
            excepCB = new NETDEVSDK.NETDEV_ExceptionCallBack_PF(exceptionCallBack);
            faceSnapCB = new NETDEVSDK.NETDEV_FaceSnapshotCallBack_PF(FaceSnapshotCallBack);
            if (clientResponse.isSuccess)
            {
                // All four registrations run before any result is checked. One failing call does
                // not stop the rest from being registered.
                int result = NETDEVSDK.NETDEV_SetAlarmCallBack_V30(clientResponse.data.m_lpDevHandle, alarmCBV30, IntPtr.Zero);
                int result2 = NETDEVSDK.NETDEV_SetAlarmCallBack(clientResponse.data.m_lpDevHandle, alarmCB, IntPtr.Zero);
                int result3 = NETDEVSDK.NETDEV_SetExceptionCallBack(excepCB, IntPtr.Zero);
                int result5 = NETDEVSDK.NETDEV_SetFaceSnapshotCallBack(clientResponse.data.m_lpDevHandle, faceSnapCB, IntPtr.Zero);

                // A return of 0 from any registration is treated as failure, so the method returns
                // false even if the other three succeeded.
                if (result == 0 || result2 == 0 | result3 == 0 || result5 == 0)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        public void alarmMessCallBackV30(IntPtr lpUserID, ref NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData)
        {
            // Exceptions are caught here and written to the console, so no exception escapes back
            // into the native caller of this callback.
            try
            {


                if ((int)NETDEV_ALARM_REPORT_INFO_TYPE_E.NETDEV_ALARM_REPORT_INFO_TYPE_EVENT == pstReportInfo.dwReportType)
                {
                    // dwSize gives how many entries of astEventRes are filled. Only that many are
                    // visited.
                    for (int i = 0; i < pstReportInfo.stEventInfo.dwSize; ++i)
                    {
                        switch ((NETDEV_EVENT_ALARM_RES_E)(pstReportInfo.stEventInfo.astEventRes[i].dwResType))
                        {

                            case NETDEV_EVENT_ALARM_RES_E.NETDEV_EVENT_ALARM_RES_PARKING_TYPE:
                                switch (pstReportInfo.stEventInfo.dwEventActionType)
                                {
                                    case ((int)NETDEV_EVENT_ACTION_TYPE_E.NETDEV_EVENT_ACTION_TYPE_UNOCCUPIED):
                                        break;
                                    case ((int)NETDEV_EVENT_ACTION_TYPE_E.NETDEV_EVENT_ACTION_TYPE_OCCUPIED):
                                        break;
                                    case ((int)NETDEV_EVENT_ACTION_TYPE_E.NETDEV_EVENT_ACTION_TYPE_IN):
                                        break;
                                    case ((int)NETDEV_EVENT_ACTION_TYPE_E.NETDEV_EVENT_ACTION_TYPE_OUT):
                                        break;
                                    case ((int)NETDEV_EVENT_ACTION_TYPE_E.NETDEV_EVENT_ACTION_TYPE_INSIDE):
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case NETDEV_EVENT_ALARM_RES_E.NETDEV_EVENT_ALARM_RES_TMS_TYPE:
                                switch (pstReportInfo.stEventInfo.dwEventActionType)
                                {
                                    case (int)NETDEV_TMSIAG_TYPE_E.NETDEV_TMSIAG_TYPE_OCCUPY_OBJ:
                                        break;

                                    case (int)NETDEV_TMSIAG_TYPE_E.NETDEV_TMSIAG_TYPE_UNOCCUPY_OBJ:
                                        break;

                                    case (int)NETDEV_TMSIAG_TYPE_E.NETDEV_TMSIAG_TYPE_SHOW_TRACE:
                                        break;

                                    case (int)NETDEV_TMSIAG_TYPE_E.NETDEV_TMSIAG_TYPE_ALARMTIMEOUT:
                                        break;

                                    case (int)NETDEV_TMSIAG_TYPE_E.NETDEV_TMSIAG_TYPE_SCENE_CHANGE:
                                        break;
                                    default:

                                        break;
                                }
                                break;
                        }
                    }
                }
                else if (pstReportInfo.dwReportType == 0)
                {
                    try
                    {
                        AlarmInfo event_class = new AlarmInfo();
                        event_class.TimeStamp = pstReportInfo.stAlarmInfo.tAlarmTimeStamp;
                        // The raw seconds value is kept in TimeStamp, and its formatted local-time
                        // string goes in Time, so the receiver gets both.
                        event_class.Time = getStrTime(pstReportInfo.stAlarmInfo.tAlarmTimeStamp);
                        event_class.ID = (int)pstReportInfo.stAlarmInfo.dwAlarmType;
                        // The numeric alarm type is sent as eventCode, and its text description as
                        // Event.
                        event_class.Message = getAlarmInfo((int)pstReportInfo.stAlarmInfo.dwAlarmType);
                        event_class.Channel = (int)pstReportInfo.stAlarmInfo.dwChannelID;

                        UpdateAlarmInfo(event_class);

                    }
                    catch (Exception exp) { Console.Write("alarm info: " + exp.Message); }

                }
            }
            catch (Exception exp) { Console.Write("main: " + exp.Message); }
        }

        /// <summary>
        /// Writes the alarm type's description to the console and does not post anything.
        /// </summary>
        public void alarmMessCallBack(IntPtr lpUserID, int dwChannelID, NETDEV_ALARM_INFO_S stAlarmInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData)
        {
            Console.WriteLine("AlarmMessageCallback: " + getAlarmInfo(stAlarmInfo.dwAlarmType));
        }

        public void exceptionCallBack(IntPtr lpUserID, int dwType, IntPtr lpExpHandle, IntPtr lpUserData)
        {
            string strAlarmInfo = getAlarmInfo(dwType);
        }

        private void FaceSnapshotCallBack(IntPtr lpUserID, ref NETDEV_TMS_FACE_SNAPSHOT_PIC_INFO_S pstFaceSnapShotData, IntPtr lpUserParam)
        {

        }

        #endregion

        #region Send Event Updates

        /// <summary>
        /// This Method will send the alarm info to the callback url
        /// 
        /// </summary>
        /// <param name="info"></param>
        ///  
        public void UpdateAlarmInfo(AlarmInfo info)
        {
            try
            {
                // On a dynamic JObject, each member assignment adds a JSON property with that
                // exact name and casing. For example, the info fields become "Event", "eventCode",
                // "Channel", "Time" and "Timestamp".
                dynamic result = new JObject();
                result.isEvent = true;
                result.eventCategory = "general";
                result.Event = info.Message;
                result.eventCode = info.ID;
                result.Channel = info.Channel;
                result.Time = info.Time;
                result.Timestamp = info.TimeStamp;
                result.DeviceID = clientParameters.deviceId;

                // JObject.ToString() produces indented JSON text, which is the body handed to
                // ProxyServer.Post. Any exception from building or posting is written to the
                // console and is not rethrown.
                ProxyServer.Post(clientParameters.callbackUrl, result.ToString());
            }
            catch (Exception e)
            {
                Console.Write("UpdateAlarmInfo: " + e.Message);
            }
        }

        #endregion

        #region Private Functions


        /// <summary>
        /// This methods will convert Event time into readable manner
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private string getStrTime(Int64 time)
        {
            // The seconds are added to the UTC epoch and the result is converted to local time, so
            // the offset in effect at the event date, including daylight saving, is applied.
            var startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // In a .NET custom format, "/" and ":" are replaced by the current culture's date and
            // time separators. For example, time 0 on a UTC machine with an invariant-style
            // culture gives "1970/01/01 00:00:00".
            return startTime.AddSeconds(time).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
        }
        /// <summary>
        /// get Alram Event Info
        /// </summary>
        /// <param name="dwAlarmType"></param>
        /// <returns></returns>
        private string getAlarmInfo(int dwAlarmType)
        {
            string pchInfo = null;


            // This is a linear scan of the alarm table, and the first entry with a matching
            // alarmType wins.
            for (int i = 0; i < NETDEMO.gastNETDemoAlarmInfo.Length; ++i)
            {
                if (dwAlarmType == NETDEMO.gastNETDemoAlarmInfo[i].alarmType)
                {
                    pchInfo = NETDEMO.gastNETDemoAlarmInfo[i].reportAlarm;
                    break;
                }
            }

            // This check runs after the table lookup, so for this code it overrides whatever the
            // table returned.
            if (1269 == dwAlarmType)
            {
                pchInfo = "Resolution changed";
            }

            // If the type matched no table entry and no special case, it falls back to "Unknown
            // alarm", so callers never get null.
            if (pchInfo == null)
            {
                pchInfo = "Unknown alarm";
            }
            return pchInfo;
        }

    }

    #endregion
}
