/*
 * Checks the plugin against a card opened with its default state: the order of the open-time
 * events, the SIM record, what polling reports and how a refresh fills the device fields.
 * DeviceTests shares one opened host among its facts. OpenCloseTests builds its own hosts instead,
 * to cover a port with no card, a card without a SIM, and closing then reopening while connected.
 */
using System;
using System.Diagnostics;
using System.Threading;
using MelsatiaMobile;
using Xunit;
using Plugin = OptionStdPlugin.OptionStdPlugin;

namespace OptionStdPlugin.Tests
{
    /// <summary>
    /// xunit creates one DefaultCard, opened in its constructor, for all facts of this class, so no
    /// fact may rely on which one ran first.
    /// </summary>
    public class DeviceTests : IClassFixture<DefaultCard>
    {
        private readonly DefaultCard host;

        public DeviceTests(DefaultCard host)
        {
            this.host = host;
        }

        [Fact]
        public void OpenDevice_InitializesAndRecordsTheSim()
        {
            Assert.True(host.Opened);
            int configuring = host.IndexOf("DeviceInitialized 10006", 0);
            int searching = host.IndexOf("DeviceInitialized 10007", 0);
            // A missing event gives -1 and fails this check, so it requires the codes 10006, 10007
            // and 10004 in that order, with all three present.
            Assert.True(configuring >= 0 && configuring < searching && searching < host.IndexOf("DeviceInitialized 10004", 0));
            Assert.True(host.Plugin.IsReady);
            Assert.True(host.Plugin.SIMStatus.getStatus(SIMStateType.Inserted));
            Assert.False(host.Plugin.SIMStatus.getStatus(SIMStateType.Locked));
            Assert.Equal(host.Card.Model, host.Device.Driver);

            // A second OpenDevice on an open plugin must succeed quickly and log no new 10006
            // event after the mark, so the open-time sequence does not run again.
            int mark = host.Mark();
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(host.Plugin.OpenDevice());
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            Assert.Equal(-1, host.IndexOf("DeviceInitialized 10006", mark));
        }

        [Fact]
        public void Polling_ReportsRegistrationAndSignal()
        {
            // Polling reports arrive on another thread, so this waits up to 30 seconds; it
            // searches from 0, so an event from before the fact started also counts.
            Assert.True(host.WaitFor("SignalStrengthChanged Strong", 0, 30));
            int switched = host.IndexOf("NetworkSwitched 10803", 0);
            Assert.True(switched >= 0 && switched < host.IndexOf("NetworkStateChanged 10602 Available", 0));
            Assert.Equal("Home Network", ((Gen25Network)host.Plugin.Selected).Name);
            Assert.Equal(NetworkStateType.Available, host.Plugin.ActiveState);
        }

        [Fact]
        public void RefreshDeviceData_FillsTheDeviceFields()
        {
            host.Device.DescriptiveName = "Host's name";
            host.Plugin.RefreshDeviceData();
            Assert.Equal(host.Card.Model, host.Device.Driver);
            Assert.Equal(host.Card.Manufacturer, host.Device.Manufacturer);
            Assert.Equal(host.Card.Revision, host.Device.Firmware);
            Assert.NotEqual("", host.Device.Name);
            Assert.Equal("Host's name", host.Device.DescriptiveName);
            Assert.Equal(host.Card.IMSI, host.Device.IMEINo);
        }
    }

    public class OpenCloseTests
    {
        [Fact]
        public void OpenDevice_WithoutACard_Fails()
        {
            // Host numbers its ports from COM101 upward (100 plus a counter that starts at 1), so
            // COM99 never has a card. The second call also fails, so a failed open leaves nothing
            // behind that lets a retry succeed.
            Plugin plugin = new Plugin(new PCCardModem { Port = "COM99" });
            Assert.False(plugin.OpenDevice());
            Assert.False(plugin.OpenDevice());
            Assert.False(plugin.IsReady);
            plugin.CloseDevice();
        }

        [Fact]
        public void OpenDevice_WithoutSim_RecordsItNotInserted()
        {
            RecordingCard card = new RecordingCard();
            // With an empty IMSI the open still succeeds, but the SIM is recorded as not inserted.
            card.IMSI = "";
            using (Host host = new Host(card))
            {
                Assert.True(host.Opened);
                Assert.False(host.Plugin.SIMStatus.getStatus(SIMStateType.Inserted));
            }
        }

        [Fact]
        public void CloseDevice_DisconnectsAndStopsPolling()
        {
            // There is no using block here, because the fact closes the device itself and then
            // reopens it.
            Host host = new Host(new RecordingCard());
            Assert.True(host.WaitFor("NetworkStateChanged 10602", 0, 30));
            Gen25NetworkProfile profile = new Gen25NetworkProfile();
            profile.DialupInformation.PhoneNumber = "*99#";
            Assert.True(host.Plugin.Connect(profile));

            Assert.True(host.Plugin.CloseDevice());
            // Closing while connected must raise connection event 10204.
            Assert.True(host.IndexOf("ConnectionStateChanged 10204", 0) >= 0);
            int sent = host.Card.Count;
            // If no command reaches the card in six seconds after the close, polling has stopped.
            Thread.Sleep(6000);
            Assert.Equal(sent, host.Card.Count);
            Assert.False(host.Plugin.IsReady);

            Assert.True(host.Plugin.OpenDevice());
            sent = host.Card.Count;
            // After the reopen, this waits up to 40 × 500 ms = 20 s for any new command, which
            // shows polling has started again.
            for (int i = 0; i < 40 && host.Card.Count == sent; i++)
            {
                Thread.Sleep(500);
            }
            Assert.True(host.Card.Count > sent);
            Assert.True(host.Plugin.Connect(profile));
            Assert.True(host.Plugin.CloseDevice());
        }
    }
}
