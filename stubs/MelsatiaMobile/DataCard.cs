// Stand-in for the 3G data card itself. No card is plugged into these machines, so DataCard plays
// one behind a port name: it answers each AT command line from its own state (power, SIM, operators
// in reach, messages, phonebooks, band) and keeps what the commands leave behind. Its state is public
// so that a test or the example can set a card up.
using System;
using System.Collections.Generic;
using System.Text;

namespace MelsatiaMobile
{
    /// <summary>
    /// A data card that answers AT command lines.
    /// </summary>
    public class DataCard
    {
        #region Ports
        private static Dictionary<string, DataCard> inserted = new Dictionary<string, DataCard>();

        /// <summary>
        /// Puts a card behind a port name and powers it up.
        /// </summary>
        public static void Insert(string port, DataCard card)
        {
            lock (inserted)
            {
                inserted[port] = card;
            }
            lock (card)
            {
                card.powerUp();
            }
        }

        internal static DataCard Find(string port)
        {
            lock (inserted)
            {
                DataCard card;
                inserted.TryGetValue(port, out card);
                return card;
            }
        }
        #endregion

        #region State
        public string Manufacturer = "Stand-in";
        public string Model = "3G Data Card";
        public string Revision = "1.0";
        public string IMEI = "350000000000001";
        /// <summary>
        /// The SIM's IMSI; "" is no SIM.
        /// </summary>
        public string IMSI = "234150000000001";
        public string OwnNumber = "+447700900001";
        public string Pin = "1234";
        public string Puk = "12345678";
        public bool PinEnabled;
        /// <summary>
        /// READY, SIM PIN or SIM PUK.
        /// </summary>
        public string SimState = "READY";
        public int PinTries = 3;
        public int PukTries = 10;
        /// <summary>
        /// The signal as a CSQ rssi, 0 to 31.
        /// </summary>
        public int Signal = 20;
        public int Band = 4;
        public string ServiceCentre = "+447700900000";
        public List<Operator> Operators = new List<Operator>(new Operator[] { new Operator("Home Network", "HOME", "23415", false) });

        public bool Power;
        public bool ExtendedErrors;
        public bool ManualSelection;
        /// <summary>
        /// The long name of the operator that AT+COPS=1 selected.
        /// </summary>
        public string SelectedOperator = "";
        /// <summary>
        /// True while the last CGATT given was AT+CGATT=0.
        /// </summary>
        public bool AttachOff;
        /// <summary>
        /// The report settings of AT+CREG=n and AT+CGREG=n.
        /// </summary>
        public Dictionary<string, string> Reports = new Dictionary<string, string>();
        public Dictionary<int, PdpContext> PdpContexts = new Dictionary<int, PdpContext>();
        /// <summary>
        /// The AT+CSMP values: first octet, validity period, protocol identifier, coding scheme.
        /// </summary>
        public int[] SmsParameters = { 17, 167, 0, 0 };
        public List<Message> Messages = new List<Message>();
        public int StoreSize = 20;
        public int LastReference;
        public Dictionary<string, Phonebook> Phonebooks = new Dictionary<string, Phonebook>();
        public string SelectedPhonebook = "SM";

        private string pendingRecipient;

        public DataCard()
        {
            Reports["+CREG"] = Reports["+CGREG"] = "0";
            Phonebooks["SM"] = new Phonebook(250, 20, 14);
            Phonebooks["ME"] = new Phonebook(500, 40, 30);
        }
        #endregion

        #region Parts of the state
        public class Operator
        {
            public string LongName;
            public string ShortName;
            /// <summary>
            /// MCC and MNC together.
            /// </summary>
            public string Numeric;
            public bool Forbidden;

            public Operator(string longName, string shortName, string numeric, bool forbidden)
            {
                LongName = longName;
                ShortName = shortName;
                Numeric = numeric;
                Forbidden = forbidden;
            }
        }

        public class PdpContext
        {
            public string Type;
            public string Apn;
            public bool DataCompression;
            public bool HeaderCompression;
        }

        public class Message
        {
            /// <summary>
            /// REC UNREAD, REC READ or STO SENT.
            /// </summary>
            public string Status;
            public string Number;
            public string Text;
            public string Time = DateTime.Now.ToString("yy/MM/dd,HH:mm:ss") + "+00";

            public Message(string status, string number, string text)
            {
                Status = status;
                Number = number;
                Text = text;
            }
        }

