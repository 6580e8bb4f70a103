/*
 * Maps device types to the audio chunk size used when streaming voice to a device, with
 * DEFAULT_AUDIO_STREAM_SIZE as the fallback.
 */
using System.Collections.Generic;

namespace proxyServer
{
    public static class DeviceConfiguration
    {
        public const int DEFAULT_AUDIO_STREAM_SIZE = 320;

        // Per-device-type audio chunk sizes.
        public static readonly Dictionary<string, int> AudioStreamSizes =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "hikproconnect", 320 },
                { "dahua",        320 },
                { "hikvision",    160 },
                { "milestonenvr", 320 },
                { "avigilon",     160 },
                { "honeywells35", 320 },
                { "eagleeye" ,    160}
            };

        /// <summary>
        /// Lookup ignores letter case, so a listed type matches in any casing; a null, empty or
        /// unlisted type gives 320.
        /// </summary>
        public static int GetAudioStreamSize(string deviceType)
        {
            if (string.IsNullOrEmpty(deviceType)) return DEFAULT_AUDIO_STREAM_SIZE;
            return AudioStreamSizes.TryGetValue(deviceType, out var s) ? s : DEFAULT_AUDIO_STREAM_SIZE;
        }
    }
}
