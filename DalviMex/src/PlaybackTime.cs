/*
 * Start and end of a playback span, kept as strings.
 */
namespace DalviMex
{
    public class PlaybackTime
    {
        public string startTime { get; set; }
        public string endTime { get; set; }
    }
}
