/*
 * Defines plain data classes that Newtonsoft.Json reads from and writes to JSON, one class per
 * device request: search, login, picture capture, preview, record search, playback, PTZ control
 * and ability query. Each property maps to a JSON key set by its attribute, and most keys contain
 * spaces (such as "oem type"), so incoming JSON must match them exactly, spaces included. The
 * classes hold values only and share no state. Defaults set by property initializers stay in place
 * whenever the JSON omits that key.
 */
using Newtonsoft.Json;

namespace SDKWrapperJsonValue
{

    /// <summary>
    /// OptOut puts every public property into the JSON unless it is marked as ignored, and each
    /// JsonProperty name replaces the C# property name as the key.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class search_device_json
    {
        [JsonProperty(PropertyName = "oem type")]
        public string oem_type { get; set; }
    }


    [JsonObject(MemberSerialization.OptOut)]
    public class device_login_json
    {
        /// <summary>
        /// The key is "ip or id", so a body that sends "ip_or_id" does not match it and leaves this
        /// property null.
        /// </summary>
        [JsonProperty(PropertyName = "ip or id")]
        public string ip_or_id { get; set; }

        /// <summary>
        /// This is a plain int, so an absent key leaves 0, and a JSON null cannot be converted into
        /// it, which makes deserialization fail.
        /// </summary>
        [JsonProperty(PropertyName = "media port")]
        public int media_port { get; set; }

        [JsonProperty(PropertyName = "user")]
        public string user { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string password { get; set; }

        [JsonProperty(PropertyName = "ddns id server addr")]
        public string ddns_id_server_addr { get; set; }

        [JsonProperty(PropertyName = "p2p type")]
        public string p2p_type { get; set; }

        [JsonProperty(PropertyName = "oem type")]
        public string oem_type { get; set; }
    }

    /// <summary>
    /// This class has no JsonObject attribute, but Newtonsoft's default member handling is already
    /// OptOut, so it serializes the same way as the others. Its keys use underscores instead of
    /// spaces.
    /// </summary>
    public class capture_picture_json
    {
        [JsonProperty(PropertyName = "type")]
        public int type { get; set; }

        [JsonProperty(PropertyName = "capture_buf_cb")]
        public string capture_buf_cb { get; set; }

        [JsonProperty(PropertyName = "capture_buf_user_param")]
        public string capture_buf_user_param { get; set; }

        [JsonProperty(PropertyName = "reserve")]
        public string reserve { get; set; }

    }


    [JsonObject(MemberSerialization.OptOut)]
    public class start_preview_json
    {
        [JsonProperty(PropertyName ="channel")]
            public int channel { get; set; }

        [JsonProperty(PropertyName = "stream type")]
        public string stream_type { get; set; }

        [JsonProperty(PropertyName = "auto connect")]
        public bool auto_connect { get; set; }
    }


    [JsonObject(MemberSerialization.OptOut)]
    public class capture_json
    {
        [JsonProperty(PropertyName = "picture name")]
        public string picture_name { get; set; }
    }


    [JsonObject(MemberSerialization.OptOut)]
    public class search_record_by_day_json
    {
        [JsonProperty(PropertyName = "channel")]
        public int channel { get; set; }

        [JsonProperty(PropertyName = "stream type")]
        public string stream_type { get; set; }

        /// <summary>
        /// This is unsigned, so a negative "record type" value in the JSON cannot be converted and
        /// deserialization fails.
        /// </summary>
        [JsonProperty(PropertyName = "record type")]
        public uint record_type { get; set; }

        [JsonProperty(PropertyName = "begin time")]
        public string begin_time { get; set; }

        [JsonProperty(PropertyName = "end time")]
        public string end_time { get; set; }

        [JsonProperty(PropertyName = "detail info")]
        public bool detail_info { get; set; }
    }


    [JsonObject(MemberSerialization.OptOut)]
    public class remote_playback_json
    {
        [JsonProperty(PropertyName = "channel")]
        public int channel { get; set; }

