// Stand-in for the download status codes of the hikproconnect cloud SDK (subtypes of a type-1 download message); not the vendor's code.
namespace proxyServer.DorderixProConnect
{
    public enum EM_DOWNLOAD_STATUS
    {
        DOWNLOAD_STOP = 14,
        DOWNLOAD_SUPERSEDED = 15
    }
}
