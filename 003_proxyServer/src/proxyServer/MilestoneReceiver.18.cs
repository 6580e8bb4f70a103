namespace proxyServer
{

    public partial class MilestoneReceiver : VideoOS.Platform.Data.Device
    {

    }
}
