namespace proxyServer.DorderixProConnect
{
    /// <summary>
    /// The numbering has gaps. Explicit values start again at 13, 28, 46 and 108, and the members
    /// after each restart count up from it, so INS_VOICETALK_EXCEPTION is 18.
    /// </summary>
    enum MessageType
    {
        INS_PLAY_EXCEPTION = 0, //play exception
        INS_PLAY_RECONNECT, //reconnecting if off line
        INS_PLAY_RECONNECT_EXCEPTION, //reconnection exception
        INS_PLAY_START, //start playback
        INS_PLAY_STOP, //end playback
        INS_PLAY_ARCHIVE_END, //playback archiving end
        INS_DOWNLOAD_START = 13, //start downloading
        INS_DOWNLOAD_STOP, //end downloading
        INS_DOWNLOAD_EXCEPTION, //exception
        INS_VOICETALK_START, //start voice talking
        INS_VOICETALK_STOP, //end voice talking
        INS_VOICETALK_EXCEPTION, //exception
        INS_PTZ_EXCEPTION, //PTZ exception
        INS_RECORD_FILE, //file recording
        INS_RECORD_SEARCH_END, //search ending
        INS_RECORD_SEARCH_FAILED, //search failure
        INS_DEFENSE_SUCCESS, //successful arming
        INS_DEFENSE_FAILED, //arming failed
        
        /// <summary>
        /// Values are set explicitly, so inserting members above one of these does not shift it.
        /// </summary>
        INS_PLAY_ARCHIVE_EXCEPTION = 28,
        INS_PTZCTRL_SUCCESS = 46, //PTZ call succeeded
        INS_PTZCTRL_FAILED, //PTZ call failed
        INS_USER_STOP_DOWNLOAD = 108//user stop actively download
    }
}
