// The host's part. The connection manager that loads the plugin is not here, so this console
// program inserts a stand-in DataCard at a port, creates the plugin for it, prints every event the
// plugin raises and calls the plugin, one command a line from standard input.
using System;
using System.Text;
using MelsatiaMobile;
using Plugin = OptionStdPlugin.OptionStdPlugin;

namespace OptionStdHost
{
    /// <summary>
    /// Runs the plugin on a stand-in card.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The text the default case of run prints for any first word it does not know, including
        /// an empty line, which splits into one empty word; it lists each word run dispatches on
        /// with the arguments that case reads by position.
        /// </summary>
        private const string COMMANDS = "info, refresh, scan, select <name>, power on|off, lock <pin>, unlock <pin>, " +
            "pin <pin or puk> [new pin], changepin <old> <new>, connect <apn> [<user> <password>], disconnect, settings, " +
            "settings <centre> <class 0-3> <validity> <report on|off>, send <number> <text>, inbox, memory <name>, " +
            "memoryinfo, entries, save <index> <number> <name>, bands, band <value>, quit";

        /// <summary>
        /// Both are static so that subscribe and run reach the same instances Main builds; Main
        /// sets both before subscribe or any command runs.
        /// </summary>
        private static PCCardModem device;
        private static Plugin plugin;

        /// <summary>
        /// The first argument names the port, COM3 when none is given; the card is inserted under
        /// that same name before device.Port is set to it, so the device and the card meet at one
        /// port name.
        /// </summary>
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "COM3";
            DataCard card = new DataCard();
            // The last argument is the forbidden flag, so beside the card's own default operator
            // there is now one more allowed operator and one barred one to try selecting.
            card.Operators.Add(new DataCard.Operator("Other Network", "OTHER", "23420", false));
            card.Operators.Add(new DataCard.Operator("Barred Network", "BARRED", "23430", true));
            // DataCard.Insert also powers the card up, so it starts switched on.
            DataCard.Insert(port, card);
            Console.WriteLine("Card inserted at " + port + ", the SIM's own number is " + card.OwnNumber);

            device = new PCCardModem();
            device.Port = port;
            plugin = new Plugin(device);
            // Handlers are attached before OpenDevice so that any event raised while the device
            // opens is already printed.
            subscribe();

            Console.WriteLine("OpenDevice: " + plugin.OpenDevice());
            string line;
            // The loop ends at the end of input, where ReadLine gives null, or at a line that is
            // quit after trimming; CloseDevice runs in both cases.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A command with too few words throws IndexOutOfRangeException, a bad number makes
                // int.Parse throw FormatException, and the plugin may throw too; each prints only
                // its message and the loop goes on to the next line.
                try
                {
                    // Split on single spaces keeps empty words, so two spaces in a row shift the
                    // arguments: "send  +447700900001 hi" gives an empty number and "+447700900001
                    // hi" as the text.
                    Console.WriteLine(run(line.Trim().Split(' ')));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            Console.WriteLine("CloseDevice: " + plugin.CloseDevice());
        }

        #region Events
        /// <summary>
        /// Joins the arguments after the event name with commas; for example
        /// print("TrafficOccurred", type, 10, 20) writes "TrafficOccurred: " then the type, 10 and
        /// 20, separated by ", ".
        /// </summary>
        private static void print(string name, params object[] values)
        {
            Console.WriteLine(name + ": " + string.Join(", ", values));
        }

        /// <summary>
        /// Every handler prints the event's name and all its arguments; SMSArrived's array goes
        /// through messages so that each sender and text is listed rather than the array's type
        /// name.
        /// </summary>
        private static void subscribe()
        {
            plugin.DeviceInitialized += delegate(NetworkType type, int code, string message) { print("DeviceInitialized", type, code, message); };
            plugin.NetworkSwitched += delegate(NetworkType type, int code, string message) { print("NetworkSwitched", type, code, message); };
            plugin.NetworkSelected += delegate(NetworkType type, int code, string message) { print("NetworkSelected", type, code, message); };
            plugin.ConnectionStateChanged += delegate(NetworkType type, int code, string message) { print("ConnectionStateChanged", type, code, message); };
            plugin.SIMSecurityEventOccurred += delegate(NetworkType type, int code, string message) { print("SIMSecurityEventOccurred", type, code, message); };
            plugin.NetworkStateChanged += delegate(NetworkType type, int code, string message, NetworkStateType state) { print("NetworkStateChanged", type, code, message, state); };
            plugin.SignalStrengthChanged += delegate(NetworkType type, SignalStrengthType strength) { print("SignalStrengthChanged", type, strength); };
            plugin.TrafficOccurred += delegate(NetworkType type, int sent, int received) { print("TrafficOccurred", type, sent, received); };
            plugin.SMSArrived += delegate(NetworkType type, SMSInfo[] received) { print("SMSArrived", type, messages(received)); };
        }
        #endregion