        public class Phonebook
        {
            public int Size;
            public int NumberLength;
            public int NameLength;
            public SortedDictionary<int, PhonebookEntry> Entries = new SortedDictionary<int, PhonebookEntry>();

            public Phonebook(int size, int numberLength, int nameLength)
            {
                Size = size;
                NumberLength = numberLength;
                NameLength = nameLength;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Answers one command line; the lines of the reply are joined by "\r\n".
        /// </summary>
        public virtual string Send(string line)
        {
            lock (this)
            {
                if (pendingRecipient != null)
                {
                    return sendText(line);
                }
                if (!line.StartsWith("AT"))
                {
                    return "ERROR";
                }
                string body = line.Substring(2).Trim();
                int split = body.IndexOfAny(new char[] { '=', '?' });
                string name = split < 0 ? body : body.Substring(0, split);
                string args = split < 0 ? "" : body.Substring(split);
                string[] values = args.StartsWith("=") ? ATBasedModem.SplitFields(args.Substring(1)) : new string[] { "" };
                switch (name)
                {
                    case "+CGMI":
                        return ok(Manufacturer);
                    case "+CGMM":
                        return ok(Model);
                    case "+CGMR":
                        return ok(Revision);
                    case "+CGSN":
                        return ok(IMEI);
                    case "+CMEE":
                        ExtendedErrors = values[0] == "1";
                        return "OK";
                    case "+CFUN":
                        return power(args, values[0]);
                    case "+CIMI":
                        return IMSI == "" ? error(10) : ok(IMSI);
                    case "+CPIN":
                        return args == "?" ? (IMSI == "" ? error(10) : ok("+CPIN: " + SimState)) : enterPin(values);
                    case "+CLCK":
                        return lockSim(values);
                    case "+CPWD":
                        return changePin(values);
                    case "+CREG":
                    case "+CGREG":
                        return registration(name, args, values[0]);
                    case "+CGATT":
                        AttachOff = values[0] == "0";
                        return "OK";
                    case "+COPS":
                        return operators(args, values);
                    case "+CSQ":
                        return ok("+CSQ: " + (registeredOn() != null ? Signal : 99) + ",99");
                    case "+CGDCONT":
                        return pdpContext(values);
                    case "+CMGF":
                        // Only text mode (1) is accepted here and 0 gives error 4. A card
                        // following the AT command standard also takes 0 for PDU mode.
                        return values[0] == "1" ? "OK" : error(4);
                    case "+CSCA":
                    case "+CSMP":
                    case "+CPMS":
                    case "+CMGS":
                    case "+CMGL":
                        return sms(name, args, values);
                    case "+CPBS":
                    case "+CPBR":
                    case "+CPBW":
                        return phonebook(name, args, values);
                    case "_OSBM":
                        return band(args, values[0]);
                    default:
                        return "ERROR";
                }
            }
        }

        private static string ok(string information)
        {
            return information + "\r\nOK";
        }

        private string error(int code)
        {
            return ExtendedErrors ? "+CME ERROR: " + code : "ERROR";
        }

        /// <summary>
        /// 10 without a SIM, 11 while it wants the PIN, 12 while it wants the PUK, else 0.
        /// </summary>
        private int simError()
        {
            if (IMSI == "")
            {
                return 10;
            }
            return SimState == "SIM PIN" ? 11 : SimState == "SIM PUK" ? 12 : 0;
        }
        #endregion

        #region Power and SIM
        private string power(string args, string value)
        {
            if (args == "?")
            {
                return ok("+CFUN: " + (Power ? "1" : "0"));
            }
            if (value == "1" && !Power)
            {
                powerUp();
            }
            else if (value == "0")
            {
                Power = false;
            }
            return "OK";
        }

        private void powerUp()
        {
            Power = true;
            if (SimState != "SIM PUK")
            {
                SimState = PinEnabled ? "SIM PIN" : "READY";
            }
        }

        private string enterPin(string[] values)
        {
            int sim = simError();
            if (sim == 10 || sim == 0)
            {
                return error(sim == 0 ? 3 : 10);
            }
            if (sim == 11)
            {
                return values[0] == Pin ? ready() : wrongPin();
            }
            if (PukTries > 0 && values.Length > 1 && values[0] == Puk)
            {
                Pin = values[1];
                PinEnabled = true;
                return ready();
            }
            if (PukTries > 0)
            {
                PukTries--;
            }
            return error(16);
        }

        private string ready()
        {
            SimState = "READY";
            PinTries = 3;
            PukTries = 10;
            return "OK";
        }

        private string wrongPin()
        {
            if (--PinTries == 0)
            {
                SimState = "SIM PUK";
            }
            return error(16);
        }

        /// <summary>
        /// AT+CLCK="SC",mode,"pin": turns the PIN on or off.
        /// </summary>
        private string lockSim(string[] values)
        {
            if (simError() != 0)
            {
                return error(simError());
            }
            if (values.Length < 3 || values[2] != Pin)
            {
                return wrongPin();
            }
            PinEnabled = values[1] == "1";
            return ready();
        }

        /// <summary>
        /// AT+CPWD="SC","old","new".
        /// </summary>
        private string changePin(string[] values)
        {
            if (simError() != 0)
            {
                return error(simError());
            }
            if (!PinEnabled)
            {
                return error(3);
            }
            if (values.Length < 3 || values[1] != Pin)
            {
                return wrongPin();
            }
            Pin = values[2];
            return ready();
        }
        #endregion

        #region Network
        /// <summary>
        /// The operator the card is registered on, or null: it registers while powered with the SIM
        /// READY, on the selected operator, or in automatic mode on the home operator (the IMSI's
        /// MCC and MNC) else the first one not forbidden.
        /// </summary>
        private Operator registeredOn()
        {
            if (!Power || simError() != 0)
            {
                return null;
            }
            Operator chosen = ManualSelection ? find(SelectedOperator) :
                Operators.Find(delegate(Operator op) { return IMSI.StartsWith(op.Numeric); }) ??
                Operators.Find(delegate(Operator op) { return !op.Forbidden; });
            return chosen != null && !chosen.Forbidden ? chosen : null;
        }

        private Operator find(string longName)
        {
            return Operators.Find(delegate(Operator op) { return op.LongName == longName; });
        }

        private string registration(string name, string args, string value)
        {
            if (args != "?")
            {
                Reports[name] = value;
                return "OK";
            }
            Operator current = registeredOn();
            string stat = "0";
            if (current != null && (name == "+CREG" || !AttachOff))
            {
                stat = IMSI.StartsWith(current.Numeric) ? "1" : "5";
            }
            return ok(name + ": " + Reports[name] + "," + stat);
        }

        private string operators(string args, string[] values)
        {
            Operator current = registeredOn();
            if (args == "?")
            {
                return ok("+COPS: " + (ManualSelection ? "1" : "0") + (current == null ? "" : ",0,\"" + current.LongName + "\""));
            }
            if (args == "=?")
            {
                if (!Power)
                {
                    return error(30);
                }
                StringBuilder list = new StringBuilder("+COPS: ");
                foreach (Operator op in Operators)
                {
                    list.Append("(" + (op == current ? 2 : op.Forbidden ? 3 : 1) + ",\"" + op.LongName + "\",\"" +
                        op.ShortName + "\",\"" + op.Numeric + "\"),");
                }
                return ok(list.Append(",(0-4),(0-2)").ToString());
            }
            if (values[0] == "0")
            {
                ManualSelection = false;
                return "OK";
            }
            Operator selected = values.Length > 2 ? find(values[2]) : null;
            if (values[0] != "1" || selected == null || selected.Forbidden)
            {
                return error(30);
            }
            ManualSelection = true;
            SelectedOperator = selected.LongName;
            return "OK";
        }

        /// <summary>
        /// AT+CGDCONT=cid,"type","apn","address",d,h.
        /// </summary>
        private string pdpContext(string[] values)
        {
            PdpContext context = new PdpContext();
            context.Type = values.Length > 1 ? values[1] : "";
            context.Apn = values.Length > 2 ? values[2] : "";
            context.DataCompression = values.Length > 4 && values[4] == "1";
            context.HeaderCompression = values.Length > 5 && values[5] == "1";
            PdpContexts[int.Parse(values[0])] = context;
            return "OK";
        }

        private string band(string args, string value)
        {
            if (args == "?")
            {
                return ok("_OSBM: " + Band);
            }
            int requested;
            if (!int.TryParse(value, out requested) || requested < 1 || requested > 5)
            {
                return error(4);
            }
            Band = requested;
            return "OK";
        }
        #endregion

        #region SMS
        private string sms(string name, string args, string[] values)
        {
            if (simError() != 0)
            {
                return "+CMS ERROR: 302";
            }
            switch (name)
            {
                case "+CSCA":
                    if (args == "?")
                    {
                        return ok("+CSCA: \"" + ServiceCentre + "\"," + ATBasedModem.NumberType(ServiceCentre));
                    }
                    ServiceCentre = values[0];
                    return "OK";
                case "+CSMP":
                    SmsParameters = Array.ConvertAll<string, int>(values, int.Parse);
                    return "OK";
                case "+CPMS":
                    if (values[0] != "SM")
                    {
                        return "+CMS ERROR: 302";
                    }
                    string use = Messages.Count + "," + StoreSize;
                    return ok("+CPMS: " + use + "," + use + "," + use);
                case "+CMGS":
                    if (registeredOn() == null)
                    {
                        return "+CMS ERROR: 331";
                    }
                    pendingRecipient = values[0];
                    return "> ";
                default:
                    return list(values[0]);
            }
        }

        /// <summary>
        /// Takes the text of a message after the AT+CMGS prompt, up to Ctrl-Z. A message to the
        /// SIM's own number arrives back in the store unread.
        /// </summary>
        private string sendText(string line)
        {
            string recipient = pendingRecipient;
            pendingRecipient = null;
            // A message to any number other than OwnNumber is dropped once its reference is given.
            // A real card would hand it to the network.
            if (recipient == OwnNumber)
            {
                if (Messages.Count >= StoreSize)
                {
                    return "+CMS ERROR: 322";
                }
                Messages.Add(new Message("REC UNREAD", recipient, line.TrimEnd('\x1A')));
            }
            return ok("+CMGS: " + (++LastReference));
        }

        /// <summary>
        /// AT+CMGL="status" or "ALL"; the unread messages listed become read.
        /// </summary>
        private string list(string status)
        {
            StringBuilder reply = new StringBuilder();
            for (int i = 0; i < Messages.Count; i++)
            {
                Message message = Messages[i];
                if (status == "ALL" || message.Status == status)
                {
                    reply.Append("+CMGL: " + (i + 1) + ",\"" + message.Status + "\",\"" + message.Number + "\",,\"" +
                        message.Time + "\"\r\n" + message.Text + "\r\n");
                    if (message.Status == "REC UNREAD")
                    {
                        message.Status = "REC READ";
                    }
                }
            }
            return reply.Append("OK").ToString();
        }
        #endregion

        #region Phonebook
        private string phonebook(string name, string args, string[] values)
        {
            string memory = name == "+CPBS" ? values[0] : SelectedPhonebook;
            if (memory == "SM" && simError() != 0)
            {
                return error(simError());
            }
            if (!Phonebooks.ContainsKey(memory))
            {
                return error(4);
            }
            Phonebook book = Phonebooks[memory];
            if (name == "+CPBS")
            {
                SelectedPhonebook = memory;
                return "OK";
            }
            if (name == "+CPBR" && args == "=?")
            {
                return ok("+CPBR: (1-" + book.Size + ")," + book.NumberLength + "," + book.NameLength);
            }
            int first = values[0] == "" ? 0 : int.Parse(values[0]);
            if (name == "+CPBR")
            {
                int last = values.Length > 1 ? int.Parse(values[1]) : first;
                if (first < 1 || last > book.Size)
                {
                    return error(21);
                }
                StringBuilder reply = new StringBuilder();
                foreach (PhonebookEntry entry in book.Entries.Values)
                {
                    if (entry.Index >= first && entry.Index <= last)
                    {
                        reply.Append("+CPBR: " + entry.Index + ",\"" + entry.Number + "\"," +
                            ATBasedModem.NumberType(entry.Number) + ",\"" + entry.Name + "\"\r\n");
                    }
                }
                return reply.Append("OK").ToString();
            }
            return writeEntry(book, first, values);
        }

        /// <summary>
        /// AT+CPBW=index,"number",type,"name"; an empty index takes the first free one.
        /// </summary>
        private string writeEntry(Phonebook book, int index, string[] values)
        {
            if (index == 0)
            {
                for (index = 1; index <= book.Size && book.Entries.ContainsKey(index); index++)
                {
                }
                if (index > book.Size)
                {
                    return error(20);
                }
            }
            if (index < 1 || index > book.Size || values.Length < 4)
            {
                return error(21);
            }
            if (values[1].Length > book.NumberLength || values[3].Length > book.NameLength)
            {
                return error(24);
            }
            PhonebookEntry entry = new PhonebookEntry();
            entry.Index = index;
            entry.Number = values[1];
            entry.Name = values[3];
            book.Entries[index] = entry;
            return "OK";
        }
        #endregion
    }
}
