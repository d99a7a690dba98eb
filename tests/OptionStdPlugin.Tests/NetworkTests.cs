/*
 * Runs network scanning, manual selection and power switching against one shared host. Its card
 * has the home operator plus two more, one of them marked barred.
 */
using System.Threading;
using MelsatiaMobile;
using Xunit;

namespace OptionStdPlugin.Tests
{
    public class ThreeOperators : Host
    {
        /// <summary>
        /// The card is built by a static method because it must exist as the base-constructor
        /// argument, before Host opens the device.
        /// </summary>
        public ThreeOperators() : base(card())
        {
        }

        private static RecordingCard card()
        {
            RecordingCard card = new RecordingCard();
            card.Operators.Add(new DataCard.Operator("Other Network", "OTHER", "23420", false));
            // The last argument is true only for the operator the scan must report as Forbidden.
            card.Operators.Add(new DataCard.Operator("Barred Network", "BARRED", "23430", true));
            return card;
        }
    }

    public class NetworkTests : IClassFixture<ThreeOperators>
    {
        private readonly ThreeOperators host;

        public NetworkTests(ThreeOperators host)
        {
            this.host = host;
        }

        /// <summary>
        /// The network carries only a name, so SelectNetwork must find the operator by name alone.
        /// </summary>
        private static Gen3Network named(string name)
        {
            Gen3Network network = new Gen3Network();
            network.Name = name;
            return network;
        }

        [Fact]
        public void ScanForNetworks_ListsTheOperatorsInReach()
        {
            Network[] found = host.Plugin.ScanForNetworks();
            // There are four slots for three operators, and the last slot stays null. The code
            // "23420" splits into MCC "234" and MNC "20".
            Assert.Equal(4, found.Length);
            Gen25Network other = (Gen25Network)found[1];
            Assert.Equal("Other Network", other.Name);
            Assert.Equal("234", other.MCC);
            Assert.Equal("20", other.MNC);
            Assert.Equal(NetworkStateType.Available, other.State);
            Assert.Equal(NetworkStateType.Available, found[0].State);
            Assert.Equal(NetworkStateType.Forbidden, found[2].State);
            Assert.Null(found[3]);
        }

        [Fact]
        public void SelectNetwork_RegistersByHand()
        {
            // An unknown name and a barred one both fail and leave selection automatic.
            Assert.False(host.Plugin.SelectNetwork(named("Far Network")));
            Assert.False(host.Plugin.SelectNetwork(named("Barred Network")));
            Assert.Equal(NetworkSelectionMode.Automatic, host.Plugin.ModeOfSelection);

            int mark = host.Mark();
            Assert.True(host.Plugin.SelectNetwork(named("Other Network")));
            Assert.Equal(NetworkSelectionMode.Manual, host.Plugin.ModeOfSelection);
            Assert.Equal("Other Network", ((Gen25Network)host.Plugin.Selected).Name);
            Assert.True(host.WaitFor("NetworkStateChanged 10602 Available", mark, 5));
            // This reads the card directly to confirm manual mode 1 with the operator name.
            Assert.Equal("+COPS: 1,0,\"Other Network\"\r\nOK", host.Card.Send("AT+COPS?"));
        }

        [Fact]
        public void Enabled_PowersTheCardOffAndOn()
        {
            int mark = host.Mark();
            host.Plugin.Enabled = false;
            Assert.Equal("+CFUN: 0\r\nOK", host.Card.Send("AT+CFUN?"));
            Assert.True(host.WaitFor("SignalStrengthChanged NoSignal", mark, 5));
            Assert.True(host.WaitFor("NetworkStateChanged 10603 Unavailable", mark, 5));
            Assert.Equal(NetworkStateType.Unavailable, host.Plugin.ActiveState);
            Thread.Sleep(5000);

            mark = host.Mark();
            host.Plugin.Enabled = true;
            // After power-on the card must report automatic selection on Home Network, even if
            // SelectNetwork_RegistersByHand left this shared card in manual mode.
            Assert.Equal("+COPS: 0,0,\"Home Network\"\r\nOK", host.Card.Send("AT+COPS?"));
            Assert.True(host.WaitFor("NetworkStateChanged 10602 Available", mark, 40));
        }
    }
}