        #region Commands
        /// <summary>
        /// Joins the words from index first to the end with single spaces, so names and texts may
        /// contain spaces; for example ["send", "+44", "hello", "there"] with first 2 gives "hello
        /// there". With first equal to the word count it gives "".
        /// </summary>
        private static string rest(string[] words, int first)
        {
            return string.Join(" ", words, first, words.Length - first);
        }

        /// <summary>
        /// Gives the count, then each sender and text; two messages give "2 message(s); from A: x;
        /// from B: y". A null array throws here, so inbox passes an empty array in its place.
        /// </summary>
        private static string messages(SMSInfo[] received)
        {
            StringBuilder text = new StringBuilder(received.Length + " message(s)");
            foreach (SMSInfo message in received)
            {
                text.Append("; from " + message.PhoneNo + ": " + message.Message);
            }
            return text.ToString();
        }

        /// <summary>
        /// Picks the case by the first word and returns the text Main prints; the shared builder is
        /// used only by scan, entries and bands, which list one item a line.
        /// </summary>
        private static string run(string[] words)
        {
            StringBuilder text = new StringBuilder();
            switch (words[0])
            {
                case "info":
                    // A Selected that is not a Gen25Network makes this cast throw, and a null one
                    // fails later at selected.Name; either way Main prints the exception's
                    // message.
                    Gen25Network selected = (Gen25Network)plugin.Selected;
                    SIMStateTypes sim = plugin.SIMStatus;
                    return "Name: " + device.Name + ", driver: " + device.Driver + ", manufacturer: " + device.Manufacturer +
                        ", firmware: " + device.Firmware + ", IMEI: " + device.IMEINo + ", ready: " + plugin.IsReady +
                        "\nSIM inserted: " + sim.getStatus(SIMStateType.Inserted) + ", locked: " + sim.getStatus(SIMStateType.Locked) +
                        ", PIN required: " + sim.getStatus(SIMStateType.RequirePIN) + ", PUK required: " + sim.getStatus(SIMStateType.RequirePUK) +
                        "\nNetwork: " + selected.Name + ", mode: " + plugin.ModeOfSelection + ", state: " + plugin.ActiveState +
                        ", signal: " + selected.SignalStrength + ", IP address: " + plugin.ConnectInfo.IPAddress;
                case "refresh":
                    // The device's properties are read after the call, so the output shows
                    // whatever values the refresh leaves.
                    plugin.RefreshDeviceData();
                    return "Name: " + device.Name + ", driver: " + device.Driver + ", manufacturer: " + device.Manufacturer +
                        ", firmware: " + device.Firmware + ", IMEI: " + device.IMEINo;
                case "scan":
                    // A null result is treated as no networks, null entries are skipped, and
                    // TrimEnd drops the last line break, so an empty scan prints an empty line.
                    foreach (Network network in plugin.ScanForNetworks() ?? new Network[0])
                    {
                        if (network != null)
                        {
                            Gen25Network found = (Gen25Network)network;
                            text.AppendLine(found.Name + " (MCC " + found.MCC + ", MNC " + found.MNC + "): " + found.State);
                        }
                    }
                    return text.ToString().TrimEnd();
                case "select":
                    // Only the name is set on the wanted network, taken from the rest of the line
                    // so that names with spaces, such as Other Network, can be selected.
                    Gen3Network wanted = new Gen3Network();
                    wanted.Name = rest(words, 1);
                    return "Selected: " + plugin.SelectNetwork(wanted);
                case "power":
                    // Any word other than on switches the plugin off; the property is read back so
                    // the output shows the state after the change.
                    plugin.Enabled = words[1] == "on";
                    return "Enabled: " + plugin.Enabled;
                case "lock":
                case "unlock":
                    // lock and unlock share one call and differ only in the flag: true for lock,
                    // false for unlock.
                    return "PIN " + (words[0] == "lock" ? "enabled: " : "disabled: ") + plugin.EnableCredentials(words[0] == "lock", words[1]);
                case "pin":
                    // The optional third word is the new PIN that goes with a PUK; without it null
                    // is passed.
                    return "Accepted: " + plugin.EnterCredentials(words[1], words.Length > 2 ? words[2] : null);
                case "changepin":
                    return "Changed: " + plugin.ChangeCredentials(words[1], words[2]);
                case "connect":
                    // The profile has a fixed name and the dial number *99#, with the APN from the
                    // second word; user name and password are set only when both are given, so a
                    // single extra word is ignored.
                    Gen25NetworkProfile profile = new Gen25NetworkProfile();
                    profile.Name = "Example";
                    profile.NetworkInformation.APN = words[1];
                    profile.DialupInformation.PhoneNumber = "*99#";
                    if (words.Length > 3)
                    {
                        profile.UserCredentials.UserName = words[2];
                        profile.UserCredentials.Password = words[3];
                    }
                    // The IP address is read after Connect returns, so it shows what the
                    // connection left.
                    return "Connected: " + plugin.Connect(profile) + ", IP address: " + plugin.ConnectInfo.IPAddress;
                case "disconnect":
                    return "Disconnected: " + plugin.Disconnect();
                case "settings":
                    // With arguments all four values are needed; fewer throw
                    // IndexOutOfRangeException before the plugin is touched. The settings are then
                    // read back, so a bare settings only shows the current ones.
                    if (words.Length > 1)
                    {
                        SMSSettings settings = new SMSSettings();
                        settings.ServiceCentreNo = words[1];
                        settings.MessageClass = (MessageClass)int.Parse(words[2]);
                        settings.ValidityPeriod = int.Parse(words[3]);
                        settings.RequestSMSDelivery = words[4] == "on";
                        plugin.Settings = settings;
                    }
                    SMSSettings current = plugin.Settings;
                    return "Service centre: " + current.ServiceCentreNo + ", class: " + current.MessageClass +
                        ", validity: " + current.ValidityPeriod + ", report: " + current.RequestSMSDelivery;
                case "send":
                    SMSInfo message = new SMSInfo();
                    message.PhoneNo = words[1];
                    message.Message = rest(words, 2);
                    // A number starting with + is marked international; any other keeps the type a
                    // new SMSInfo starts with.
                    if (message.PhoneNo.StartsWith("+"))
                    {
                        message.TypeOfAddress_Of_Phone.TypeOfNumber = TypOfNum.InternationalNumber;
                    }
                    return "Message reference: " + plugin.SendSMS(message);
                case "inbox":
                    // Only received unread messages are asked for; a null result is shown as zero
                    // messages.
                    return messages(plugin.ReadAllSMS(SMSFlag.Received_Unread) ?? new SMSInfo[0]);
                case "memory":
                    return "Memory selected: " + plugin.SetActiveMemory(words[1]);
                case "memoryinfo":
                    PhonebookMemory memory = plugin.GetMemorySettings();
                    return "Locations: " + memory.TotalLocations + ", name length: " + memory.MaxRecordLength;
                case "entries":
                    // A null collection is treated as empty, so the output is an empty line.
                    foreach (PhonebookEntry entry in plugin.GetEntries() ?? new PhonebookCollection())
                    {
                        text.AppendLine(entry.Index + ": " + entry.Number + " " + entry.Name);
                    }
                    return text.ToString().TrimEnd();
                case "save":
                    PhonebookEntry newEntry = new PhonebookEntry();
                    // The index comes from the second word and the name from the rest of the line
                    // after the number, so names may contain spaces.
                    newEntry.Index = int.Parse(words[1]);
                    newEntry.Number = words[2];
                    newEntry.Name = rest(words, 3);
                    return "Saved: " + plugin.SaveEntry(newEntry);
                case "bands":
                    foreach (Band band in plugin.SupportedBands)
                    {
                        text.AppendLine(band.Value + ": " + band.Name + (band.Selected ? " (selected)" : ""));
                    }
                    return text.ToString().TrimEnd();
                case "band":
                    // Only the value identifies the band; the name is left empty and the selected
                    // flag false. The active band is read after the call to show which one took
                    // effect.
                    Band chosen = new Band("", int.Parse(words[1]), false);
                    return "Band selected: " + plugin.SelectBand(chosen) + ", active: " + plugin.ActiveBand.Name;
                default:
                    return "Commands: " + COMMANDS;
            }
        }
        #endregion
    }
}
