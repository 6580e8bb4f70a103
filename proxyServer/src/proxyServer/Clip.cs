/*
 * Holds one recording span of a camera, with start and end in Unix milliseconds.
 */
namespace proxyServer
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
