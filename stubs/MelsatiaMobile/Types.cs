// Stand-in for the MelsatiaMobile framework's data types, enums, delegates and exceptions: a small
// replacement holding only the members that OptionStdPlugin, ATBasedModem and the example use.
using System;
using System.Collections.Generic;

namespace MelsatiaMobile
{
    #region Enums
    public enum NetworkType { WirelessWAN }
    public enum NetworkStateType { Searching, Available, Unavailable, Forbidden }
    public enum NetworkSelectionMode { Automatic, Manual }
    public enum SignalStrengthType { NoSignal, Weak, Medium, Strong, StrongMax }
    public enum SIMStateType { Inserted, Locked, RequirePIN, RequirePIN2, RequirePUK }
    public enum LogInfoLevel { Information }
    public enum ATCommandType { Read, Write }
    public enum MessageClass { Class0, Class1, Class2, Class3 }
    public enum SMSFlag { Received_Unread }
    public enum TypOfNum { Unknown, InternationalNumber }
    #endregion

    #region Delegates
    public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);
    public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType newState);
    public delegate void SignalStrengthDelegate(NetworkType networkType, SignalStrengthType strength);
    public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);
    public delegate void SMSArrivedDelegate(NetworkType networkType, SMSInfo[] messages);
    #endregion

    #region Exceptions
    /// <summary>
    /// The framework's exception, carrying a numeric code.
    /// </summary>
    public class ZMException : Exception
    {
        private int code;

        public ZMException(int code, string message) : this(code, message, null)
        {
        }

        public ZMException(int code, string message, Exception inner) : base(message, inner)
        {
            this.code = code;
        }

        public int Code
        {
            get { return code; }
        }
    }

    public class ConnectionException : ZMException
    {
        public ConnectionException(int code, string message, Exception inner) : base(code, message, inner)
        {
        }
    }
    #endregion

    #region Networks
    public class Network
    {
        public NetworkStateType State = NetworkStateType.Searching;
        public NetworkType TypeOfNetwork = NetworkType.WirelessWAN;
    }

    public class Gen25Network : Network
    {
        public string Name = "";
        public string MCC = "";
        public string MNC = "";
        public SignalStrengthType SignalStrength = SignalStrengthType.NoSignal;
    }

    public class Gen3Network : Gen25Network
    {
    }
    #endregion

    #region SIM
    /// <summary>
    /// One flag for each SIMStateType.
    /// </summary>
    public class SIMStateTypes
    {
        private bool[] flags = new bool[Enum.GetValues(typeof(SIMStateType)).Length];

        public bool getStatus(SIMStateType type)
        {
            return flags[(int)type];
        }

        public void setStatus(SIMStateType type, bool value)
        {
            flags[(int)type] = value;
        }
    }
    #endregion

    #region SMS
    public class TypeOfAddress
    {
        public TypOfNum TypeOfNumber = TypOfNum.Unknown;
    }

    public class SMSInfo
    {
        public string PhoneNo = "";
        public string Message = "";
        public TypeOfAddress TypeOfAddress_Of_Phone = new TypeOfAddress();
    }

    public class SMSSettings
    {
        public string ServiceCentreNo = "";
        public bool RequestSMSDelivery;
        public MessageClass MessageClass = MessageClass.Class0;
        public int ValidityPeriod;
    }
    #endregion

    #region Phonebook and bands
    public class PhonebookEntry
    {
        public int Index;
        public string Number = "";
        public string Name = "";
    }

    public class PhonebookCollection : List<PhonebookEntry>
    {
    }

    public class PhonebookMemory
    {
        public string Name;
        public int TotalLocations;
        public int MaxRecordLength;

        public PhonebookMemory(string name, int maxIndex, int maxRecordLength)
        {
            Name = name;
            TotalLocations = maxIndex;
            MaxRecordLength = maxRecordLength;
        }
    }

    public class Band
    {
        public string Name;
        public int Value;
        public bool Selected;

        public Band(string name, int value, bool selected)
        {
            Name = name;
            Value = value;
            Selected = selected;
        }
    }

    public class BandsCollection : List<Band>
    {
    }
    #endregion

    #region Connection and profiles
    public class CurrentConnectionInfo
    {
        public string IPAddress = "";
    }

    public class Profile
    {
        public string Name = "";
    }

    public class NetworkInformation
    {
        public string APN = "";
        public bool DataCompression;
        public bool HeaderCompression;
    }

    public class DialupInformation
    {
        public string PhoneNumber = "";
    }

    public class UserCredentials
    {
        public string UserName = "";
        public string Password = "";
    }

    public class Gen25NetworkProfile : Profile
    {
        public NetworkInformation NetworkInformation = new NetworkInformation();
        public DialupInformation DialupInformation = new DialupInformation();
        public UserCredentials UserCredentials = new UserCredentials();
    }
    #endregion

    #region Devices
    public class Device
    {
        public string Name = "";
        public string DescriptiveName = "";
        public string Driver = "";
    }

    public class PCCardModem : Device
    {
        public string Port = "";
        public string IMEINo = "";
        public string Manufacturer = "";
        public string Firmware = "";
    }
    #endregion
}
