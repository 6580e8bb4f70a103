/*
 * Categories that tag log entries by kind, such as errors, warnings and performance.
 */
using VideoOS.Platform.Util;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using Serilog;

namespace proxyServer
{
    public enum LogType
    {
        Default,
        WebSocketProcessing,
        Error,
        Performance,
        Warning
    }
}