        [JsonProperty(PropertyName = "stream type")]
        public string stream_type { get; set; }

        [JsonProperty(PropertyName = "record type")]
        public uint record_type { get; set; }

        [JsonProperty(PropertyName = "begin time")]
        public string begin_time { get; set; }

        [JsonProperty(PropertyName = "end time")]
        public string end_time { get; set; }

        [JsonProperty(PropertyName = "sync play")]
        public bool sync_play { get; set; }
        

        /// <summary>
        /// Initializers run before the JSON is read, and only keys present in the body overwrite
        /// them. A playback body without "auto connect" therefore ends up true, not false.
        /// </summary>
        [JsonProperty(PropertyName = "auto connect")]
        public bool auto_connect { get; set; } = true;

        
        /// <summary>
        /// Nullable with a default: an absent key leaves 1000, but an explicit JSON null sets null,
        /// so readers must handle both cases. The same holds for frame_limit and max_frames.
        /// </summary>
        [JsonProperty(PropertyName = "buffer size")]
        public int? buffer_size { get; set; } = 1000;


        [JsonProperty(PropertyName = "frame limit")]
        public int? frame_limit { get; set; } = 1000;


        [JsonProperty(PropertyName = "max frames")]
        public int? max_frames { get; set; } = 1000;


    }


    [JsonObject(MemberSerialization.OptOut)]
    public class ptz_control_json
    {
        [JsonProperty(PropertyName = "ptz type")]
        public string ptz_type { get; set; }

        [JsonProperty(PropertyName = "channel")]
        public uint channel { get; set; }

        [JsonProperty(PropertyName = "operation")]
        public string operation { get; set; }

        [JsonProperty(PropertyName = "flag")]
        public string flag { get; set; }

        /// <summary>
        /// The optional PTZ values are nullable with no defaults, so a missing key stays null and
        /// can be told apart from an explicit 0, unlike the defaults in remote_playback_json.
        /// </summary>
        [JsonProperty(PropertyName = "speed")]
        public int? speed { get; set; }

        [JsonProperty(PropertyName = "index")]
        public int? index { get; set; }

        [JsonProperty(PropertyName = "time")]
        public int? time { get; set; }

        /// <summary>
        /// An absent key leaves this array null, not empty.
        /// </summary>
        [JsonProperty(PropertyName = "pps")]
        public int[] pps { get; set; }

        [JsonProperty(PropertyName = "preset count")]
        public int? preset_count { get; set; }


    }

    [JsonObject(MemberSerialization.OptOut)]
    public class has_ability_json
    {
        /// <summary>
        /// Nullable, so a query without "channel" can be told apart from channel 0.
        /// </summary>
        [JsonProperty(PropertyName = "channel")]
        public int? channel { get; set; }

        [JsonProperty(PropertyName = "term")]
        public string term { get; set; }

        /// <summary>
        /// These are the expected values for term, kept as constants so callers can compare against
        /// them instead of retyping the spaced strings. Term is a plain string, so deserialization
        /// accepts any other value as well.
        /// </summary>
        public static class Terms
        {
            public const string MainStream = "main stream";
            public const string SubStream = "sub stream";
            public const string MobileStream = "mobile stream";

            public const string PTZ = "ptz";

            public const string TalkToDevice = "talk to device";
            public const string TalkToDeviceAnalogAudio = "talk to device analogue audio";
            public const string TalkToChannelHalfDuplex = "talk to channel half duplex";
            public const string TalkToChannelFullDuplex = "talk to channel full duplex";

            public const string Fisheye = "fisheye";

            public const string ReversePlayback = "reverse playback";

            public const string HumanFaceAlarm = "human face alarm";
            public const string HumanFaceParam = "human face param";


            public const string NewPTZ = "new ptz";

            public const string DeviceWireless = "device wireless";
            public const string ChannelWireless = "channel wireless";

            public const string JsonHdd = "json hdd";
        }
    }

 


}
