/*
 * Public fields only: two identifiers, start and end times, a record type.
 */
namespace proxyServer.AvigilonIntegration.Models
{
    public class Clip
    {
        public string identifier;
        public string camid;
        public double starttime;
        public double endtime;
        public string recordtype;
    }
}
