/*
 * Drives PIN entry, PUK unblocking, PIN lock switching, PIN change and SMS configuration against
 * locked SIMs. Each fact builds its own host, because SIM state persists on the card. The using
 * block closes the device at the end.
 */
using MelsatiaMobile;
using Xunit;

namespace OptionStdPlugin.Tests
{
    public class SimTests
    {
        /// <summary>
        /// The card starts with its PIN lock on, and the facts unlock it with 1234.
        /// </summary>
        private static RecordingCard pinEnabled()
        {
            RecordingCard card = new RecordingCard();
            card.PinEnabled = true;
            return card;
        }

        /// <summary>
        /// All three flags are compared as one array, so a failure shows the whole state.
        /// </summary>
        private static void assertSim(Host host, bool locked, bool pin, bool puk)
        {
            SIMStateTypes sim = host.Plugin.SIMStatus;
            Assert.Equal(new bool[] { locked, pin, puk },
                new bool[] { sim.getStatus(SIMStateType.Locked), sim.getStatus(SIMStateType.RequirePIN), sim.getStatus(SIMStateType.RequirePUK) });
        }

        [Fact]
        public void LockedSim_AtOpen_TakesThePin()
        {
            using (Host host = new Host(pinEnabled()))
            {
                assertSim(host, true, true, false);
                int security = host.IndexOf("SIMSecurityEventOccurred 50204", 0);
                // Security event 50204 must come before the 10004 initialization event.
                Assert.True(security >= 0 && security < host.IndexOf("DeviceInitialized 10004", 0));
                // While the SIM is locked, no network state is reported for ten seconds.
                Assert.False(host.WaitFor("NetworkStateChanged 10602", 0, 10));

                // After a wrong PIN, Locked must stay set while RequirePIN is cleared.
                Assert.False(host.Plugin.EnterCredentials("0000", null));
                assertSim(host, true, false, false);
                Assert.True(host.Plugin.EnterCredentials("1234", null));
                Assert.Equal("READY", host.Card.SimState);
                assertSim(host, false, false, false);
                Assert.True(host.WaitFor("NetworkStateChanged 10602 Available", 0, 40));
            }
        }

        [Fact]
        public void BlockedSim_TakesThePukAndANewPin()
        {
            RecordingCard card = pinEnabled();
            card.Send("AT+CFUN=1");
            for (int i = 0; i < 3; i++)
            {
                card.Send("AT+CPIN=\"0000\"");
            }
            using (Host host = new Host(card))
            {
                assertSim(host, true, false, true);
                Assert.True(host.IndexOf("SIMSecurityEventOccurred 50204", 0) >= 0);
                // The PUK comes first, then the new PIN that the card keeps.
                Assert.True(host.Plugin.EnterCredentials("12345678", "4321"));
                Assert.Equal("READY", card.SimState);
                Assert.Equal("4321", card.Pin);
                assertSim(host, false, false, false);
            }
        }

        [Fact]
        public void EnableCredentials_LocksAndUnlocksTheSim()
        {
            using (Host host = new Host(new RecordingCard()))
            {
                Assert.True(host.Plugin.EnableCredentials(true, "1234"));
                assertSim(host, true, true, false);
                host.Plugin.Enabled = false;
                // Power-cycling the card must bring back the request for the PIN.
                host.Plugin.Enabled = true;
                Assert.Equal("SIM PIN", host.Card.SimState);

                Assert.True(host.Plugin.EnterCredentials("1234", null));
                Assert.True(host.Plugin.EnableCredentials(false, "1234"));
                assertSim(host, false, false, false);
                Assert.False(host.Card.PinEnabled);

                // The Locked flag is set by hand on an unlocked SIM. The failed call must replace
                // it with the card's real state.
                host.Plugin.SIMStatus.setStatus(SIMStateType.Locked, true);
                Assert.False(host.Plugin.EnableCredentials(true, "9999"));
                assertSim(host, false, false, false);
                Assert.False(host.Card.PinEnabled);
            }
        }

        [Fact]
        public void ChangeCredentials_GivesTheSimANewPin()
        {
            RecordingCard card = pinEnabled();
            using (Host host = new Host(card))
            {
                Assert.True(host.Plugin.EnterCredentials("1234", null));
                // A wrong old PIN must leave the card's PIN unchanged.
                Assert.False(host.Plugin.ChangeCredentials("0000", "5678"));
                Assert.Equal("1234", card.Pin);
                Assert.True(host.Plugin.ChangeCredentials("1234", "5678"));
                Assert.Equal("5678", card.Pin);
            }
        }

        [Fact]
        public void ConfigureSMS_WaitsForAReadySim()
        {
            using (Host host = new Host(pinEnabled()))
            {
                // While the SIM is locked, configuration fails and the service centre stays empty.
                Assert.False(host.Plugin.ConfigureSMS());
                Assert.Equal("", host.Plugin.Settings.ServiceCentreNo);
                Assert.True(host.Plugin.EnterCredentials("1234", null));
                // ConfiguredSettings retries for up to 20 × 250 ms = 5 s while configuration
                // finishes after the unlock.
                Assert.Equal(host.Card.ServiceCentre, host.ConfiguredSettings().ServiceCentreNo);
            }
        }
    }
}
