using System.Threading;
using MelsatiaMobile;
using Xunit;

namespace OptionStdPlugin.Tests
{
    /// <summary>
    /// xUnit shares one DefaultCard across this class, so each test that connects also disconnects
    /// before it ends.
    /// </summary>
    public class ConnectionTests : IClassFixture<DefaultCard>
    {
        private readonly DefaultCard host;

        public ConnectionTests(DefaultCard host)
        {
            this.host = host;
        }

        /// <summary>
        /// HeaderCompression is left false here, which Connect_WritesTheContextAndDials checks on
        /// the card.
        /// </summary>
        private static Gen25NetworkProfile profile(string number)
        {
            Gen25NetworkProfile profile = new Gen25NetworkProfile();
            profile.Name = "Work";
            profile.NetworkInformation.APN = "internet.example";
            profile.NetworkInformation.DataCompression = true;
            profile.DialupInformation.PhoneNumber = number;
            profile.UserCredentials.UserName = "user";
            profile.UserCredentials.Password = "secret";
            return profile;
        }

        [Fact]
        public void Connect_WritesTheContextAndDials()
        {
            int mark = host.Mark();
            Assert.True(host.Plugin.Connect(profile("*99#")));
            DataCard.PdpContext context = host.Card.PdpContexts[1];
            Assert.Equal("internet.example", context.Apn);
            Assert.True(context.DataCompression);
            Assert.False(context.HeaderCompression);
            // Event 10207 must come after the mark and before 10202. The >= 0 check is needed
            // because IndexOf gives -1 when an event is missing.
            int authenticating = host.IndexOf("ConnectionStateChanged 10207", mark);
            Assert.True(authenticating >= 0 && authenticating < host.IndexOf("ConnectionStateChanged 10202", mark));
            Assert.Equal("127.0.0.1", host.Plugin.ConnectInfo.IPAddress);
            host.Plugin.Disconnect();
        }

        [Fact]
        public void TrafficOccurred_ReachesTheHostWhileConnected()
        {
            int mark = host.Mark();
            host.Plugin.Connect(profile("*99#"));
            Assert.True(host.WaitFor("TrafficOccurred WirelessWAN ", mark, 5));
            host.Plugin.Disconnect();
        }

        [Fact]
        public void Disconnect_EndsTheLink()
        {
            host.Plugin.Connect(profile("*99#"));
            int mark = host.Mark();
            Assert.True(host.Plugin.Disconnect());
            Assert.True(host.IndexOf("ConnectionStateChanged 10204", mark) >= 0);
            // Disposing a System.Threading.Timer does not wait for a callback already running. The
            // 1.5 s pause lets a late report land before the mark, and the next 2.5 s then cover
            // two one-second ticks.
            Thread.Sleep(1500);
            mark = host.Mark();
            Thread.Sleep(2500);
            Assert.Equal(-1, host.IndexOf("TrafficOccurred", mark));

            host.Plugin.Connect(profile("*99#"));
            mark = host.Mark();
            Assert.True(host.Plugin.AbortConnection());
            Assert.True(host.IndexOf("ConnectionStateChanged 10204", mark) >= 0);
        }

        [Fact]
        public void Connect_RefusesWrongProfiles()
        {
            ConnectionException wrongType = Assert.Throws<ConnectionException>(delegate { host.Plugin.Connect(new Profile()); });
            Assert.Equal(10203, wrongType.Code);
            // A plain Profile gives code 10203 wrapping a ZMException with code 10206.
            Assert.Equal(10206, ((ZMException)wrongType.InnerException).Code);
            ConnectionException noNumber = Assert.Throws<ConnectionException>(delegate { host.Plugin.Connect(profile("")); });
            Assert.Equal(10203, noNumber.Code);
        }
    }
}
