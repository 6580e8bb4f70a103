/*
 * Shared streaming enums: the mode, which is live or one of the playback variants, and the
 * transport protocol, where zero means NONE.
 */
namespace proxyServer
{
    /// <summary>Common streaming enums shared across device integrations</summary>

    public enum StreamingMode
    {
        LIVE = 0,
        PLAYBACK = 1,
        PLAYBACK_REVERSE = 2,
        PLAYBACK_STEP_FORWARD = 3,
        PLAYBACK_STEP_REVERSE = 4
    }

    public enum StreamingProtocolType
    {
        NONE = 0,
        TCP = 1,
        UDP = 2
    }
}
