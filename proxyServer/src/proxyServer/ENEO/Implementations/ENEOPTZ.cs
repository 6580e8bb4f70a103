/*
 * Issues pan/tilt/zoom commands to a device through the native SDK. hasAbilityPTZ asks whether a
 * channel supports PTZ. actionPTZ runs one movement as a timed pair of JSON requests: it sends a
 * start, waits two seconds and then sends a stop.
 */
using Newtonsoft.Json;
using proxyServer.ENEO.Interfaces;
using System;
using SDKWrapperJsonValue;

namespace proxyServer.ENEO.Implementations
{
    class ENEOPTZ : IENEOPTZ
    {
        /// <summary>
        /// The request names only the channel and the term "ptz", and the native boolean is
        /// returned unchanged.
        /// </summary>
        public bool hasAbilityPTZ(IntPtr deviceHandle, int channel)
        {

            string param_ptz_control_json = JsonConvert.SerializeObject(new has_ability_json
            {
                channel = channel,
                term = "ptz"
            });
            return ENEOSDKImports.NativeMethods.se_has_ability(deviceHandle, param_ptz_control_json);
        }

        public void actionPTZ(IntPtr deviceHandle, int channel, string operation, int speed)
        {
            // A zero handle is rejected before any JSON is built, so the SDK is never called with
            // it.
            if (deviceHandle == IntPtr.Zero)
                throw new InvalidOperationException("Invalid device handle");

            // The channel is cast to uint, so a negative value wraps around: -1 becomes
            // 4294967295.
            string param_start = JsonConvert.SerializeObject(new ptz_control_json
            {
                ptz_type = "normal",
                channel = (uint)channel,
                operation = operation,
                flag = "start",
                speed = speed
            });
            int res_start = (int)ENEOSDKImports.NativeMethods.se_ptz_control(deviceHandle, param_start);
            // A native result of zero or below counts as failure. Throwing here means no stop is
            // sent for a start that failed.
            if (res_start <= 0)
                throw new Exception("failed to ptz action");

            // The movement lasts about two seconds because this thread blocks until the stop is
            // sent.
            System.Threading.Thread.Sleep(2000);

            // The stop request repeats the type, channel and operation of the start but carries no
            // speed.
            string param_stop = JsonConvert.SerializeObject(new ptz_control_json
            {
                ptz_type = "normal",
                channel = (uint)channel,
                operation = operation,
                flag = "stop"
            });

            int res_stop = (int)ENEOSDKImports.NativeMethods.se_ptz_control(deviceHandle, param_stop);
            if (res_stop <= 0)
                throw new Exception("failed to ptz action");
        }
    }
}
