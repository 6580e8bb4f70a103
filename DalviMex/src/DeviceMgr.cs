/*
 * Wraps four GarleTia SDK requests: paging through the device list, removing a device by serial,
 * listing a device's cameras, and subscribing a device to messages. Each method builds a URL,
 * method and body, and sends them through ZaldaVo_CmdWH or ZaldaVo_CmdWE. It then copies the reply
 * out of the unmanaged buffer into a byte array and deserializes it with Json.NET into a response
 * object. Failures are written through sdkdemo.printLogInfo and reported by returning false, while
 * results are appended to a list the caller passes by ref. The methods keep no shared state, so
 * they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace DalviMex
{
    /// <summary>
    /// Static wrappers over the GarleTia commands. Each returns false on any failure after logging
    /// it, and frees the SDK reply buffer on the paths that reach FreeBuf.
    /// </summary>
    class DeviceMgr
    {    
        /// <summary>
        /// Appends every device page to deviceList, asking for up to 20 entries per request at
        /// offset matchNum. The list is not cleared first, and devices added from earlier pages
        /// stay in it if a later request returns false. Example: if the service reports totalNum 45
        /// and page counts of 20, 20 and 5, the requests use positions 0, 20 and 40, and matchNum
        /// reaches 45, which ends the loop.
        /// </summary>
        public static bool getAllDevice(ref List<DeviceInfo> deviceList)
        {
            int           totalNum = 0;                            // Total number of devices.
            int           matchNum = 0;                            // The device number matched.
            string        strOutput = "" ;

            do
            {
                string szUrl = "/arc/sdk/v1/device/list" ;
                string szMethod = "POST";
                // The position sent is the running count of devices already received, so each
                // request asks for the next page.
                string szBody = "{\"position\": " + matchNum + ",\"maxResult\": 20 }";
                IntPtr pszRetV4 = IntPtr.Zero;
                int iRetLenV4 = 0;
                      
                if (!GarleTia.ZaldaVo_CmdWH(szUrl, szMethod, szBody, out pszRetV4, ref iRetLenV4))
                {
                    // The error code is read from ZaldaVo_GetLastError right after the failed
                    // call.
                    strOutput = "ZaldaVo_CmdWH failed! [url = " + szUrl + "] ,Error code = " + GarleTia.ZaldaVo_GetLastError();
                    sdkdemo.printLogInfo(strOutput);
                    GarleTia.ZaldaVo_FreeBuf(pszRetV4);

                    return false;
                }

                if (0 >= iRetLenV4)
                {
                    strOutput = "The device list is empty.";
                    sdkdemo.printLogInfo(strOutput);

                    return false;
                }
                
                // A managed copy of exactly iRetLenV4 bytes is decoded, and the SDK buffer itself
                // is released later through ZaldaVo_FreeBuf.
                byte[] psBufV4 = new byte[iRetLenV4];
                
                Marshal.Copy(pszRetV4, psBufV4, 0, iRetLenV4);
                
                // The reply is decoded as UTF-8.
                DeviceRootObject deviceListData = JsonConvert.DeserializeObject<DeviceRootObject>(Encoding.UTF8.GetString(psBufV4));
               
                // A missing errorCode is not treated as an error here; only a present value other
                // than "0" stops the paging and returns false.
                if ((null != deviceListData) && (null != deviceListData.errorCode) && (deviceListData.errorCode != "0"))
                {
                     strOutput = "[Error code = " + deviceListData.errorCode + ", message = " + deviceListData.message + "]Get device return error!";                     
                     sdkdemo.printLogInfo(strOutput);

                     GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                     return false;
                }

                if ((null != deviceListData) && (null != deviceListData.data) && (null != deviceListData.data.list))
                {
                    // An empty page is only logged; the method goes on, and the break below
                    // decides whether to stop.
                    if(deviceListData.data.list.Count == 0)
                    {
                        strOutput = "The device list is empty.";
                        sdkdemo.printLogInfo(strOutput);
                    }

                    for (int i = 0; i < deviceListData.data.list.Count; i++)
                    { 
                        deviceList.Add(deviceListData.data.list[i]);
                    }
                }

                // If data is absent or the page is empty, matchNum does not move and the loop stops.
                // Otherwise it ends once matchNum equals totalNum exactly.
                if((null != deviceListData) && (null != deviceListData.data))
                {
                    totalNum = deviceListData.data.totalNum;
                    // matchNum is added to, not replaced, so it holds the total received so far
                    // and becomes the next request's position.
                    matchNum += deviceListData.data.matchNum;
                }

                // The buffer is freed before the loop test, so every pass that reaches this point
                // releases its own reply.
                GarleTia.ZaldaVo_FreeBuf(pszRetV4);

                // Stopping on a zero or negative page count keeps the loop from repeating the same
                // position forever when matchNum never reaches totalNum.
                if ((null == deviceListData) || (null == deviceListData.data) || (0 >= deviceListData.data.matchNum))
                {
                    break;
                }
            } 
            while (matchNum != totalNum);

            // Reaching here means paging finished, even if no device was found.
            return true;
       }


        /// <summary>
        /// Removes the device with the given serial, which is placed inside a JSON string in the
        /// body. Unlike getAllDevice, an absent errorCode counts as failure here, since null
        /// differs from "0". The reply is decoded as ASCII.
        /// </summary>
        public static bool deleteDevice(string szDeviceSerial)
        {
            string szUrl = "/arc/sdk/v1/relevance/remove" ;
            string szMethod = "POST";
            string szBody = "{ \"deviceSerial\": \"" + szDeviceSerial + "\" }";
            
            IntPtr pszRetV4 = IntPtr.Zero;
            int iRetLenV4 = 0;

            string strOutput = "";

            if (!GarleTia.ZaldaVo_CmdWH(szUrl, szMethod, szBody, out pszRetV4, ref iRetLenV4))
            {
                strOutput = "ZaldaVo_CmdWH failed! [url = " + szUrl + "] ,Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strOutput);
                GarleTia.ZaldaVo_FreeBuf(pszRetV4);

                return false;
            }

            if (0 >= iRetLenV4)
            {
                strOutput = "ZaldaVo_CmdWH return is null!";
                sdkdemo.printLogInfo(strOutput);
                GarleTia.ZaldaVo_FreeBuf(pszRetV4);

                return false;
            }

            byte[] psBufV4 = new byte[iRetLenV4];
            
            Marshal.Copy(pszRetV4, psBufV4, 0, iRetLenV4);

            DeviceRemoveRspRootObject deviceRemoveRspData = JsonConvert.DeserializeObject<DeviceRemoveRspRootObject>(Encoding.ASCII.GetString(psBufV4));
          
            if ((null != deviceRemoveRspData) && (deviceRemoveRspData.errorCode != "0"))
            {
                strOutput = "Device delete failed! Device serial = " + szDeviceSerial + "[Error code = " + deviceRemoveRspData.errorCode + ", message = " + deviceRemoveRspData.message + "]";
                sdkdemo.printLogInfo(strOutput);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }

            GarleTia.ZaldaVo_FreeBuf(pszRetV4);
            return true;
        }

        /// <summary>
        /// Appends the camera entries for one device to deviceCameraList. The body sent is the bare
        /// serial, not a JSON object. The reply's error code is not inspected, so a reply that
        /// parses without data still returns true and adds nothing.
        /// </summary>
        public static bool getDeviceChannelInfo(string deviceSerial, ref List<DeviceCamera> deviceCameraList)
        {
            string szUrl = "/api/lapp/device/camera/list" ;
            string szMethod = "POST";
            string szBody = deviceSerial;
           
            IntPtr pszRetV4 = IntPtr.Zero;
            int iRetLenV4 = 0;

            // This call goes through ZaldaVo_CmdWE, not ZaldaVo_CmdWH like the other requests in this
            // class.
            if (!GarleTia.ZaldaVo_CmdWE(szUrl, szMethod, szBody, out pszRetV4, ref iRetLenV4))
            {
                string output = "ZaldaVo_CmdWE failed! [device serial = " + deviceSerial + ",error code = " + GarleTia.ZaldaVo_GetLastError() + "]";
                sdkdemo.printLogInfo(output);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }
            
            if (0 >= iRetLenV4)
            {
                string output = "ZaldaVo_CmdWE return is null!";
                sdkdemo.printLogInfo(output);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }

            byte[] psBufV4 = new byte[iRetLenV4];

            Marshal.Copy(pszRetV4, psBufV4, 0, iRetLenV4);

            DeviceCameraRootObject deviceChannelData = JsonConvert.DeserializeObject<DeviceCameraRootObject>(Encoding.UTF8.GetString(psBufV4));
           
            if ((null != deviceChannelData) && (null != deviceChannelData.data))
            {
                for (int i = 0; i < deviceChannelData.data.Count; i++)
                {
                    deviceCameraList.Add(deviceChannelData.data[i]);
                }
            }

            GarleTia.ZaldaVo_FreeBuf(pszRetV4);
            return true;
        }

        /// <summary>
        /// Subscribes a device to messages of subscribeType, which is written into the body as a
        /// JSON number. A nonzero or absent errorCode returns false with a generic log line that
        /// does not include the code.
        /// </summary>
        public static bool deviceSubscribe(string deviceSerial, int subscribeType)
        {
            string szUrl = "/arc/sdk/v1/messages/subscribe";
            string szMethod = "POST";
            string szBody = "{\"subType\":" + subscribeType + ", \"deviceSerial\": \"" + deviceSerial + "\"}";
           
            IntPtr pszRetV4 = IntPtr.Zero;
            int iRetLenV4 = 0;

            string output = "";

            if (!GarleTia.ZaldaVo_CmdWH(szUrl, szMethod, szBody, out pszRetV4, ref iRetLenV4))
            {
                output = "ZaldaVo_CmdWH failed! [url = " + szUrl + "] ,Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(output);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }

            if(0 >= iRetLenV4)
            {
                output = "ZaldaVo_CmdWH return is null!";
                sdkdemo.printLogInfo(output);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }

            byte[] psBufV4 = new byte[iRetLenV4];
           
            Marshal.Copy(pszRetV4, psBufV4, 0, iRetLenV4);

            SubscribeRetRootObject subscribeData = JsonConvert.DeserializeObject<SubscribeRetRootObject>(Encoding.ASCII.GetString(psBufV4));
            
            if ((null != subscribeData) && (subscribeData.errorCode != "0"))
            {
                output = "ZaldaVo_CmdWH failed!";
                sdkdemo.printLogInfo(output);

                GarleTia.ZaldaVo_FreeBuf(pszRetV4);
                return false;
            }

            GarleTia.ZaldaVo_FreeBuf(pszRetV4);
            return true;
        }
    }
}
