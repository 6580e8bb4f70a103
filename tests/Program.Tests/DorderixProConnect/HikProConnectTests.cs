using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests.DorderixProConnect
{
    /// <summary>type=hikproconnect: SDK init, connect and reconnect, each on a server of its own.</summary>
    public class HikProConnectTests
    {
        [Fact]
        public void InitThenConnectInitialisesTheSdkOnceAndAMissingCustomParameterIsAnError()
        {
            using (var hp = new HikProServer())
            {
                var init = hp.Server.Post("/init", new { type = "hikproconnect", dorderixCustomParameter = "{\"arcID\":\"app1\",\"arcKey\":\"sec1\"}" });
                Assert.Equal("Initialized Successfully", (string)init["response"]);

                var missing = hp.Server.Post("/connect", new { type = "hikproconnect", identifier = "hp1", srNo = "GT0000001" });
                Assert.True((bool)missing["errorFlag"]);
                Assert.Equal("ArcKey and Arcid cannot be null", (string)missing["response"]);

                Assert.Equal("Device connected", (string)hp.Connect("hp1")["response"]);
                Assert.NotNull(hp.Server.Callback.WaitFor("Device connected"));
                Assert.Single(Regex.Matches(hp.SdkLog(), "ZaldaVo_Init"));
            }
        }

        [Fact]
        public void DisconnectThenConnectAgainWorks()
        {
            using (var hp = new HikProServer())
            {
                Assert.Equal("Device connected", (string)hp.Connect("hp1")["response"]);
                Assert.Single(Regex.Matches(hp.SdkLog(), "ZaldaVo_Init"));
                hp.Server.Send("GET", "/disconnect?identifier=hp1");
                Assert.Contains("ZaldaVo_Fini", hp.SdkLog());

                Assert.Equal("Device connected", (string)hp.Connect("hp1")["response"]);
                Assert.Equal(0, (int)hp.Server.Get("/livestream?identifier=hp1&cameraid=1")["errorCode"]);
            }
        }
    }
}
