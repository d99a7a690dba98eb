using System;
using System.Collections.Generic;
using System.Threading;
using MelsatiaMobile;
using Xunit;
using Plugin = OptionStdPlugin.OptionStdPlugin;

// The plugin's sleeps make most waits long, so the test classes run side by side.
[assembly: CollectionBehavior(MaxParallelThreads = 16)]

namespace OptionStdPlugin.Tests
{
    /// <summary>
    /// A card that keeps every command line it is sent.
    /// </summary>
    public class RecordingCard : DataCard
    {
        public readonly List<string> Lines = new List<string>();

        public override string Send(string line)
        {
            lock (this)
            {
                Lines.Add(line);
                return base.Send(line);
            }
        }

        public int Count
        {
            get { lock (this) { return Lines.Count; } }
        }

        /// <summary>
        /// Whether the card was sent the line, from the given count of lines on.
        /// </summary>
        public bool Received(string line, int from = 0)
        {
            lock (this) { return Lines.IndexOf(line, from) >= 0; }
        }
    }

    /// <summary>
    /// A new card with its default state, opened.
    /// </summary>
    public class DefaultCard : Host
    {
        public DefaultCard() : base(new RecordingCard())
        {
        }
    }

    /// <summary>
    /// Does the host's part as the example does: inserts the card at the test's own port, creates
    /// the PCCardModem and the plugin, records every event and opens the device.
    /// </summary>
    public class Host : IDisposable
    {
        public readonly RecordingCard Card;
        public readonly PCCardModem Device = new PCCardModem();
        public readonly Plugin Plugin;
        public readonly bool Opened;
        private readonly List<string> events = new List<string>();
        private static int ports;

        public Host(RecordingCard card)
        {
            string port = "COM" + (100 + Interlocked.Increment(ref ports));
            Card = card;
            DataCard.Insert(port, card);
            Device.Port = port;
            Plugin = new Plugin(Device);
            Plugin.DeviceInitialized += delegate(NetworkType type, int code, string message) { record("DeviceInitialized " + code); };
            Plugin.NetworkSwitched += delegate(NetworkType type, int code, string message) { record("NetworkSwitched " + code); };
            Plugin.NetworkStateChanged += delegate(NetworkType type, int code, string message, NetworkStateType state) { record("NetworkStateChanged " + code + " " + state); };
            Plugin.SignalStrengthChanged += delegate(NetworkType type, SignalStrengthType strength) { record("SignalStrengthChanged " + strength); };
            Plugin.SIMSecurityEventOccurred += delegate(NetworkType type, int code, string message) { record("SIMSecurityEventOccurred " + code); };
            Plugin.ConnectionStateChanged += delegate(NetworkType type, int code, string message) { record("ConnectionStateChanged " + code); };
            Plugin.TrafficOccurred += delegate(NetworkType type, int sent, int received) { record("TrafficOccurred " + type + " " + sent + " " + received); };
            Plugin.SMSArrived += delegate(NetworkType type, SMSInfo[] messages)
            {
                foreach (SMSInfo message in messages)
                {
                    record("SMSArrived " + message.PhoneNo + " " + message.Message);
                }
            };
            Opened = Plugin.OpenDevice();
        }

        private void record(string text)
        {
            lock (events)
            {
                events.Add(text);
                Monitor.PulseAll(events);
            }
        }

        /// <summary>
        /// The number of events so far, to wait for later ones.
        /// </summary>
        public int Mark()
        {
            lock (events) { return events.Count; }
        }

        /// <summary>
        /// The position of the first event from the mark on that starts with the text, or -1.
        /// </summary>
        public int IndexOf(string text, int from)
        {
            lock (events)
            {
                for (int i = from; i < events.Count; i++)
                {
                    if (events[i].StartsWith(text))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Waits for an event from the mark on that starts with the text.
        /// </summary>
        public bool WaitFor(string text, int from, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (events)
            {
                while (IndexOf(text, from) < 0)
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(events, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Reads the SMS settings until configuration gets the modem, as a host would try again.
        /// </summary>
        public SMSSettings ConfiguredSettings()
        {
            SMSSettings settings = Plugin.Settings;
            for (int i = 0; i < 20 && settings.ServiceCentreNo == ""; i++)
            {
                Thread.Sleep(250);
                settings = Plugin.Settings;
            }
            return settings;
        }

        public void Dispose()
        {
            Plugin.CloseDevice();
        }
    }
}
