// Stand-in for the MelsatiaMobile framework's AT command driver. Instead of a serial port it talks
// to the DataCard inserted under the port's name, one command line at a time, and reads the reply:
// information lines, then a final result code (OK, ERROR, +CME ERROR: n, +CMS ERROR: n).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsatiaMobile
{
    /// <summary>
    /// Drives a card with AT commands. Members other than Write throw a ZMException (code 0, the
    /// reply as message) on an error reply, unless their summary says otherwise.
    /// </summary>
    public class ATBasedModem : IDisposable
    {
        private DataCard card;

        #region Port
        /// <summary>
        /// Takes the card inserted under the port's name; a leading \\.\ is dropped.
        /// </summary>
        public void Open(string port)
        {
            if (port.StartsWith(@"\\.\"))
            {
                port = port.Substring(4);
            }
            card = DataCard.Find(port);
            if (card == null)
            {
                throw new IOException("No card behind port " + port + ".");
            }
        }

        public void Close()
        {
            card = null;
        }

        public void Dispose()
        {
            Close();
        }
        #endregion

        #region Command lines
        public string Write(string command)
        {
            return Write(command, 5000);
        }

        /// <summary>
        /// Sends one line and gives the information lines, or the final result code where there are
        /// none. It never throws on an error reply. The card answers at once, so the timeout is not
        /// reached.
        /// </summary>
        public string Write(string command, int timeout)
        {
            string[] lines = split(reply(command));
            if (lines.Length == 1)
            {
                return lines[0];
            }
            return string.Join("\r\n", lines, 0, lines.Length - 1);
        }

        private string reply(string command)
        {
            DataCard current = card;
            if (current == null)
            {
                throw new IOException("The port is not open.");
            }
            return current.Send(command);
        }

        private static string[] split(string reply)
        {
            return reply.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Sends one line and gives its information lines; throws on an error reply.
        /// </summary>
        private string[] execute(string command)
        {
            string text = reply(command);
            string[] lines = split(text);
            string final = lines[lines.Length - 1];
            if (final == "ERROR" || final.StartsWith("+CME ERROR") || final.StartsWith("+CMS ERROR"))
            {
                throw new ZMException(0, text);
            }
            string[] info = new string[lines.Length - 1];
            Array.Copy(lines, info, info.Length);
            return info;
        }

        /// <summary>
        /// The first information line that starts with the prefix, without it.
        /// </summary>
        private string query(string command, string prefix)
        {
            foreach (string line in execute(command))
            {
                if (line.StartsWith(prefix))
                {
                    return line.Substring(prefix.Length).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Splits a reply's parameters at the commas outside quotes, and drops the quotes.
        /// </summary>
        internal static string[] SplitFields(string text)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString().Trim());
                    field.Length = 0;
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString().Trim());
            return fields.ToArray();
        }

        /// <summary>
        /// The type of address of a number: 145 where it is international (starts with +), else 129.
        /// </summary>
        internal static string NumberType(string number)
        {
            return number.StartsWith("+") ? "145" : "129";
        }

        private static string flag(bool value)
        {
            return value ? "1" : "0";
        }
        #endregion

        #region Device
        public bool Power
        {
            get { return query("AT+CFUN?", "+CFUN:") == "1"; }
            set { execute("AT+CFUN=" + flag(value)); }
        }

        public bool ExtendedError
        {
            set { execute("AT+CMEE=" + flag(value)); }
        }

        public string ManufacturerID
        {
            get { return query("AT+CGMI", ""); }
        }

        public string ModelID
        {
            get { return query("AT+CGMM", ""); }
        }

        public string RevisionNumber
        {
            get { return query("AT+CGMR", ""); }
        }

        public string SerialNumber
        {
            get { return query("AT+CGSN", ""); }
        }
        #endregion

        #region SIM
        /// <summary>
        /// The SIM's IMSI; "" on an error reply.
        /// </summary>
        public string IMSI
        {
            get
            {
                try
                {
                    return query("AT+CIMI", "");
                }
                catch (ZMException)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Read: the SIM's state (null on an error reply). Write: enters the PIN, or the PUK with a
        /// new PIN, and gives the reply text as it came, error or not.
        /// </summary>
        public object Pin(ATCommandType type, string pinOrPuk, string newPin)
        {
            if (type == ATCommandType.Write)
            {
                return reply("AT+CPIN=\"" + pinOrPuk + "\"" + (newPin == null ? "" : ",\"" + newPin + "\""));
            }
            string state;
            try
            {
                state = query("AT+CPIN?", "+CPIN:");
            }
            catch (ZMException)
            {
                return null;
            }
            SIMStateTypes sim = new SIMStateTypes();
            sim.setStatus(SIMStateType.Inserted, true);
            if (state == "SIM PIN" || state == "SIM PUK")
            {
                sim.setStatus(SIMStateType.Locked, true);
                sim.setStatus(state == "SIM PIN" ? SIMStateType.RequirePIN : SIMStateType.RequirePUK, true);
            }
            return sim;
        }

        public void SetSIMLock(string pin, bool on)
        {
            execute("AT+CLCK=\"SC\"," + flag(on) + ",\"" + pin + "\"");
        }

        public void ChangePIN(string oldPin, string newPin)
        {
            execute("AT+CPWD=\"SC\",\"" + oldPin + "\",\"" + newPin + "\"");
        }
        #endregion

        #region Network
        /// <summary>
        /// Write: turns registration reports on or off. Read: the registration state (null on an
        /// error reply).
        /// </summary>
        public Network NetworkRegStatus(ATCommandType type, bool on)
        {
            return registration("+CREG", type, on);
        }

        public Network GPRSRegStatus(ATCommandType type, bool on)
        {
            return registration("+CGREG", type, on);
        }

        private Network registration(string name, ATCommandType type, bool on)
        {
            if (type == ATCommandType.Write)
            {
                execute("AT" + name + "=" + flag(on));
                return null;
            }
            string[] values;
            try
            {
                values = SplitFields(query("AT" + name + "?", name + ":"));
            }
            catch (ZMException)
            {
                return null;
            }
            Gen3Network network = new Gen3Network();
            switch (values[values.Length > 1 ? 1 : 0])
            {
                case "1":
                case "5":
                    network.State = NetworkStateType.Available;
                    break;
                case "2":
                    network.State = NetworkStateType.Searching;
                    break;
                case "3":
                    network.State = NetworkStateType.Forbidden;
                    break;
                default:
                    network.State = NetworkStateType.Unavailable;
                    break;
            }
            return network;
        }

        public void AttachGPRS(ATCommandType type, bool on)
        {
            execute("AT+CGATT=" + flag(on));
        }

        /// <summary>
        /// The operator the card is registered on ("" as name when none); null on an error reply.
        /// </summary>
        public Network NetworkOperator(ATCommandType type, string name)
        {
            Gen3Network network = new Gen3Network();
            try
            {
                Match quoted = Regex.Match(query("AT+COPS?", "+COPS:"), "\"([^\"]*)\"");
                network.Name = quoted.Success ? quoted.Groups[1].Value : "";
            }
            catch (ZMException)
            {
                return null;
            }
            return network;
        }

        public SignalStrengthType Rssi
        {
            get
            {
                int rssi = int.Parse(SplitFields(query("AT+CSQ", "+CSQ:"))[0]);
                if (rssi == 0 || rssi == 99)
                {
                    return SignalStrengthType.NoSignal;
                }
                if (rssi < 10)
                {
                    return SignalStrengthType.Weak;
                }
                if (rssi < 20)
                {
                    return SignalStrengthType.Medium;
                }
                return rssi < 31 ? SignalStrengthType.Strong : SignalStrengthType.StrongMax;
            }
        }

        public void PDPContext(ATCommandType type, string apn, bool dataCompression, bool headerCompression)
        {
            execute("AT+CGDCONT=1,\"IP\",\"" + apn + "\",\"\"," + flag(dataCompression) + "," + flag(headerCompression));
        }
        #endregion

        #region SMS
        /// <summary>
        /// Get: the service centre number, or any other reply as it came. Set: throws on an error.
        /// </summary>
        public string ServiceCentreNo
        {
            get
            {
                string text = reply("AT+CSCA?");
                Match number = Regex.Match(text, "^\\+CSCA: \"([^\"]*)\"");
                return number.Success ? number.Groups[1].Value : text;
            }
            set { execute("AT+CSCA=\"" + value + "\""); }
        }

        public void SetSMSTextModeSettings(int firstOctet, int validityPeriod, int protocolId, int dataCodingScheme)
        {
            execute("AT+CSMP=" + firstOctet + "," + validityPeriod + "," + protocolId + "," + dataCodingScheme);
        }

        public bool IsPDU
        {
            set { execute("AT+CMGF=" + (value ? "0" : "1")); }
        }

        public void SetPreferredStore(string memory)
        {
            execute("AT+CPMS=\"" + memory + "\"");
        }

        /// <summary>
        /// Sends a text message and gives its message reference.
        /// </summary>
        public int SendMessage(string number, string type, string text)
        {
            string prompt = reply("AT+CMGS=\"" + number + "\"," + type);
            if (!prompt.StartsWith(">"))
            {
                throw new ZMException(0, prompt);
            }
            return int.Parse(query(text + "\x1A", "+CMGS:"));
        }

        /// <summary>
        /// Lists the stored messages of each status whose flag is true.
        /// </summary>
        public SMSInfo[] ReadAllSMS(bool read, bool unread, bool sent)
        {
            List<SMSInfo> messages = new List<SMSInfo>();
            string[] statuses = { "REC READ", "REC UNREAD", "STO SENT" };
            bool[] wanted = { read, unread, sent };
            for (int s = 0; s < statuses.Length; s++)
            {
                if (!wanted[s])
                {
                    continue;
                }
                string[] lines = execute("AT+CMGL=\"" + statuses[s] + "\"");
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("+CMGL:"))
                    {
                        SMSInfo message = new SMSInfo();
                        message.PhoneNo = SplitFields(lines[i].Substring(6))[2];
                        message.Message = i + 1 < lines.Length ? lines[++i] : "";
                        if (message.PhoneNo.StartsWith("+"))
                        {
                            message.TypeOfAddress_Of_Phone.TypeOfNumber = TypOfNum.InternationalNumber;
                        }
                        messages.Add(message);
                    }
                }
            }
            return messages.ToArray();
        }
        #endregion

        #region Phonebook
        /// <summary>
        /// Selects a phonebook memory; false on an error reply.
        /// </summary>
        public bool SetPreferredPhonebook(string memory)
        {
            try
            {
                execute("AT+CPBS=\"" + memory + "\"");
                return true;
            }
            catch (ZMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Selects a phonebook memory and gives its last index and its name length.
        /// </summary>
        public void GetPreferredPhonebook(string memory, ref int maxIndex, ref int maxRecordLength)
        {
            execute("AT+CPBS=\"" + memory + "\"");
            Match sizes = Regex.Match(query("AT+CPBR=?", "+CPBR:"), @"\(\d+-(\d+)\),(\d+),(\d+)");
            maxIndex = int.Parse(sizes.Groups[1].Value);
            maxRecordLength = int.Parse(sizes.Groups[3].Value);
        }

        public void WriteEntry(PhonebookEntry entry)
        {
            execute("AT+CPBW=" + (entry.Index == 0 ? "" : entry.Index.ToString()) + ",\"" + entry.Number + "\"," +
                NumberType(entry.Number) + ",\"" + entry.Name + "\"");
        }

        public PhonebookCollection ReadEntries(int total)
        {
            PhonebookCollection entries = new PhonebookCollection();
            foreach (string line in execute("AT+CPBR=1," + total))
            {
                if (line.StartsWith("+CPBR:"))
                {
                    string[] fields = SplitFields(line.Substring(6));
                    PhonebookEntry entry = new PhonebookEntry();
                    entry.Index = int.Parse(fields[0]);
                    entry.Number = fields[1];
                    entry.Name = fields[3];
                    entries.Add(entry);
                }
            }
            return entries;
        }
        #endregion
    }
}
