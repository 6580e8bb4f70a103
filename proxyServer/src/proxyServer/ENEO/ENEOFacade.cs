/*
 * Groups the construction of the ENEO implementations behind their interfaces; each factory call
 * returns a new, independent instance.
 */
using proxyServer.ENEO.Implementations;
using proxyServer.ENEO.Interfaces;

namespace proxyServer.ENEO
{
    class ENEOFacade
    {
        
    }

    class ENEOFactory
    {
        public static IENEODevice CreateDevice() => new ENEODevice();

        public static IENEOStreaming CreateStreaming() => new ENEOStreaming();

        public static IENEOPlayback CreatePlayback() => new ENEOPlayback();

        public static IENEOPTZ CreatePTZ() => new ENEOPTZ();

        /// <summary>
        /// Returns an ENEOSnapshot through the IENEOSnapshort interface.
        /// </summary>
        public static IENEOSnapshort CreateSnapshort() => new ENEOSnapshot();
    }
}
