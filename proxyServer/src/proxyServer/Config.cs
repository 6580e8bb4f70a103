/*
 * Holds process-wide settings in static properties that any code can read or reassign without an
 * instance.
 */
using System.Text.Json;

namespace proxyServer
{
    public static class Config
    {
        public static int CutoffTime { get; set; } = 600; // Default value
        public static bool EventSubscriptionEnabled { get; set; } = true; // Default value
    }
}
