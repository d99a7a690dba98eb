// Stand-in for the MelsatiaMobile framework's plugin contract: the DevicePlugin base class, the
// interfaces a device plugin offers the connection manager, and the framework's log.
using System;

namespace MelsatiaMobile
{
    #region DevicePlugin
    /// <summary>
    /// The base of every device plugin the connection manager loads.
    /// </summary>
    public abstract class DevicePlugin
    {
        protected Device device;
        protected bool isReady;
        protected bool enabled;
        protected bool isCriticalActRunning;
        protected string profileName = "";
        protected Profile zmProfile;

        protected DevicePlugin(Device device)
        {
            this.device = device;
        }

        public bool IsReady
        {
            get { return isReady; }
        }

        public abstract event StateChangedDelegate DeviceInitialized;
        public abstract bool OpenDevice();
        public abstract bool CloseDevice();
        public abstract bool PauseProcess();
        public abstract bool ResumeProcess();
        public abstract void RefreshDeviceData();
    }
    #endregion

    #region Interfaces
    public interface IConnection
    {
        CurrentConnectionInfo ConnectInfo { get; }
        event StateChangedDelegate ConnectionStateChanged;
        bool Disconnect();
        bool AbortConnection();
        bool Connect(Profile profile);
    }

    public interface INetworkSelection
    {
        Network[] ScanForNetworks();
        event StateChangedDelegate NetworkSelected;
        Network Selected { get; }
        NetworkSelectionMode ModeOfSelection { get; set; }
        bool SelectNetwork(Network newNetwork);
    }

    public interface IRadio
    {
        event TrafficOccurredDelegate TrafficOccurred;
    }

    public interface INetworkState
    {
        NetworkStateType ActiveState { get; set; }
        event NetworkStateChangedDelegate NetworkStateChanged;
    }

    public interface IWirelessNetworkState : INetworkState
    {
        bool Enabled { get; set; }
        event SignalStrengthDelegate SignalStrengthChanged;
    }

    public interface ISIM
    {
        SIMStateTypes SIMStatus { get; set; }
        event StateChangedDelegate SIMSecurityEventOccurred;
        bool EnableCredentials(bool enabled, string pinValue);
        bool EnterCredentials(string currentPINPUK, string newPIN);
        bool ChangeCredentials(string currentPIN, string newPIN);
    }

    public interface ISwitchableNetwork
    {
        bool SwitchNetwork(NetworkType newNetworkType);
        NetworkType ActiveType { get; }
        event StateChangedDelegate NetworkSwitched;
    }

    public interface ISMS
    {
        bool DeleteSMS(int index);
        SMSSettings Settings { get; set; }
        bool DeleteAllSMS(int index, SMSFlag flagValue);
        bool ConfigureSMS();
        SMSInfo ReadSMS(int index);
        int SendSMS(SMSInfo newMessage);
        int SendSMS(string newSMS);
        SMSInfo[] ReadAllSMS(SMSFlag flagValue);
        bool SupportsPDU { get; }
        event SMSArrivedDelegate SMSArrived;
    }

    public interface IPhonebook
    {
        bool SetActiveMemory(string memory);
        PhonebookMemory GetMemorySettings();
        bool SaveEntry(PhonebookEntry newEntry);
        bool DeleteEntry(int index);
        PhonebookCollection GetEntries();
    }

    public interface IBandSelection
    {
        BandsCollection SupportedBands { get; }
        Band ActiveBand { get; }
        bool SelectBand(Band newBand);
    }
    #endregion

    #region BugsHandler
    /// <summary>
    /// The framework's log: one line on standard error for each entry.
    /// </summary>
    public class BugsHandler
    {
        public void Log(LogInfoLevel level, string message, string source)
        {
            write(level.ToString(), source, message);
        }

        public void Log(Exception e, string source)
        {
            write(e.GetType().Name, source, e.Message);
        }

        private void write(string kind, string source, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + kind + " " + source + ": " + message);
        }
    }
    #endregion
}
