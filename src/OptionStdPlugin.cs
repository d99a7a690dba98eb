/*
 * Drives an AT-command wireless WAN modem for the host device framework. It opens and powers the
 * modem, and a background thread watches network registration, signal strength and incoming text
 * messages. It also provides dial-up connection, operator and band selection, SIM PIN handling,
 * SMS and SIM phonebook operations. Outside OpenDevice and CloseDevice, modem commands are issued
 * while holding a Monitor lock on the modem object, so the poller and callers on other threads
 * never interleave commands. Most public operations also raise the inherited isCriticalActRunning
 * flag under a lock on this instance, and the poller checks that flag before its modem steps so it
 * yields to them. OpenDevice must run first because it creates the modem and starts the thread,
 * and CloseDevice releases the thread, its event, the dialer and the modem so a later OpenDevice
 * can build them again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using MelsatiaMobile;

namespace OptionStdPlugin
{
    /// <summary>
    /// One instance serves the single device passed to the constructor. Every interface listed here
    /// is served by this one class, so the modem, the dialer and the cached network, SIM and SMS
    /// state are shared by all of them and by the polling thread.
    /// </summary>
    public class OptionStdPlugin : DevicePlugin, IConnection, INetworkSelection, IRadio,
                      ISIM, IWirelessNetworkState, INetworkState, ISwitchableNetwork, ISMS, IPhonebook, IBandSelection
    {
        /// <summary>
        /// Category string passed with every log call in this class, so all of its log lines can be
        /// grouped under one name.
        /// </summary>
        private const string NAMESPACE_NAME = "PluginLog";

        //The following are only used in this instance
        private BugsHandler bugHandler = null;
        /// <summary>
        /// Created anew by each OpenDevice that reaches the modem setup and closed by CloseDevice;
        /// it is null until the first such open. The object doubles as the lock that serializes
        /// modem commands between the poller and the public methods, so any new modem call should
        /// take the same lock.
        /// </summary>
        private ATBasedModem modem = null;
        /// <summary>
        /// Background polling thread running runOptionProcesses. A Thread object can be started
        /// only once, which is why OpenDevice builds a new one when reopening after CloseDevice; as
        /// a background thread it does not keep the process alive on exit.
        /// </summary>
        private Thread thrdOption = null;

        /// <summary>
        /// Inner-loop switch for the poller, written under the lock on this instance by startThread
        /// and stopThread. Clearing it ends the inner polling loop, but the outer loop keeps
        /// waiting on shutdownDevice until that event is set.
        /// </summary>
        private bool continueThread = true;//assume true as per convention

        /// <summary>
        /// Becomes true once ConfigureSMS has read a usable service centre number, and nothing in
        /// this class sets it back, so a successful configuration happens at most once per
        /// instance. While it is false, the poller, the Settings getter and SendSMS each call
        /// ConfigureSMS again.
        /// </summary>
        private bool smsConfigured = false;

        //This event is used to signal whether the device should by shutdown or not
        private ManualResetEvent shutdownDevice = null;

        //
        // NOTE: The network state is maintained internally
        //
        private Network curNetwork = new Gen3Network();
        /// <summary>
        /// Starts as Automatic and changes only when SelectNetwork gets an OK reply, which sets it
        /// to Manual; the ModeOfSelection setter ignores assignments.
        /// </summary>
        private NetworkSelectionMode curNetSelMode = NetworkSelectionMode.Automatic;
        /// <summary>
        /// SIM flags read by the poller and the credential methods. OpenDevice may replace the
        /// whole object with the one the modem returns for its PIN query, and the SIMStatus setter
        /// replaces it too, so other code should not hold on to an earlier reference.
        /// </summary>
        private SIMStateTypes simState = new SIMStateTypes();
        /// <summary>
        /// Holds the service centre number read by ConfigureSMS, and is replaced as a whole by the
        /// Settings setter once the modem has accepted the new values.
        /// </summary>
        private SMSSettings smsConfig = new SMSSettings();
        /// <summary>
        /// Memory name that GetMemorySettings asks the modem about. No method in this class assigns
        /// it, so SetActiveMemory does not change which memory is measured.
        /// </summary>
        private string phoneBook = "SM";
        /// <summary>
        /// Result of the first GetMemorySettings call, kept for GetEntries, which uses its
        /// TotalLocations as the number of entries to read. Once set it is not refreshed.
        /// </summary>
        private PhonebookMemory pbookSummary = null;

        /// <summary>
        /// Set by onConnectionStateChanged: true only after a 10202 report, false after any other
        /// code. CloseDevice reads it to decide whether to hang up before tearing down.
        /// </summary>
        private bool connected;
        /// <summary>
        /// strManufacturer, strModelId, strRevId and strSerialNo are read from the modem only while
        /// null or empty and then reused, so each is queried once unless the modem returned an
        /// empty value.
        /// </summary>
        private string strManufacturer;
        private string strModelId;
        private string strRevId;
        private string strSerialNo;
        /// <summary>
        /// Built by the first read of SupportedBands and returned as is afterwards. SelectBand
        /// updates the Selected flags of these same Band objects after a successful change.
        /// </summary>
        private BandsCollection bands;
        /// <summary>
        /// Dialer used by Connect and Disconnect, whose TrafficOccurred event is relayed through
        /// onRASTrafficOccurred. CloseDevice detaches that handler and disposes the dialer, and
        /// OpenDevice builds a new one when reopening.
        /// </summary>
        private RASConnection rasCon;
        /// <summary>
        /// Returned by ConnectInfo. Only its IPAddress is maintained here: it is filled from the
        /// dialer on connect or on traffic, and cleared on any connection report other than 10202.
        /// </summary>
        private CurrentConnectionInfo curConInfo;
        /// <summary>
        /// True from a successful OpenDevice until CloseDevice runs or an open fails; OpenDevice
        /// uses it to return early on a repeated call.
        /// </summary>
        private bool openCalled;

        #region Constructor
        /// <summary>
        /// Creates the plugin for a device. OpenDevice starts the polling thread.
        /// </summary>
        public OptionStdPlugin(Device device) : base(device)
        {
            // The thread is created here but not started; OpenDevice starts it once the modem is
            // ready. The modem itself is not created until OpenDevice.
            bugHandler = new BugsHandler();
            // Starts unsignaled, so the poller's outer wait keeps timing out and looping until
            // CloseDevice sets it.
            shutdownDevice = new ManualResetEvent(false);
            thrdOption = new Thread(new ThreadStart(runOptionProcesses));
            thrdOption.IsBackground = true;
            rasCon = new RASConnection();
            // Attached here and detached in CloseDevice before the dialer is disposed; OpenDevice
            // repeats this pairing when it rebuilds the dialer.
            rasCon.TrafficOccurred += new TrafficOccurredDelegate(onRASTrafficOccurred);
            curConInfo = new CurrentConnectionInfo();
        }
        #endregion

        #region Timer function
        /// <summary>
        /// This procedure controls all state monitoring, polling and sampling of signal strength.
        /// </summary>
        private void runOptionProcesses()
        {
            // Runs on the polling thread from the moment OpenDevice starts it. The outer loop
            // waits 5 s on shutdownDevice and ends once that event is set. Each outer pass resets
            // the local state, so the first inner iterations report the network afresh. Exceptions
            // escaping the per-iteration catch end the thread after logging.
            try
            {
                //
                // The outer loop allow for us to easily recreate the plugin if necessary while the program is running.
                //
                while (!shutdownDevice.WaitOne(5000, false))
                {
                    // Last signal level reported to subscribers; SignalStrengthChanged is raised
                    // only when a fresh reading differs from it.
                    SignalStrengthType curRssi = SignalStrengthType.NoSignal;
                    SignalStrengthType newRssi = SignalStrengthType.NoSignal;

                    string sProvider = "";
                    SMSInfo[] infoArray;

                    // gsmStateOld and gprsStateOld hold the last state this loop acted on; events
                    // fire only on transitions between them and a fresh reading. Both start as
                    // Searching, so the first Available reading of an outer pass counts as a
                    // transition.
                    NetworkStateType gsmState = NetworkStateType.Searching;
                    NetworkStateType gsmStateOld = NetworkStateType.Searching;
                    
                    NetworkStateType gprsState = NetworkStateType.Searching;
                    NetworkStateType gprsStateOld = NetworkStateType.Searching;
                    
                    // Counts inner iterations in this outer pass and sets the cadence.
                    // Registration and signal are read on iterations 1, 2 and every fifth (5, 10,
                    // 15), and messages on every fourth (4, 8, 12). With the 500, 500, 500 and
                    // 2000 ms sleeps an iteration takes about 3.5 s plus modem time when the
                    // network is up, so a fifth iteration comes round roughly every 17 s or more.
                    int nLoop = 0;

                    //
                    // The process of changing from one state to another happens right around the sleep call in the loop.
                    // Set anything that should change when switching states before said sleep expression (unless both can be changed without issue).
                    //
                    
                    while (continueThread)
                    {
                        nLoop += 1;

                        //******************************************************************
                        // Determine whether the thread should be shutdown (gracefully or otherwise)
                        //******************************************************************
                        if (!continueThread)
                        {
                            break;
                        }

                        // Modem work happens only while the device is open and powered. When it is
                        // open but powered off, the else branch resets the transition state, so
                        // powering on again is handled as a fresh network discovery.
                        if (isReady && enabled)
                        {
                            try
                            {
                                //******************************************************************
                                // Get GSM & GPRS state
                                //******************************************************************
                                #region GSM&GPRS
                                //fire initial state
                                if (nLoop < 3 || (nLoop % 5 == 0))
                                {
                                    // Skipped while a public operation holds the critical flag, so
                                    // its modem commands are not queued behind a slow registration
                                    // read; the reading is simply taken on a later qualifying
                                    // iteration.
                                    if (!isCriticalActRunning)
                                    {
                                        bugHandler.Log(LogInfoLevel.Information, "Getting GSM state...", OptionStdPlugin.NAMESPACE_NAME);

                                        // getNetRegState reports Unavailable when the modem lock
                                        // is not obtained within 10 s or the reply is not a
                                        // network object, so a busy modem on this step is treated
                                        // like a lost network.
                                        gsmState = getNetRegState();
                                        if (gsmState == NetworkStateType.Available)
                                        {

                                            // Only the first Available reading after Unavailable
                                            // or Searching does the work below; while GSM stays
                                            // Available this branch does nothing further.
                                            if (gsmStateOld == NetworkStateType.Unavailable || gsmStateOld == NetworkStateType.Searching)
                                            {

                                                //
                                                // The GSM Network state is available, therefore we can deduce some more state information
                                                //
                                                bugHandler.Log(LogInfoLevel.Information, "Running, GSM Network found...", OptionStdPlugin.NAMESPACE_NAME);

                                                // GPRS registration and the operator name are read
                                                // only on this GSM transition. If GPRS is not yet
                                                // Available here, later polls do not read it again
                                                // until GSM has first dropped to Unavailable.
                                                gprsState = getGPRSRegState();
                                                sProvider = getNetworkProvider();
                                                gsmStateOld = gsmState;
                                                if (gprsState == NetworkStateType.Available)
                                                {
                                                    if (gprsStateOld == NetworkStateType.Unavailable ||
                                                        gprsStateOld == NetworkStateType.Searching)
                                                    {
                                                        // The network switched and available events go out
                                                        // only when GPRS has also become available; the
                                                        // cached name is taken from the operator query and
                                                        // the country and network codes are cleared.
                                                        gprsStateOld = gprsState;
                                                        ((Gen25Network)curNetwork).Name = sProvider;
                                                        ((Gen25Network)curNetwork).MNC = "";
                                                        ((Gen25Network)curNetwork).MCC = "";

                                                        // Resetting both the cached and the local signal
                                                        // level to NoSignal means any stronger reading on
                                                        // the next signal step differs and is reported.
                                                        curRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.NoSignal;

                                                        curNetwork.State = NetworkStateType.Available;
                                                        onNetworkSwitched(10803, "Network switched.");//Switched change the state to display
                                                        Thread.Sleep(250);//allow a little time to switch before next signal strength event

                                                        onNetworkStateChanged(10602, "Network available.", curNetwork.State);
                                                    }
                                                }
                                                else if (gprsState == NetworkStateType.Unavailable && gprsStateOld == NetworkStateType.Available)
                                                {
                                                    gprsStateOld = gprsState;
                                                    ((Gen25Network)curNetwork).Name = "";
                                                    ((Gen25Network)curNetwork).MNC = "";
                                                    ((Gen25Network)curNetwork).MCC = "";

                                                    curRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.NoSignal;

                                                    curNetwork.State = NetworkStateType.Unavailable;
                                                    onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
                                                }
                                            }

                                        }
                                        else
                                        {

                                            // Only a drop from Available to Unavailable counts; a
                                            // Searching reading after Available changes nothing,
                                            // so the network stays reported as available. GPRS is
                                            // marked Unavailable too, so the next GSM recovery
                                            // reads GPRS again and announces the network again.
                                            if (gsmState == NetworkStateType.Unavailable && gsmStateOld == NetworkStateType.Available)
                                            {

                                                gsmStateOld = gsmState;
                                                gprsStateOld = NetworkStateType.Unavailable;

                                                ((Gen25Network)curNetwork).Name = "";
                                                ((Gen25Network)curNetwork).MNC = "";
                                                ((Gen25Network)curNetwork).MCC = "";

                                                curRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.NoSignal;

                                                curNetwork.State = NetworkStateType.Unavailable;
                                                onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);

                                            }
                                        }
                                    }
                                }
                                #endregion //GSM&GPRS

                                //******************************************************************
                                // Get the signal strength of the current network
                                //******************************************************************
                                #region rssi
                                if (gsmStateOld == NetworkStateType.Available)
                                {

                                    // Signal readings are taken only while GSM was last seen
                                    // Available. This break, like the ones before the later
                                    // sleeps, leaves only the inner loop, so a stopped poller goes
                                    // back to waiting on shutdownDevice.
                                    if (!continueThread)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(500);

                                    //fire initial state
                                    if (nLoop < 3 || (nLoop % 5 == 0))
                                    {
                                        if (!isCriticalActRunning)
                                        {
                                            // getRssi returns NoSignal when the lock stays busy
                                            // for 10 s, and that value is reported like any real
                                            // change.
                                            newRssi = getRssi();
                                            if (curRssi != newRssi)
                                            {
                                                curRssi = newRssi;
                                                ((Gen25Network)curNetwork).SignalStrength = curRssi;
                                                onSignalStrengthChanged(curRssi);
                                            }
                                        }
                                    }
                                }
                                #endregion //rssi

                                //******************************************************************
                                // Check for new SMS
                                //******************************************************************
                                #region SMS
                                if (!continueThread)
                                {
                                    break;
                                }
                                Thread.Sleep(500);

                                // Messages are checked on every fourth iteration and only while
                                // GSM was last seen Available.
                                if (nLoop % 4 == 0 && gsmStateOld == NetworkStateType.Available)
                                {
                                    if (!isCriticalActRunning)
                                    {
                                        infoArray = null;
                                        // The critical flag is tested again after this call
                                        // because configuring takes time, during which a caller
                                        // may have started an operation.
                                        if (!this.smsConfigured)
                                        {
                                            ConfigureSMS();
                                        }

                                        if (!isCriticalActRunning)
                                        {
                                            // Messages are read only after configuration has
                                            // succeeded and OpenDevice found a SIM. ReadAllSMS
                                            // leaves the critical flag alone, so calling it here
                                            // does not change that flag.
                                            if (smsConfigured && this.simState.getStatus(SIMStateType.Inserted))
                                            {
                                                infoArray = ReadAllSMS(SMSFlag.Received_Unread);

                                                // A null or empty result raises no event; otherwise
                                                // the whole batch goes to SMSArrived subscribers.
                                                if (infoArray != null && infoArray.Length > 0)
                                                {
                                                    onSMSArrived(infoArray);
                                                }
                                            }
                                        }
                                    }
                                }
                                #endregion //SMS
                        

                                //******************************************************************
                                // Terminating sleep expression
                                //******************************************************************
                                if (!continueThread)
                                {
                                    break;
                                }
                                Thread.Sleep(500);
                            }
                            catch (Exception e)
                            {
                                // Logging here keeps the thread alive: a failing modem call costs
                                // one iteration, and the loop continues after the 2 s sleep.
                                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                            }
                        }
                        //
                        // Controller Toggled Off
                        // - or - we might as well set the states
                        //
                        else if (isReady && !enabled)
                        {
                            // Powered off while open: the last-seen states fall to Unavailable and
                            // the signal to NoSignal without raising events, so once power returns
                            // the first Available reading is announced as a new discovery. The
                            // power-off events themselves come from the Enabled setter.
                            if (gsmStateOld == NetworkStateType.Available)
                            {
                                gsmStateOld = NetworkStateType.Unavailable;
                            }
                            if (gprsStateOld == NetworkStateType.Available)
                            {
                                gprsStateOld = NetworkStateType.Unavailable;
                            }
                            if (curRssi != SignalStrengthType.NoSignal)
                            {

                                curRssi = SignalStrengthType.NoSignal;
                            }
                            sProvider = "";

                        }

                        //******************************************************************
                        // Terminating sleep expression
                        //******************************************************************
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only by exceptions outside the per-iteration catch, including the
                // ThreadAbortException raised by CloseDevice's Abort, which the runtime rethrows
                // at the end of this handler. The thread then ends for good, and a later
                // OpenDevice must build a new one.
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }
        #endregion

        #region thread functions
        /// <summary>
        /// Clears continueThread under the lock on this instance, the same lock the synchronized
        /// event accessors and the critical flag updates use. The poller notices the change the
        /// next time it tests the flag.
        /// </summary>
        private void stopThread()
        {
            try
            {
                Monitor.Enter(this);
                continueThread = false;
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Sets continueThread before OpenDevice starts the thread; left false, the new thread
        /// would only cycle through its 5 s outer wait and never poll.
        /// </summary>
        private void startThread()
        {
            try
            {
                Monitor.Enter(this);
                continueThread = true;
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion //end thread functions
        #region state event firing
        /// <summary>
        /// Calls each subscriber synchronously on the calling thread and always tags the event
        /// WirelessWAN. An exception from one handler is logged, and the handlers after it are not
        /// called for that event.
        /// </summary>
        private void onDeviceInitialized(int code, string message)
        {
            try
            {
				if (deviceInitializedEvent != null)
				{
					foreach (StateChangedDelegate del in deviceInitializedEvent.GetInvocationList())
						del.Invoke(NetworkType.WirelessWAN, code, message);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Starts each subscriber separately with BeginInvoke, because BeginInvoke accepts only a
        /// single-target delegate. The call returns without waiting, and exceptions thrown inside
        /// handlers do not reach this method. The network type is read from curNetwork at the time
        /// of the call.
        /// </summary>
        private void onNetworkSwitched(int code, string message)
        {
            try
            {
				if (networkSwitchedEvent != null)
				{
					foreach (StateChangedDelegate del in networkSwitchedEvent.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, code, message, null, null);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Same asynchronous per-subscriber pattern as onNetworkSwitched. newState is passed in
        /// explicitly, so handlers get the state the caller decided on even if curNetwork changes
        /// before they run.
        /// </summary>
        private void onNetworkStateChanged(int code, string message, NetworkStateType newState)
        {
            try
            {
				if (networkStateChangedEvent != null)
				{
					foreach (NetworkStateChangedDelegate del in networkStateChangedEvent.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, code, message, newState, null, null);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Asynchronous per subscriber; its callers are the poller, which calls it only when a
        /// reading changes, and the Enabled setter on power off.
        /// </summary>
        private void onSignalStrengthChanged(SignalStrengthType enNewRssi)
        {
            try
            {
				if (signalStrengthChangedEvent != null)
				{
					foreach (SignalStrengthDelegate del in signalStrengthChangedEvent.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, enNewRssi, null, null);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        private void onRASTrafficOccurred(NetworkType networkType, int sentbytes, int recdbytes)
        {
            try
            {
                if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
                {
                    rasCon.GetConnectionInfo(ref curConInfo.IPAddress);
                }
				
				if (trafficOccurredEvent != null)
				{
					foreach (TrafficOccurredDelegate del in trafficOccurredEvent.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, sentbytes, recdbytes, null, null);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Synchronous like onDeviceInitialized, so OpenDevice waits for every handler to return
        /// before it goes on configuring the modem.
        /// </summary>
        private void onSIMSecurityEventOccurred(int code, string message)
        {
            try
            {
				if (simSecurityEventOccurredEvent != null)
				{
					foreach (StateChangedDelegate del in simSecurityEventOccurredEvent.GetInvocationList())
						del.Invoke(curNetwork.TypeOfNetwork, code, message);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Asynchronous per subscriber; the same array instance is handed to every handler.
        /// </summary>
        private void onSMSArrived(SMSInfo[] messages)
        {
            try
            {
				if (smsArrivedEvent != null)
				{
					foreach (SMSArrivedDelegate del in smsArrivedEvent.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, messages, null, null);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }

        /// <summary>
        /// Called by Connect and Disconnect. Code 10202, the one Connect reports with "Connected.",
        /// sets connected and reads the IP address from the dialer. Any other code clears both.
        /// Codes 10202 and 10207 keep the profile name and profile, and every other code clears
        /// them, so the profile is already stored during Connect's "Authenticating." report.
        /// Subscribers are then called synchronously, so Connect and Disconnect wait for them.
        /// </summary>
        private void onConnectionStateChanged(int code, string message)
        {
            try
            {
                //Let the world know about this device's connection state and network type
                if (code == 10202)
                {
                    connected = true;
                    if( this.rasCon != null )
                    {
                        rasCon.GetConnectionInfo(ref curConInfo.IPAddress);
                    }
                }
                else
                {
                    connected = false;
                    curConInfo.IPAddress = "";
                }

                switch (code)
                {
                    case 10202:
                    case 10207:
                        break;

                    default:
                        profileName = "";
                        this.zmProfile = null;
                        break;
                }

				if (connectionStateChangedEvent != null)
				{
					foreach (StateChangedDelegate del in connectionStateChangedEvent.GetInvocationList())
						del.Invoke(curNetwork.TypeOfNetwork, code, message);
				}
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
        }
        #endregion //state event firing

        #region module specific wrappers

        //
        // These functions are implemented to take into account the unstable nature of the
        // underlying hardware.
        //
        // 1. We guard against exceptions on all sides if the hardware hangs
        // 2. We use a timeout mechanism to abort operations that may not complete
        //
        private void initializeForNetwork()
        {
            // Called only from OpenDevice, before the poller starts. It uses a plain lock with no
            // timeout, so it waits for the modem as long as needed. Each of the three writes has
            // its own try, so one failing command still lets the next run. The lock is held
            // through 7.5 s of pauses in all (0.5, 2 and 5 s).
            lock (modem)//try to acquire 
            {
                try
                {
                    modem.NetworkRegStatus(ATCommandType.Write, true);
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }					
                try
                {
                    modem.GPRSRegStatus(ATCommandType.Write, true);
                    Thread.Sleep(2000);
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }					
                try
                {
                    modem.AttachGPRS(ATCommandType.Write, true);
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }					
            }
        }

        /// <summary>
        /// Reads GSM registration through the modem's NetworkRegStatus query, waiting up to 10 s
        /// for the modem lock; bLocked records whether the lock was taken so the finally releases
        /// only a held lock. The default Unavailable is returned when the lock times out, the call
        /// throws, or the reply is not a Gen3Network.
        /// </summary>
        private NetworkStateType getNetRegState()
        {
            Object val = null;
            NetworkStateType netState = NetworkStateType.Unavailable;
            bool bLocked = false;

            try
            {
                if (Monitor.TryEnter(modem, 10000))
                {
                    bLocked = true;
                    val = modem.NetworkRegStatus(ATCommandType.Read, true);
                    // The 1.5 s pause runs while still holding the lock, so no other thread can
                    // send a command in that window.
                    Thread.Sleep(1500);
                }
                else
                {
                    bugHandler.Log(LogInfoLevel.Information, "Unable to acquire control of modem", OptionStdPlugin.NAMESPACE_NAME);
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(modem);
                }
            }

            if (val != null && val is Gen3Network)
            {
                netState = ((Gen3Network)val).State;
            }

            return netState;
        }

        /// <summary>
        /// Same lock and fallback pattern as getNetRegState, applied to GPRS registration and
        /// without the pause after the read.
        /// </summary>
        private NetworkStateType getGPRSRegState()
        {
            Object val = null;
            NetworkStateType netState = NetworkStateType.Unavailable;
            bool bLocked = false;

            try
            {
                try
                {
                    if (Monitor.TryEnter(modem, 10000))
                    {
                        bLocked = true;
                        val = modem.GPRSRegStatus(ATCommandType.Read, true);
                    }
                    else
                    {
                        bugHandler.Log(LogInfoLevel.Information, "Unable to acquire control of modem.", OptionStdPlugin.NAMESPACE_NAME);
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(modem);
                }
            }

            if (val != null && val is Gen3Network)
            {
                netState = ((Gen3Network)val).State;
            }

            return netState;
        }

        /// <summary>
        /// Reads the current operator through the modem's NetworkOperator query under a 10 s lock
        /// wait. An empty name comes back when the lock times out or the call fails, and the poller
        /// then stores that empty name for the network.
        /// </summary>
        private string getNetworkProvider()
        {
            Object val = null;
            string name = "";
            bool bLocked = false;

            try
            {
                try
                {
                    if (Monitor.TryEnter(modem, 10000))
                    {
                        bLocked = true;
                        val = modem.NetworkOperator(ATCommandType.Read, "");
                    }
                    else
                    {
                        bugHandler.Log(LogInfoLevel.Information, "Unable to acquire control of modem", OptionStdPlugin.NAMESPACE_NAME);
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(modem);
                }
            }

            if (val != null && val is Gen3Network)
            {
                name = ((Gen25Network)val).Name;
            }
            return name;
        }

        /// <summary>
        /// Reads the modem's Rssi property under a 10 s lock wait; NoSignal is returned when the
        /// lock times out or the read throws.
        /// </summary>
        private SignalStrengthType getRssi()
        {
            SignalStrengthType value = SignalStrengthType.NoSignal;
            bool bLocked = false;

            try
            {
                if (Monitor.TryEnter(modem, 10000))
                {
                    bLocked = true;
                    value = modem.Rssi;
                }
                else
                {
                    bugHandler.Log(LogInfoLevel.Information, "Unable to acquire control of modem", OptionStdPlugin.NAMESPACE_NAME);
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(modem);
                }
            }
            return value;
        }

        /// <summary>
        /// Writes the access point and compression options that Connect needs before dialing.
        /// Unlike the other wrappers it lets exceptions propagate, so Connect turns them into a
        /// ConnectionException. If the lock is not obtained within 5 s, nothing is written, no
        /// error is raised, and Connect goes on to dial.
        /// </summary>
        private void setPDPContext(string apn, bool dataCompression, bool headerCompression)
        {
            bool bLocked = false;
            try
            {
                if (Monitor.TryEnter(modem,5000))
                {
                    bLocked = true;
                    modem.PDPContext(ATCommandType.Write, apn, dataCompression, headerCompression);
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(modem);
                }
            }
        }
        #endregion //module specific wrappers

        #region DevicePlugin Methods
        /// <summary>
        /// Backing delegate for DeviceInitialized. The accessors below are marked Synchronized,
        /// which locks this instance, so subscribing contends with the Monitor.Enter(this) blocks
        /// around the critical flag; every event in this class follows the same pattern.
        /// </summary>
        private StateChangedDelegate deviceInitializedEvent;
        /// <summary>
        /// Subscribe to this event to get asynchronous notification of device initialization progress
        /// </summary>
        public override event StateChangedDelegate DeviceInitialized
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { deviceInitializedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { deviceInitializedEvent -= value; }
        }
        /// <summary>
        /// Open the device.
        /// </summary>
        /// <remarks>Once this method has been called you be able to call <see cref="DevicePlugin.IsReady"/>
        /// to determine if the device is ready to be used. Additionally, the sum of
        /// ApproximateInitializationTime reported by the module can be used to estimate
        /// when the device should be ready to use. </remarks>
        /// <returns>true if the device has been opened successfully; false otherwise</returns>
        public override bool OpenDevice()
        {
            // Opening runs in this order: raise the critical flag, rebuild thread, event and
            // dialer if closed, create and open the modem, power it on, read the SIM, configure,
            // register on the network when the SIM allows, record the model, start the poller. Any
            // exception skips the remaining steps, and the finally then leaves isReady and
            // openCalled false so a later call tries again.
            bool retVal = false;
            bool newState = false;
			string imsi = null;
			object val;
			
            try
            {
				// A second call after a successful open returns true without opening the modem
				// again. The flag is cleared by CloseDevice and by a failed open.
				if (openCalled)
				{
					bugHandler.Log(LogInfoLevel.Information, "Device already opened", OptionStdPlugin.NAMESPACE_NAME);
					// The finally below still runs on this early return: it clears the critical
					// flag, keeps isReady and openCalled true and raises 10004 again.
					isReady = newState = true;
					retVal = true;
					return true;
				}
				
                Monitor.Enter(this);
                try
                {
                    // Marks a critical operation, so the poller, if it is still running from an
                    // earlier open, skips modem work while the device is being opened.
                    this.isCriticalActRunning = true;

					this.openCalled = true;//mark that we tried calling open
                }
                finally
                {
                    Monitor.Exit(this);
                }

                //open and initialize modem
                if (!isReady)
                {
                    // CloseDevice released the thread, its event and the dialer, so opening again
                    // creates them anew.
                    if (shutdownDevice.SafeWaitHandle.IsClosed)
                    {
                        shutdownDevice = new ManualResetEvent(false);
                        thrdOption = new Thread(new ThreadStart(runOptionProcesses));
                        thrdOption.IsBackground = true;
                        rasCon = new RASConnection();
                        rasCon.TrafficOccurred += new TrafficOccurredDelegate(onRASTrafficOccurred);
                    }
					// A new modem object is created on every open that reaches this point. The
					// port name gets the \\.\ prefix, the Windows device namespace form.
					modem = new ATBasedModem();
					modem.Open(@"\\.\" + ((PCCardModem)device).Port);
					
					// The inherited enabled flag follows the modem's power state, and power is
					// switched on when it was off, because the poller does modem work only while
					// enabled is true.
					enabled = modem.Power;
					if (!enabled)
						enabled = modem.Power = true;
										
                    // An empty IMSI is taken to mean no SIM: every flag is cleared, which counts
                    // the SIM as neither locked nor needing a PIN, so network setup below still
                    // runs. With an IMSI the flags start clear and are then replaced by the PIN
                    // query result when the modem returns a SIMStateTypes.
                    imsi = modem.IMSI;
                    //SIM not inserted
                    if (imsi == "")
					{
						simState.setStatus(SIMStateType.Inserted, false);
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.RequirePIN, false);
						simState.setStatus(SIMStateType.RequirePIN2, false);
						simState.setStatus(SIMStateType.RequirePUK, false);
					}
                    else
                    {
						simState.setStatus(SIMStateType.Inserted, true);
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.RequirePIN, false);
						simState.setStatus(SIMStateType.RequirePIN2, false);
						simState.setStatus(SIMStateType.RequirePUK, false);

                        val = modem.Pin(ATCommandType.Read, null, null);
                        if (val != null && val is SIMStateTypes)
                        {
                            simState = (SIMStateTypes)val;
                            // A SIM that is locked or needs its PUK is announced synchronously
                            // with 50204 before configuration continues.
                            if (simState.getStatus(SIMStateType.Locked) ||
                                simState.getStatus( SIMStateType.RequirePUK ))
                            {
                                onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");
                            }
                        }

                    }

                    onDeviceInitialized(10006, "Configuring device...");

                    //Use extended error reporting if available
                    try
                    {
                        // Extended error reporting is optional; a modem that rejects it is logged
                        // and opening continues.
                        modem.ExtendedError = true;
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    } 
                    // Selects the SIM phonebook, the same memory named by the phoneBook field. It
                    // has no try of its own, so an exception from it ends the open through the
                    // outer catch.
                    modem.SetPreferredPhonebook("SM");

                    // Network setup runs when the SIM is neither locked nor asking for a PIN, or
                    // is both locked and asking for a PIN. For example, Locked alone skips it,
                    // RequirePIN alone skips it, and Locked with RequirePUK but without RequirePIN
                    // skips it too.
                    if (
                        ( !simState.getStatus(SIMStateType.Locked) && !simState.getStatus(SIMStateType.RequirePIN)) ||
                        (  simState.getStatus(SIMStateType.Locked) &&  simState.getStatus(SIMStateType.RequirePIN) )
                       )
                    {
                        onDeviceInitialized(10007, "Searching for network...");
                        initializeForNetwork();
                    }

                    #region obtain device info
                    // The model is read only when not already cached, and is copied to the
                    // device's Driver field either way.
                    if( strModelId == null || strModelId == string.Empty )
                    {
                        strModelId = modem.ModelID;
                    }

                    device.Driver = strModelId;
                    #endregion //obtain device info

                    //Initialization done
                    bugHandler.Log(LogInfoLevel.Information, "Beginning thread...", OptionStdPlugin.NAMESPACE_NAME);

                    // continueThread must be true before Start. Start throws on a Thread object
                    // that has already been started, which is why a closed device gets a new
                    // thread above.
                    this.startThread();
                    thrdOption.Start();

                    newState = retVal = true;
                }
				else
				{
					// A device that is already ready is reported as opened without touching the
					// modem.
					newState = retVal = true;
				}
            }
            catch (Exception e)
            {
                // Any failure leaves newState false, so the finally marks the device not ready and
                // allows a fresh attempt.
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
			}
			finally
			{
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;

					isReady = newState;
					this.openCalled = newState;
                }
                finally
                {
                    Monitor.Exit(this);
                }

				// 10004 is raised for every call that ends ready, including the early return for
				// an already open device.
				if (isReady)
				{
					bugHandler.Log(LogInfoLevel.Information, "Device opened", OptionStdPlugin.NAMESPACE_NAME);
                    onDeviceInitialized(10004, "Device successfully opened.");
				}
			}

			return retVal;
		}
        
        /// <summary>
        /// Close the device
        /// </summary>		

        public override bool CloseDevice()
        {
            // Tears down in order: hang up, stop the poller, close the shutdown event, dispose the
            // dialer, then close and dispose the modem, so nothing polls or dials a modem that is
            // gone. Errors while stopping the thread are logged and teardown continues. An error
            // in a later step skips the steps after it and the method returns false, though the
            // finally still marks the device closed.
            bool retVal = false;
            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
          
                //shutdown polling thread
                //
                // Order is important. The event being fired should occur last if the device should act offline after the event.
                //
                try
                {
                    // An open data connection is dropped first; Disconnect wraps its own failure
                    // in a ConnectionException, which the catch below logs.
                    if (connected)
                    {
                        Disconnect();
                    }

                    if ((thrdOption.ThreadState & ThreadState.Running) == ThreadState.Running)
                    {
                        this.stopThread();
                    }
                    // The event is set and the thread joined only if it was ever started, since
                    // Join on an unstarted thread throws. Setting the event ends the outer wait,
                    // while stopThread has already told the inner loop to stop at its next check.
                    if ((thrdOption.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted)
                    {
                        //make sure wait exits
                        shutdownDevice.Set();

                        //this makes sure we cleanup any outstanding work before exiting
                        if (!thrdOption.Join(5000))
                        {
                            // Reached when the poller has not finished within 5 s, for example
                            // while it sleeps or waits up to 10 s for the modem lock; it is
                            // aborted and given another 5 s.
                            bugHandler.Log(LogInfoLevel.Information, "Aborting thread...", OptionStdPlugin.NAMESPACE_NAME);
                            thrdOption.Abort();
                            thrdOption.Join(5000);
                        }
                        else
                        {
                            bugHandler.Log(LogInfoLevel.Information, "Thread terminated normally", OptionStdPlugin.NAMESPACE_NAME);
                        }
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }

                if (shutdownDevice != null)
                {
                    // Closing the handle is what OpenDevice later detects through
                    // SafeWaitHandle.IsClosed, and that check makes it rebuild the thread, the
                    // event and the dialer.
                    shutdownDevice.Close();
                }
               
                //shut down ras dialer
                rasCon.TrafficOccurred -= new TrafficOccurredDelegate(onRASTrafficOccurred);
                rasCon.Dispose();
               
                //shut down modem
                modem.Close();
                modem.Dispose();

                retVal = true;
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    // Runs even when teardown failed, so the device is always left marked closed
                    // and a later OpenDevice performs a full open.
                    this.isCriticalActRunning = false;
                    this.openCalled = false;
                    this.isReady = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }
        
        public override bool PauseProcess()
        {
            bool retVal = false;
            try
            {
                retVal = true;
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }

            return retVal;
        }

        public override bool ResumeProcess()
        {
            return false;
        }

        /// <summary>
        /// Force an update to the device fields
        /// </summary>
        public override void RefreshDeviceData()
        {
            // Fills device description fields from the modem. It does nothing while a critical
            // operation runs or the device is not open. Otherwise it waits at most 5 s for the
            // modem lock. If the lock is not obtained, the device fields are still written from
            // whatever was cached earlier, which may be null.
            bool bLocked = false, bCritical = false;
            try
            {
                if (!isCriticalActRunning && isReady)
                {
                    Monitor.Enter(this);
                    try
                    {
                        this.isCriticalActRunning = true;
                        bCritical = true;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }

                    if (device != null)
                    {
                        try
                        {
                            if (Monitor.TryEnter(modem, 5000))
                            {
                                bLocked = true;

                                #region obtain device info
                                // Each identifier is read only while still empty, so after one
                                // successful refresh these values come from the cache rather than
                                // the modem.
                                if (strManufacturer == null || strManufacturer == string.Empty)
                                {
                                    strManufacturer = modem.ManufacturerID;
                                }
                                if (strModelId == null || strModelId == string.Empty)
                                {
                                    strModelId = modem.ModelID;
                                }
                                if (strRevId == null || strRevId == string.Empty)
                                {
                                    strRevId = modem.RevisionNumber;
                                }
                                if (strSerialNo == null || strSerialNo == string.Empty)
                                {
                                    strSerialNo = modem.SerialNumber;
                                }

                                // Blank device names get a fixed default so the device always has
                                // a visible name.
                                if (device.Name.Trim().Length == 0)
                                {
                                    device.Name = "Sony Ericsson";
                                }
                                if (device.DescriptiveName.Trim().Length == 0)
                                {
                                    device.DescriptiveName = "Sony Ericsson";
                                }
                                //
                                // Remember, there are WWAN modules that don't have an IMEI #
                                //
                                if (((PCCardModem)device).IMEINo.Trim().Length == 0)
                                {
                                    ((PCCardModem)device).IMEINo = modem.IMSI;
                                }
                                #endregion //obtain device info
                            }
                        }
                        catch (Exception e)
                        {
                            bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                        }
                        finally
                        {
                            if (bLocked)
                            {
                                Monitor.Exit(modem);
                            }
                        }
                        // These writes happen outside the lock and even when the lock was not
                        // obtained.
                        device.Driver = strModelId;
                        ((PCCardModem)device).Manufacturer = strManufacturer;
                        ((PCCardModem)device).Firmware = strRevId;
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    // Only a call that set the flag clears it.
                    if (bCritical)
                    {
                        this.isCriticalActRunning = false;
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        #endregion //DevicePlugin methods

        #region IConnection Members

        public CurrentConnectionInfo ConnectInfo
        {
            get { return curConInfo; }
        }

        //Device specific using a synchrnous operation
        private StateChangedDelegate connectionStateChangedEvent;
        /// <summary>
        /// Subscribe to this event to be notified when any connection state changes occur
        /// </summary>
        public event StateChangedDelegate ConnectionStateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { connectionStateChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { connectionStateChangedEvent -= value; }
        }

        /// <summary>
        /// Hangs up through the dialer, clears the profile name and reports 10204 synchronously. A
        /// failure is rethrown as ConnectionException 10205 with the original as inner exception,
        /// and the critical flag is cleared in either case.
        /// </summary>
        public bool Disconnect()
        {
            bool retVal = false;
            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                rasCon.Disconnect(true);
                retVal = true;
                profileName = "";
                onConnectionStateChanged(10204, "Disconnected.");
            }
            catch (Exception e)
            {
                throw new ConnectionException(10205, "Cannot disconnect.", e);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Hangs up exactly as Disconnect does, with the same result and exceptions.
        /// </summary>
        public bool AbortConnection()
        {
            return Disconnect();
        }

        /// <summary>
        /// Dials synchronously: the call returns only after the dialer has connected or thrown. The
        /// steps are to check the profile type, store the profile, write the PDP context, record
        /// the profile name, report 10207, dial with device.Name, and report 10202. Every failure,
        /// including the profile check, surfaces as ConnectionException 10203 wrapping the
        /// original. For example, a profile that is not a Gen25NetworkProfile gives 10203 with an
        /// inner ZMException 10206.
        /// </summary>
        public bool Connect(Profile profile)
        {
            bool retVal = false;
            Gen25NetworkProfile profPacket = null;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                if( !(profile is Gen25NetworkProfile) )
                {
                    throw new ZMException(10206, "Incompatible profile.");
                }

                // The profile is stored before dialing. If dialing then fails, zmProfile and
                // profileName stay set, since only onConnectionStateChanged clears them and it is
                // not called on failure.
                zmProfile = profile;
                profPacket = (Gen25NetworkProfile)profile;

                //set PDP context
                setPDPContext(profPacket.NetworkInformation.APN, 
                    profPacket.NetworkInformation.DataCompression, profPacket.NetworkInformation.HeaderCompression);

                //remember profile name
                profileName = profPacket.Name;

                //connect
                onConnectionStateChanged(10207, "Authenticating.");

                rasCon.ConnectSync(device.Name,
                    profPacket.DialupInformation,
                    profPacket.UserCredentials);

                retVal = true;
                onConnectionStateChanged(10202, "Connected.");
            }
            catch (Exception e)
            {
                throw new ConnectionException(10203, "Cannot connect.", e);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
			return retVal;
		}
		#endregion //IConnection Members

        #region INetworkSelection Members

        /// <summary>
        /// Asks the modem for the operator list with the standard AT+COPS=? query and parses the
        /// reply into networks. The modem lock is held and the critical flag raised for the whole
        /// scan, so the poller skips its modem steps meanwhile. Null is returned when the lock is
        /// not obtained within 5 s or the reply cannot be parsed at all.
        /// </summary>
        public Network[] ScanForNetworks()
        {
            Network[] available = null;
            bool bLocked = false;
            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        // Parsing errors are caught below, and whatever entries were filled before
                        // the error are still returned.
                        string strValue = modem.Write("AT+COPS=?", 60000);
						strValue = strValue.Replace("+COPS: ", "");
                        // Everything after the network list (starting at ",,") is dropped
                        int nLastCommaPos = strValue.IndexOf(",,");
						strValue = strValue.Substring(0, nLastCommaPos + 1);  // add 1 to characters to account for last ","
						
						// Example: for the reply +COPS:
						// (2,"A","A","12345"),(1,"B","B","67890"),,(0,1),(0,2), the prefix is
						// removed and the tail from ",," is cut, leaving
						// (2,"A","A","12345"),(1,"B","B","67890"), and after the opening brackets
						// go, splitting on ")," yields 2,"A","A","12345" then 1,"B","B","67890"
						// and a final empty piece.
						string[] arStrSplit = System.Text.RegularExpressions.Regex.Split(strValue.Replace("(",""), @"\),");
						if (arStrSplit.Length > 0)
						{
							// The array is sized from the piece count before blank pieces are
							// skipped, so in the example it has three slots and the last one stays
							// null; callers must allow for null entries at the end.
							available = new Gen3Network[arStrSplit.Length];
							int index = 0;
							string cleanVal;

							string[] arData;
														
							for (int i = 0; i < arStrSplit.Length; i++)
							{
								if (arStrSplit[i] != null && arStrSplit[i].Trim() != String.Empty)
								{
									arData = System.Text.RegularExpressions.Regex.Split(arStrSplit[i].Replace("+COPS: ", ""), ",");
									if (arData.Length > 0)
									{
										available[index] = new Gen3Network();

										cleanVal = arData[0].Replace("(","");
										// The first field is the operator status: 0 becomes
										// Searching, 1 and 2 Available, 3 Forbidden, and any other
										// value leaves the state a new network starts with.
										if (cleanVal == "0")
											available[index].State = NetworkStateType.Searching;
										else if (cleanVal == "1")
											available[index].State = NetworkStateType.Available;
										else if (cleanVal == "2")
											available[index].State = NetworkStateType.Available;
										else if (cleanVal == "3")
											available[index].State = NetworkStateType.Forbidden;

										if (arData.Length > 1)
										{
											((Gen25Network)available[index]).Name = System.Text.RegularExpressions.Regex.Replace(arData[1], "\"", "");
											// The fourth field is the numeric operator code: its
											// first three characters become MCC and the next two
											// MNC, so "12345" gives MCC 123 and MNC 45. Characters
											// after the fifth are not kept, and a code shorter
											// than five characters throws, ending the parse with
											// the entries filled so far.
											if (arData.Length > 3)
											{
												cleanVal = System.Text.RegularExpressions.Regex.Replace(arData[3], "\"", "");

												((Gen25Network)available[index]).MCC = cleanVal.Substring(0,3);
												((Gen25Network)available[index]).MNC = cleanVal.Substring(3,2);
											}
										}
										index++;
									}
								}
							}
						}
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            return available;
        }

        private StateChangedDelegate networkSelectedEvent;
        public event StateChangedDelegate NetworkSelected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { networkSelectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { networkSelectedEvent -= value; }
        }

        /// <summary>
        /// Returns the same object the poller and SelectNetwork update in place, so its fields can
        /// change after a caller has obtained it.
        /// </summary>
        public Network Selected
        {
            get { return curNetwork; }
        }

        public NetworkSelectionMode ModeOfSelection
        {
            get
            {
                return curNetSelMode;
            }
            // Assignments are ignored; only SelectNetwork changes the selection mode.
            set
            {
                //do nothing here
            }
        }

        /// <summary>
        /// Registers manually on the named operator. Only Gen25Network arguments are acted on, and
        /// anything else returns false. On an OK reply the cached network takes the new name and
        /// codes, is marked Available with StrongMax signal, the mode becomes Manual and 10602 is
        /// raised. Otherwise nothing cached changes and false is returned.
        /// </summary>
        public bool SelectNetwork(Network newNetwork)
        {
            bool retVal = false;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                if (newNetwork is Gen25Network)
                {
                    try
                    {
                        if (Monitor.TryEnter(modem,5000))
                        {
                            bLocked = true;

                            //manual selection
                            string opName = (((Gen25Network)newNetwork).Name ?? "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
                            // Quotes and line breaks were stripped from the name so it cannot
                            // close the quoted argument or end the command early; a null name is
                            // sent as an empty one.
                            string val = modem.Write("AT+COPS=1,0,\"" + opName + "\"", 20000);
                            // A reply with echo or blank lines before OK is cut to start at OK and
                            // trimmed, so "\r\nOK\r\n" becomes "OK". A reply without OK makes
                            // IndexOf return -1 and Substring throw, which is logged and leaves
                            // the result false.
                            if (!val.StartsWith("OK"))
                            {
                                val = val.Substring(val.IndexOf("OK")).Trim();
                            }

                            if (val == "OK")
                            {
                                retVal = true;

                                curNetSelMode = NetworkSelectionMode.Manual;
                                ((Gen25Network)curNetwork).MNC = ((Gen25Network)newNetwork).MNC;
                                ((Gen25Network)curNetwork).MCC= ((Gen25Network)newNetwork).MCC;
                                ((Gen25Network)curNetwork).Name = ((Gen25Network)newNetwork).Name;
                                curNetwork.State = NetworkStateType.Available;
                                ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.StrongMax;

                                onNetworkStateChanged(10602, "Network available.", this.curNetwork.State);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }
                }
				
				
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }
        #endregion //INetworkSelection Methods

        #region IRadio Members
        /// <summary>
        /// Raised from onRASTrafficOccurred for each traffic report the dialer makes.
        /// </summary>
        private TrafficOccurredDelegate trafficOccurredEvent;

        public event TrafficOccurredDelegate TrafficOccurred
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { trafficOccurredEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { trafficOccurredEvent -= value; }
        }

        #endregion //IRadio Members

        #region IWirelessNetworkState Members

        #region INetworkState Members
        /// <summary>
        /// Raised through onNetworkStateChanged by the poller, SelectNetwork and the Enabled
        /// setter.
        /// </summary>
        private NetworkStateChangedDelegate networkStateChangedEvent;
        /// <summary>
        /// Reads the cached network state kept up to date by the poller; the setter throws
        /// ZMException 10601.
        /// </summary>
        public NetworkStateType ActiveState
        {
            get
            {
                return this.curNetwork.State;
            }
            set
            {
                throw new ZMException(10601, "Not implemented.");
            }
        }

        public event NetworkStateChangedDelegate NetworkStateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { networkStateChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { networkStateChangedEvent -= value; }
        }
        #endregion //INetworkState Members

        /// <summary>
        /// The getter returns the inherited enabled flag that the poller checks before doing modem
        /// work.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            // Writes modem power under a 5 s lock wait and updates enabled only if that write ran.
            // The whole setter runs with the critical flag raised, so the poller stays off the
            // modem through its pauses: about 2.5 s when powering off and about 9 s when powering
            // on.
            set 
			{
                bool bLocked = false;

                try
                {
                    Monitor.Enter(this);
                    try
                    {
                        this.isCriticalActRunning = true;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }

					try
					{
                        if (Monitor.TryEnter(modem,5000))
                        {
                            bLocked = true;

                            modem.Power = value;
                            enabled = value;						
                        }
					}
					catch(Exception e)
					{
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
					}
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }
					
					// The power-off events are raised whatever happened to the write above: after
					// 2 s the network is marked Unavailable, NoSignal is reported, and 500 ms
					// later 10603 follows. The poller raises nothing for power off and only resets
					// its own transition state.
					if (value == false)
					{
						//give the network time to shutdown
						System.Threading.Thread.Sleep(2000);
						
						curNetwork.State = NetworkStateType.Unavailable;
						onSignalStrengthChanged( SignalStrengthType.NoSignal );
						System.Threading.Thread.Sleep(500);
						onNetworkStateChanged(10603, "Network unavailable due to power off.", curNetwork.State);
					}
					else if (value == true)
					{
						// bLocked is reset because the first lock has already been released. A
						// second lock wait is made to send AT+COPS=0,0, the standard automatic
						// operator selection, 2 s after power-on. When that lock was taken, it is
						// held through the 7 s pause that follows.
						bLocked = false;
						try
						{
							System.Threading.Thread.Sleep(2000);
                            if (Monitor.TryEnter(modem,5000))
                            {
                                bLocked = true;

                                //cause our driver to search
                                modem.Write("AT+COPS=0,0", 4000);
                            }
							System.Threading.Thread.Sleep(7000);//give a little time to stabilize
						}
						catch(Exception e)
						{
                            bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
						}
                        finally
                        {
                            if (bLocked)
                            {
                                Monitor.Exit(modem);
                            }
                        }
					}
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
				{
                    Monitor.Enter(this);
                    try
                    {
                        this.isCriticalActRunning = false;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
				}
			}
		}

        #endregion //IWirelessNetworkState Members

        #region ISIM Members

        /// <summary>
        /// The getter returns the live flag object. The setter replaces it without contacting the
        /// modem, so later flag changes by the credential methods act on the assigned object.
        /// </summary>
        public SIMStateTypes SIMStatus
        {
            get
            {
                return simState;
            }
            set
            {
                simState = value;
            }
        }

        /// <summary>
        /// Raised only from OpenDevice, when the SIM is found locked or needing its PUK.
        /// </summary>
        private StateChangedDelegate simSecurityEventOccurredEvent;
        public event StateChangedDelegate SIMSecurityEventOccurred
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { simSecurityEventOccurredEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { simSecurityEventOccurredEvent -= value; }
        }

        /// <summary>
        /// Turns the SIM PIN lock on or off with the given PIN. Success means only that SetSIMLock
        /// returned without throwing after a lock wait of at most 5 s.
        /// </summary>
        public bool EnableCredentials(bool enabled, string pinValue)
        {
            bool retVal = false;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    //SIM->ME security activation (pin1, pin2)
                    if (Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        modem.SetSIMLock(pinValue, enabled);
                        retVal = true;
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }

                // After success, enabling marks the SIM Locked and RequirePIN and disabling clears
                // every flag; when the call did not succeed all four flags are cleared as well.
                if (retVal)
                {
                    if (enabled)
                    {
                        simState.setStatus(SIMStateType.Locked, true);
                        simState.setStatus(SIMStateType.RequirePIN, true);
                        simState.setStatus(SIMStateType.RequirePUK, false);
                        simState.setStatus(SIMStateType.RequirePIN2, false);
                    }
                    else
                    {
                        simState.setStatus(SIMStateType.Locked, false);
                        simState.setStatus(SIMStateType.RequirePIN, false);
                        simState.setStatus(SIMStateType.RequirePUK, false);
                        simState.setStatus(SIMStateType.RequirePIN2, false);
                    }
                }
                else
				{
					simState.setStatus(SIMStateType.Locked, false);
					simState.setStatus(SIMStateType.RequirePIN, false);
                    simState.setStatus(SIMStateType.RequirePUK, false);
                    simState.setStatus(SIMStateType.RequirePIN2, false);
                }

            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Picks the command from the cached flags: with RequirePUK set it sends the PUK and the
        /// new PIN, otherwise with Locked set it sends the PIN alone. With neither flag set nothing
        /// is sent, and false is returned with the flags unchanged.
        /// </summary>
        public bool EnterCredentials(string currentPINPUK, string newPIN)
        {
            bool retVal = false;
            bool bLocked = false;

            Object tempResp;//assignment delayed

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                tempResp = null;

                // RequirePUK is tested before Locked, so a SIM with both flags is sent the PUK
                // form.
                if (simState.getStatus(SIMStateType.RequirePUK))
                {
                    // the retry limit has been reached, so this means the user must enter the PUK and PIN now.
                    try
                    {
                        //SIM->ME security activation (pin1, pin2)
                        if (Monitor.TryEnter(modem,5000))
                        {
                            bLocked = true;

                            tempResp = modem.Pin(ATCommandType.Write, currentPINPUK, newPIN);
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }
                    //
                    // NOTE: PIN is enabled only on value return
                    //
                }
                //case SIMStateType.Locked:
                else if (simState.getStatus(SIMStateType.Locked))
                {
                    //provided PIN (pin1)
                    try
                    {
                        //SIM->ME security activation (pin1, pin2)
                        if (Monitor.TryEnter(modem,5000))
                        {
                            bLocked = true;

                            tempResp = modem.Pin(ATCommandType.Write, currentPINPUK, null);
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }
                }

                //
                // Only switch states the operation succeeded.
                //
                if (tempResp != null)
                {
                    // A reply containing OK anywhere counts as success and clears all four flags;
                    // any other reply keeps the SIM Locked and clears the rest. A lock timeout or
                    // exception leaves tempResp null, so the flags stay as they were.
                    if (tempResp.ToString().IndexOf("OK") >= 0)
                    {
                        retVal = true;
                        simState.setStatus(SIMStateType.Locked, false);
                        simState.setStatus(SIMStateType.RequirePIN, false);
                        simState.setStatus(SIMStateType.RequirePUK, false);
                        simState.setStatus(SIMStateType.RequirePIN2, false);
                    }
                    else
                    {
                        simState.setStatus(SIMStateType.Locked, true);
                        simState.setStatus(SIMStateType.RequirePIN, false);
                        simState.setStatus(SIMStateType.RequirePUK, false);
                        simState.setStatus(SIMStateType.RequirePIN2, false);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when ChangePIN returned without throwing after a lock wait of at most 5 s;
        /// the modem's answer itself is not inspected.
        /// </summary>
        public bool ChangeCredentials(string currentPIN, string newPIN)
        {
            bool retVal = false;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        //SIM->ME security activation (pin1, pin2)
                        modem.ChangePIN(currentPIN, newPIN);

                        //
                        // NOTE: currentState does not change when we change our credentials
                        //
                        retVal = true;
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        #endregion //ISIM Members

        #region ISignalStrength Members

        /// <summary>
        /// Raised through onSignalStrengthChanged by the poller and by the Enabled setter on power
        /// off.
        /// </summary>
        private SignalStrengthDelegate signalStrengthChangedEvent;
        public event SignalStrengthDelegate SignalStrengthChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { signalStrengthChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { signalStrengthChangedEvent -= value; }
        }
        #endregion //ISignalStrength Members

        #region ISwitchableNetwork Members

        public bool SwitchNetwork(NetworkType newNetworkType)
        {
            throw new ZMException( 10801,
                                    "Not implemented.");
        }

        /// <summary>
        /// The active network type
        /// </summary>
        public NetworkType ActiveType
        {
            // Fixed at WirelessWAN, the same type onDeviceInitialized tags its events with.
            get
            {
                return NetworkType.WirelessWAN;
            }
        }

        /// <summary>
        /// Raised only by the poller, on the poll where GSM and GPRS have both just become
        /// available.
        /// </summary>
        private StateChangedDelegate networkSwitchedEvent;
        /// <summary>
        /// Subscribe to this event if you need to be notified when the network switches
        /// </summary>
        public event StateChangedDelegate NetworkSwitched
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { networkSwitchedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { networkSwitchedEvent -= value; }
        }

        #endregion //ISwitchableNetwork Members

        #region ISMS Members
        public bool DeleteSMS(int index)
        {
            throw new ZMException(50401, "Delete SMS not implemented.");
        }

        public SMSSettings Settings
        {
            get 
            {
                // Reading the settings first tries to configure SMS, so a read can wait on the
                // modem. If configuration fails, the returned object holds an empty service centre
                // number.
                if (!smsConfigured)
                {
                    ConfigureSMS();
                }
                return smsConfig;
            }
            set 
            {
                bool bLocked = false;

                try
                {
                    Monitor.Enter(this);
                    try
                    {
                        this.isCriticalActRunning = true;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }

                    try
                    {
                        if (Monitor.TryEnter(modem,5000))
                        {
                            bLocked = true;

                            // The service centre number is written first. If a later write throws,
                            // the modem keeps the new number but smsConfig is not replaced.
                            modem.ServiceCentreNo = value.ServiceCentreNo;

                            // The first settings argument depends only on RequestSMSDelivery, 0x11
                            // without and 0x31 with. The last depends only on the message class:
                            // Class0 to Class3 give 0xF0 to 0xF3, and any other class gets 0xF2,
                            // the same as Class2. The validity period and a fixed 0x00 fill the
                            // middle.
                            if (!value.RequestSMSDelivery)
                            {
                                switch (value.MessageClass)
                                {
                                    case MessageClass.Class0: 
                                        modem.SetSMSTextModeSettings(0x11, value.ValidityPeriod, 0x00, 0xF0);
                                        break;
                                    case MessageClass.Class1:
                                        modem.SetSMSTextModeSettings(0x11, value.ValidityPeriod, 0x00, 0xF1);
                                        break;
                                    case MessageClass.Class2:
                                        modem.SetSMSTextModeSettings(0x11, value.ValidityPeriod, 0x00, 0xF2);
                                        break;
                                    case MessageClass.Class3:
                                        modem.SetSMSTextModeSettings(0x11, value.ValidityPeriod, 0x00, 0xF3);
                                        break;
                                    default:
                                        modem.SetSMSTextModeSettings(0x11, value.ValidityPeriod, 0x00, 0xF2);
                                        break;
                                }
                            }
                            else
                            {
                                switch (value.MessageClass)
                                {
                                    case MessageClass.Class0:
                                        modem.SetSMSTextModeSettings(0x31, value.ValidityPeriod, 0x00, 0xF0);
                                        break;
                                    case MessageClass.Class1:
                                        modem.SetSMSTextModeSettings(0x31, value.ValidityPeriod, 0x00, 0xF1);
                                        break;
                                    case MessageClass.Class2:
                                        modem.SetSMSTextModeSettings(0x31, value.ValidityPeriod, 0x00, 0xF2);
                                        break;
                                    case MessageClass.Class3:
                                        modem.SetSMSTextModeSettings(0x31, value.ValidityPeriod, 0x00, 0xF3);
                                        break;
                                    default:
                                        modem.SetSMSTextModeSettings(0x31, value.ValidityPeriod, 0x00, 0xF2);
                                        break;
                                }
                            }

                            // The cache changes only after every modem write has run; a lock
                            // timeout leaves both the modem and the cache untouched.
                            smsConfig = value;
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    Monitor.Enter(this);
                    try
                    {
                        this.isCriticalActRunning = false;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        public bool DeleteAllSMS(int index, SMSFlag flagValue)
        {
            throw new ZMException(50401, "Delete all SMS not implemented.");
        }

        /// <summary>
        /// Configure SMS settings, Set SMS configuration, Execute before calling other SMS methods.
        /// </summary>
        /// <returns>true if the SMS settings were configured</returns>
        public bool ConfigureSMS()
        {
            // Reads the modem's service centre number, sets IsPDU to false and picks the SIM as
            // message store, all under the modem lock. Once it succeeds, later calls skip the work
            // and return false, since retVal is set only on the configuring pass.
            bool retVal = false;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                //configure once
                if (!smsConfigured)
                {
                    //
                    // NOTE: The structure will already be allocated at this point, with defaults stored in it
                    //       if no user settings are applied.
                    //
                    try
                    {
                        // TryEnter without a timeout does not wait: if another thread holds the
                        // modem, the attempt fails at once, stores the ERROR marker and is retried
                        // by the next caller, such as the poller on its next fourth iteration.
                        if (Monitor.TryEnter(modem))
                        {
                            bLocked = true;

                            smsConfig.ServiceCentreNo = modem.ServiceCentreNo;
                            modem.IsPDU = false;
                            modem.SetPreferredStore("SM");			
                        }
                        else
                        {
                            smsConfig.ServiceCentreNo = "ERROR";			
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        if (bLocked)
                        {
                            Monitor.Exit(modem);
                        }
                    }

                    // A number containing ERROR, the marker stored above when the lock was busy,
                    // or containing CSCA counts as a failure: the number is blanked and
                    // smsConfigured stays false.
                    if (smsConfig.ServiceCentreNo.IndexOf("ERROR") >= 0 ||
                        smsConfig.ServiceCentreNo.IndexOf("CSCA") >= 0)
                    {
                        smsConfig.ServiceCentreNo = "";
                        retVal = smsConfigured = false;
                    }
                    else
                    {
                        retVal = smsConfigured = true;
                    }
                }

            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        public SMSInfo ReadSMS(int index)
        {
            throw new ZMException(50401, "Delete all SMS not implemented.");
        }

        /// <summary>
        /// Send an SMS to a recipient
        /// </summary>
        /// <param name="newMessage"></param>
        /// <returns>Returns the sent SMS Index. Return 0 if not successful.</returns>
        public int SendSMS(SMSInfo newMessage)
        {
            // Sends in text mode, configuring SMS first if needed. Returns the modem's result, or
            // 0 when configuration failed, the 5 s lock wait timed out or the send threw.
            int retVal = 0;

            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                if (!smsConfigured)
                {
                    ConfigureSMS();
                }

                try
                {
                    if (smsConfigured && Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        // The type of address is 145 for numbers typed as international and 129
                        // for every other kind of number.
                        if (newMessage.TypeOfAddress_Of_Phone.TypeOfNumber == TypOfNum.InternationalNumber)
						{
                            retVal = modem.SendMessage(newMessage.PhoneNo, "145", newMessage.Message);
                        }
                        else
                        {
                            retVal = modem.SendMessage(newMessage.PhoneNo, "129", newMessage.Message);
                        }
                    }
                    else
                    {
                        retVal = 0;
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method is reserved for future use.
        /// </summary>
        public int SendSMS(string newSMS)
        {
            throw new ZMException(50401, "Delete all SMS not implemented.");
        }

        /// <summary>
        /// Reads messages from the modem under a 5 s lock wait and returns null on timeout or
        /// error. It does not touch the critical flag, which lets the poller call it between its
        /// own checks of that flag.
        /// </summary>
        public SMSInfo[] ReadAllSMS(SMSFlag flagValue)
        {
            SMSInfo[] smsReceived = null;
            bool bLocked = false;


            try
            {
                try
                {
                    if (Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        smsReceived = modem.ReadAllSMS(false, true, false);
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
    
            return smsReceived;
        }

        /// <summary>
        /// Indicates whether PDU mode is supported
        /// </summary>
        public bool SupportsPDU
        {
            // Matches ConfigureSMS, which sets IsPDU to false on the modem.
            get
            {
                return false;
            }
        }

        private SMSArrivedDelegate smsArrivedEvent;

        public event SMSArrivedDelegate SMSArrived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { smsArrivedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { smsArrivedEvent -= value; }
        }

        #endregion //ISMS Members

        #region IPhonebook Members

        /// <summary>
        /// Returns the modem's answer to selecting the memory, or false when the 5 s lock wait
        /// times out or the call throws.
        /// </summary>
        public bool SetActiveMemory(string memory)
        {
            bool retVal = false;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem,5000))
                    {
                        bLocked = true;

                        //select SIM phonebook in region
                        retVal = modem.SetPreferredPhonebook(memory);
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Asks the modem for the size of the phoneBook memory. maxIndex and maxRecordLength stay 0
        /// when the lock is not obtained, and the name passed on is always empty.
        /// </summary>
        public PhonebookMemory GetMemorySettings()
        {
            PhonebookMemory retVal = null;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }


                //get the memory information
                string name = "";
                int maxIndex=0, maxRecordLength = 0;

                bool bLocked = false;

                try
                {
                    if (Monitor.TryEnter(modem, 5000))
                    {
                        bLocked = true;

                        modem.GetPreferredPhonebook(phoneBook, ref maxIndex, ref maxRecordLength);
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }

                // A PhonebookMemory is built even when the modem was not queried, in which case it
                // reports zero locations.
                retVal = new PhonebookMemory(name, maxIndex, maxRecordLength);
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            // Only the first result is kept, including an all-zero one from a lock timeout, and
            // GetEntries relies on it from then on.
            if (pbookSummary == null)
            {
                pbookSummary = retVal;
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when WriteEntry returned without throwing after a lock wait of at most 5 s.
        /// </summary>
        public bool SaveEntry(PhonebookEntry newEntry)
        {
            bool bLocked = false, retVal = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem, 5000))
                    {
                        bLocked = true;

                        modem.WriteEntry(newEntry);
                        retVal = true;
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }

        public bool DeleteEntry(int index)
        {
            return true;
        }

        /// <summary>
        /// Reads entries up to the cached TotalLocations and returns null on lock timeout, error or
        /// a missing summary.
        /// </summary>
        public PhonebookCollection GetEntries()
        {
            PhonebookCollection retVal = null;
            bool bLocked = false;

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem, 5000))
                    {
                        bLocked = true;

                        // GetMemorySettings takes the modem lock again while this method holds it;
                        // Monitor locks are reentrant on one thread, so that nested wait succeeds
                        // at once.
                        if (pbookSummary == null)
                        {
                            GetMemorySettings();
                        }

                        if (pbookSummary != null)
                        {
                            retVal = modem.ReadEntries(pbookSummary.TotalLocations);
                        }
                        else
                        {
                            bugHandler.Log(LogInfoLevel.Information, "Unable to retrieve memory settings", OptionStdPlugin.NAMESPACE_NAME);
                        }
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return retVal;
        }
        #endregion //IPhonebook Members

        #region IBandSelection Members

        /// <summary>
        /// Built once: the first read asks for the current band with AT_OSBM?, and later reads
        /// return the cached list without contacting the modem. The lock is waited on for at most 5
        /// s, and on a timeout the reply stays empty.
        /// </summary>
        public BandsCollection SupportedBands
        {
            get 
            { 
                string config;
                int band = 4;
                bool bLocked = false;

                config = "";
                if (bands == null)
                {
                    try
                    {
                        Monitor.Enter(this);
                        try
                        {
                            this.isCriticalActRunning = true;
                        }
                        finally
                        {
                            Monitor.Exit(this);
                        }

                        try
                        {
                            if (Monitor.TryEnter(modem, 5000))
                            {
                                bLocked = true;

                                config = modem.Write("AT_OSBM?");
                            }
                        }
                        catch (Exception e)
                        {
                            bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                        }
                        finally
                        {
                            if (bLocked)
                            {
                                Monitor.Exit(modem);
                            }
                        }

                        Thread.Sleep(1000);
						
                        // The last character of the reply is taken as the band number; 4 is kept
                        // when the trimmed reply is one character or less or that character does
                        // not parse. For example, a reply whose last character is 3 selects PCS.
                        if (config.Trim().Length > 1)
                        {
                            config = config.Substring(config.Length - 1, 1);
							try {
                                band = Int32.Parse(config);
                            } catch (Exception) {
								//keep the default band
							}
                        }
                    }
                    catch (Exception e)
                    {
                        bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                    }
                    finally
                    {
                        Monitor.Enter(this);
                        try
                        {
                            this.isCriticalActRunning = false;
                        }
                        finally
                        {
                            Monitor.Exit(this);
                        }
                    }

                    //save for future use
                    bands = new BandsCollection();
                    // Five fixed bands numbered 1 to 5 are cached, with only the one matching the
                    // parsed number marked Selected; a number outside 1 to 5 leaves none selected.
                    bands.Add(new Band("EGSM", 1, (band == 1)));
                    bands.Add(new Band("DCS", 2, (band == 2)));
                    bands.Add(new Band("PCS", 3, (band == 3)));
                    bands.Add(new Band("EGSM/PCS GSM900-DCS1800", 4, (band == 4)));
                    bands.Add(new Band("EGSM/PCS GSM900-PCS1800", 5, (band == 5)));
                }

                return bands; 
            }
        }
        
        /// <summary>
        /// Loops over SupportedBands so that the first read loads the list, then returns the first
        /// band marked Selected, or an empty placeholder with value 0 when none is.
        /// </summary>
        public Band ActiveBand
        {
            get
            {
                Band band  = new Band("", 0, false);//not supported by default
                for (int i=0;i<SupportedBands.Count;i++)
                {
                    if (bands[i].Selected)
                    {
                        band = bands[i];
                        break;
                    }
                }

                return band;
            }
        }

        /// <summary>
        /// Writes AT_OSBM= followed by the band's Value, waiting at most 5 s for the modem lock.
        /// The critical flag stays raised until the method returns, so the poller stays off the
        /// modem meanwhile.
        /// </summary>
        public bool SelectBand(Band newBand)
        {
            bool retVal = false;
            bool bLocked = false;
            string result = "";

            try
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }

                try
                {
                    if (Monitor.TryEnter(modem, 5000))
                    {
                        bLocked = true;

                        result = modem.Write("AT_OSBM=" + newBand.Value.ToString());
                    }
                }
                catch (Exception e)
                {
                    bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
                }
                finally
                {
                    if (bLocked)
                    {
                        Monitor.Exit(modem);
                    }
                }
				
                // A reply longer than one character that contains OK counts as success; an empty
                // reply, left by a lock timeout, does not.
                if (result.Trim().Length > 1 && result.IndexOf("OK") >= 0)
                {
                    retVal = true;
                }

                if (retVal)
                {
                    for (int i=0;i<bands.Count;i++)
                    {
                        if (bands[i].Value == newBand.Value)
                        {
                            retVal = true;
                            bands[i].Selected = true;
                        }
                        else
                        {
                            bands[i].Selected = false;
                        }
                    }
					
					// On success every cached band is marked Selected exactly when its Value
					// matches the new one, and the method then pauses 2.5 s before returning.
					Thread.Sleep(2500);
                }



            }
            catch (Exception e)
            {
                bugHandler.Log(e, OptionStdPlugin.NAMESPACE_NAME);
            }
            finally
            {
                Monitor.Enter(this);
                try
                {
                    this.isCriticalActRunning = false;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            return retVal;

        }

        #endregion //IBandSelection Members
    }
}
