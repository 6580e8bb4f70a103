/*
 * Plain data record for one recorded clip returned by a clip search.
 */
namespace proxyServer.DorderixProConnect
{
    public class ClipInfoResponse
    {
        public string camid;
        public string starttime;
        public string endtime;
        public string identifier;
        public string recordtype;
    }
}
