/*
 * Holds a mutable pair of a long tick count and a string stream identifier, set together by the
 * constructor.
 */
namespace proxyServer
{
    public class LastClientActivity
    {
        public long LastActiveTimeTicks { get; set; }
        public string StreamId { get; set; }

        public LastClientActivity(long lastActiveTimeTicks, string streamId)
        {
            this.LastActiveTimeTicks = lastActiveTimeTicks;
            this.StreamId = streamId;
        }
    }
}
