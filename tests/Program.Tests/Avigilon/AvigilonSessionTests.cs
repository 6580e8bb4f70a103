using System;
using System.Linq;
using Program.Tests.ProxyServer;
using Xunit;

namespace Program.Tests.Avigilon
{
    /// <summary>Connect, disconnect and recorded playback, each on a proxyServer of its own.</summary>
    public class AvigilonSessionTests
    {
        [Fact]
        public void DisconnectThenAWrongPasswordIsRefusedAndTheRightOneConnectsAgain()
        {
            using (var site = new AvigilonSite())
            {
                Assert.Equal("", site.Server.Send("GET", "/disconnect?identifier=" + AvigilonSite.Id));
                Assert.Equal("Requested Identifier does not get connected", (string)site.Get("/getDeviceInfo")["response"]);

                Assert.True((bool)site.Connect("wrong")["errorFlag"]);
                Assert.False((bool)site.Connect("avigilon")["errorFlag"]);
                Assert.Equal(new[] { "Cam1", "Cam2" }, site.Get("/getDeviceInfo")["cameras"].Take(2).Select(c => (string)c["name"]));
            }
        }

        [Fact]
        public void PlaybackSendsRecordedFramesAndPlaybackControlRestartsAndStopsIt()
        {
            using (var site = new AvigilonSite())
            {
                // Playback looks up channel cameraid - 1: cameraid 2 is Cam1.
                var start = AvigilonSite.EpochMs(DateTime.UtcNow.AddHours(-1)).ToString();
                var playback = site.Get("/playback", ("cameraid", "2"), ("starttime", start));
                Assert.True(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)playback["tcpPort"]), 0xFF, 0xD8, 0xFF));

                var restart = site.Get("/playbackcontrol", ("playbackid", (string)playback["streamingid"]), ("cameraid", "2"), ("flag", "1"), ("options", "starttime=" + start));
                Assert.False(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)playback["tcpPort"], 300), 0xFF, 0xD8, 0xFF));
                Assert.True(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)restart["tcpPort"]), 0xFF, 0xD8, 0xFF));

                var stop = site.Get("/playbackcontrol", ("playbackid", (string)restart["streamingid"]), ("cameraid", "2"), ("flag", "2"));
                Assert.False((bool)stop["errorFlag"]);
                Assert.False(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)restart["tcpPort"], 300), 0xFF, 0xD8, 0xFF));

                // cameraid 4 is in no sensor list: the external id names its camera, here Cam2, for this and later requests
                for (int i = 0; i < 2; i++)
                {
                    var unmapped = site.Get("/playback", ("cameraid", "4"), ("starttime", start), ("externalSensorId", "1002"));
                    Assert.True(AvigilonSite.Contains(AvigilonSite.ReadTcp((int)unmapped["tcpPort"]), 0, 0, 0, 1));
                }
            }
        }
    }
}
