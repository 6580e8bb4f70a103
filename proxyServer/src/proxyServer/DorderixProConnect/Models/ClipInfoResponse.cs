/*
 * Plain data holder with string fields for a camera ID, start and end times, an identifier and a
 * record type.
 */
namespace proxyServer.DorderixProConnect.Models
{
    public class ClipInfoResponse
    {
        #region | -------------------------------- variables ------------------------------------ |
        public string camid;
        public string starttime;
        public string endtime;
        public string identifier;
        public string recordtype;
        #endregion
    }

}
