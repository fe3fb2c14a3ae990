using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using CrossCOM.Utilities;
using FocusLynx;
using FocusLynx.DataTypes;
using Newtonsoft.Json;
using Jalrobex.FocusLynx;
using Jalrobex.FocusLynx.Hub.HubDataTypes;
using Jalrobex.Interfaces;
using static Jalrobex.FocusLynx.Logging;
using Timer = System.Timers.Timer;

/// <summary>
/// Implementation of the TorriTor API
/// This version utilizes an explicit Connect() method be called before communication.
/// </summary>
namespace TorriTor
{
    /// <summary>
    /// Main dll interface. Acts as a layer of extraction between the API connected to the software and the physical connection to a focuser.
    /// </summary>
    public class FocusLynxHubV3 : IDeviceHub
    {
        /// <summary>
        /// Profile name for ConnectionMethod (serial via USB or ethernet)
        /// </summary>
        private const string pConnMeth = "ConnectionMethod";

        /// <summary>
        /// Profile name for hub COM port name
        /// </summary>
        private const string pCOMPortName = "COM Port Name";

        /// <summary>
        /// Profile name for IPAddress of focuser hub when connected via TCP/IP
        /// </summary>
        private const string pIPAddress = "IP Address";

        /// <summary>
        /// TCP/IP port for the hub
        /// </summary>
        private const string pWiredEthPort = "9760";

        /// <summary>
        /// TCP/IP port of hub's built-in WiFi module
        /// </summary>
        private const string pWiFiEthPort = "9761";

        /// <summary>
        /// Profile name for controller ID
        /// </summary>
        private const string pControllerID = "ControllerID";

        /// <summary>
        /// Represents a fictional device type that does not proffer up identification or previously was not detected.
        /// This is used in case a device was previously connected and the connection was lost, the back end can check to see if the device hasn't changed over time.
        /// </summary>
        internal const string NoDeviceType = "ZZ";

        private volatile int timeoutCounter;
        internal HubCommunicatorAsync focuserCommunicator;
        private ConnectionMethods connectionMethod;

        #region Events and Event handling

        internal const int CMD_RESPONSE_TIMEOUT = 2000;

        //These two properties and this method are here because the WiFi scan process does not
        //work very well using the optimization of sending a command and waiting with two ManualResetEvents.
        //There appears to be a bit of a timing issue (either firmware or FTDI driver(?)).

        private bool Connecting { get; set; }

        /// <summary>
        /// Handles timeout for async WiFi scan results
        /// </summary>
        /// <param name="source">The event sender object</param>
        /// <param name="e">The event arguments</param>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            //Add a 5 second timeout when scanning
            if (ScanStartTime.AddSeconds(5) < DateTime.Now)
            {
                // On the first tick after the 5-second window, the machine is forced into Started
                // and the buffer is advanced once. The flag is cleared before the advance waits
                // for its reply, so ticks during that wait go straight to LoadNextResult and never
                // advance again. ScanStartTime is not reset, so the window check stays satisfied.
                if (WiFiScanInProgress)
                {
                    //If there's an issue with the original scan (like the ESP transitioned to client mode before we could scan, abort on the initial scan)
                    //This should at least speed up the recovery to idle.
                    WiFiScanInProgress = false;
                    loadstate = NetworkLoadStates.Started;
                    AdvanceNetworkBuffer();
                }
                else
                {
                    LoadNextResult();
                }
            }
        }

        /// <summary>
        /// Moves the WiFi scan state machine one step per timer tick: Started asks for the buffered
        /// network, ScanLocked waits for its reply and records it, and LoadNext advances the hub's
        /// buffer or finishes. The timer is stopped for the duration so ticks cannot overlap the
        /// step. It is restarted at the end unless the scan has finished.
        /// </summary>
        private void LoadNextResult()
        {
            ScanTimer.Stop();
            lock (lockscan)
            {
                //We have three states here:
                //Start: Tell the WiFi to iterate to the next network in the scan
                //Loaded: Get the results from the WiFi module and mark it as loaded (causes the loop to stop)
                //Finished: If the scan is over, discontinue processing. This is needed to cease additional traffic from hitting the unit when no more networks exist. It could stop working after some reasonable number of requests.
                switch (loadstate)
                {
                    case NetworkLoadStates.Started:
                        GetTheBufferedNetwork();
                        loadstate = NetworkLoadStates.ScanLocked;
                        break;

                    // ScanLocked is set true by GetTheBufferedNetwork and cleared by
                    // ParseScanResponse. While it is true this state does nothing and waits for
                    // the next tick.
                    case NetworkLoadStates.ScanLocked:
                        //Once the scan results have been received, continue
                        //This protects against the timer firing while that data's request is still in process.
                        if (!ScanLocked)
                        {
                            //Get the network index -NOT- from the scan result, but instead from the timer.
                            //WiFi rolls over into default position after the last network and can cause us to
                            //just repeat getting the same ten networks over and over again (the order is different).
                            //If the scan response shows there are no networks found, there are no networks and we
                            //don't have to continue polling.
                            if (LastWiFiScanResult.FoundNetworkCount == 0)
                            {
                                loadstate = NetworkLoadStates.Finished;
                                ScanTimer.Stop();
                                break;
                            }

                            //If we hadn't previously found this network, add it to the list.
                            if (FoundNetworks.Where(p => p.CurrentNetworkIndex == LastWiFiScanResult.CurrentNetworkIndex).Any() == false)
                            {
                                FoundNetworks.Add(LastWiFiScanResult);
                                foundnetworks = LastWiFiScanResult.FoundNetworkCount;
                            }

                            loadstate = NetworkLoadStates.LoadNext;
                        }

                        break;
                    case NetworkLoadStates.LoadNext:
                        // Keep loading until the list holds as many networks as the module
                        // reported.
                        if (FoundNetworks.Count < foundnetworks)
                        {
                            AdvanceNetworkBuffer();
                            loadstate = NetworkLoadStates.Started;
                        }
                        else
                        {
                            loadstate = NetworkLoadStates.Finished;
                            ScanTimer.Stop();
                        }

                        break;
                }
            }

            if (loadstate != NetworkLoadStates.Finished)
            {
                ScanTimer.Start();
            }
        }

        private DateTime ScanStartTime { get; set; } //This guards against a timeout with the WiFi Scan
        private bool WiFiScanInProgress { get; set; }
        /// <summary>
        /// True both before any scan and after one has ended, because loadstate starts as Finished.
        /// </summary>
        public bool WiFiScanComplete => loadstate == NetworkLoadStates.Finished;
        #endregion

        #region Interface Methods (API)

        /// <summary>
        /// Clears the settings profile.
        /// </summary>
        public void ClearSettings()
        {
            SettingsStorage.Clear();
        }

        internal ISettingsProvider SettingsStorage { get; private set; }

        /// <summary>
        /// The logging provider given to the constructor, or a console logger when none is given.
        /// </summary>
        private ILoggingProvider Logger { get; }

        /// <summary>
        /// Determines how the hub connects 2 a computer
        /// </summary>
        public ConnectionMethods ConnectionMethod
        {
            get => connectionMethod;
            // Changing the method rebuilds the communicator, so it is refused while connected.
            // Setting the same value does nothing and keeps the current communicator.
            set
            {
                Logger.LogMessage("Setting Connection method to " + value.ToString(), LogEventLevel.Info);
                if (value == connectionMethod)
                {
                    Logger.LogMessage("New connection method was same as current connection method. No action taken.", LogEventLevel.Info);
                    return;
                }

                if (focuserCommunicator.IsConnected)
                {
                    throw new InvalidOperationException("Focuser hub must be disconnected to change connection method.");
                }

                connectionMethod = value;

                try
                {
                    // A failure to persist is logged and not rethrown, so the new method still
                    // applies for this session.
                    SettingsStorage.SetSetting(pConnMeth, value.ToString());
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(ex);
                }

                //if communication method changes, we need to recreate the communication class.
                //Common connection parameters will be carried over
                SetupFocuserCommunicator();
            }
        }

        /// <summary>
        /// Represents the first focuser connected to the hub
        /// </summary>
        public IFocuser Focuser1 => InternalFocuser1;

        /// <summary>
        /// Represents the second focuser connected to the hub
        /// </summary>
        public IFocuser Focuser2 => InternalFocuser2;

        internal Focuser InternalFocuser1 { get; private set; }
        internal Focuser InternalFocuser2 { get; private set; }

        /// <summary>
        /// Blocks a scan from running until the current WiFi scan is complete
        /// </summary>
        public bool ScanLocked { get; private set; }

        /// <summary>
        /// Sending an F to the hub restarts it and disconnects it from USB it becomes locked out to communication for approximately 5 seconds.
        /// </summary>
        internal bool ReconnectInProgress { get; private set; }

        /// <summary>
        /// True when the hub is connected over the port.
        /// </summary>
        public bool IsHubConnected
        {
            get
            {
                if (focuserCommunicator == null)
                {
                    return false;
                }

                // The order of these checks matters. A reconnect reports connected even while its
                // inner ConnectHub has Connecting set. A normal connect reports not connected
                // until the handshake finishes.
                if (ReconnectInProgress)
                {
                    //Return True so that everything doesn't shut down if the reconnect is happening.
                    //This is important so the user doesn't click connect a bunch of times in rapid succession.
                    return true;
                }

                if (Connecting)
                {
                    //While connecting return false so that we don't let the program call the hub with requests.
                    return false;
                }

                // Once the earlier checks have passed, this reduces to the communicator's own
                // state.
                return focuserCommunicator.IsConnected || ReconnectInProgress;
            }
        }

        /// <summary>
        /// True when focuser 1 is present
        /// </summary>
        public bool Focuser1Connected { get; set; }

        /// <summary>
        /// True when focuser 2 is present
        /// </summary>
        public bool Focuser2Connected { get; set; }

        /// <summary>
        /// Current Hub ID
        /// </summary>
        public int HubID { get; private set; }

        private volatile string errorCodeReceived = "";
        private readonly object lockscan = new object();
        private NetworkLoadStates loadstate = NetworkLoadStates.Finished;

        /// <summary>
        /// List of Focusers that can be used based on the controller hardware and firmware detected. Will return everything if the controller doesn't report available devices.
        /// </summary>
        public List<SelectableFocuser> AvailibleDevices { get; internal set; } = new List<SelectableFocuser>();

        //Timer used to automatically advance the WiFi Network Scan
        private readonly Timer ScanTimer = new Timer { Interval = 250, AutoReset = true };

        /// <summary>
        /// This starts above any realistic network count, so the LoadNext state keeps advancing
        /// until the first scan result sets the real count. It is not reset by PerformWiFiScan, so
        /// a new scan starts with the count left by the previous one.
        /// </summary>
        private volatile int foundnetworks = 99;
        public List<WiFiScan> FoundNetworks = new List<WiFiScan>();

        public IHubFeatures HubController { get; private set; } = new FocusLynxClassic();

        #endregion

        internal HubInfo LastHubInfo { get; private set; } = new HubInfo();
        public WiFiScan LastWiFiScanResult { get; private set; } = new WiFiScan();
        public WiFiIPSettings LastWiFiIPSettings { get; private set; } = new WiFiIPSettings();
        public HubIPSettings LastHubIPSettings { get; private set; } = new HubIPSettings();

        public List<string> DeviceTypes { get; private set; } = new List<string>();

        private readonly AutoResetEvent hubInfoReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent scanReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent wiFiSettingsReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent wiredSettingsReceivedEvent = new AutoResetEvent(false);

        private readonly AutoResetEvent deviceTypesReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent hubVersionReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Creates a new instance of the FocuserHub class
        /// </summary>
        /// <param name="instanceID">the ID of this device - allows an application to determine which USB connected device this object should talk to, when the device is heard from.</param>
        /// <param name="provider">Settings provider for storing settings for the driver (replaces profile access otherwise needed.)</param>
        /// <param name="logger">Logging provider</param>
        public FocusLynxHubV3(int instanceID = 0, ISettingsProvider provider = null, ILoggingProvider logger = null)
        {
            HubID = instanceID;
            if (provider == null)
            {
                provider = new InternalDictionaySettings();
            }

            if (logger == null)
            {
                logger = new ConsoleLoggingProvider();
            }

            SettingsStorage = provider;
            Logger = logger;

            Logger.LogMessage($"Constructing device {HubID} class.", LogEventLevel.Info);
            //Initialize settings from storage
            var savedConnMeth = SettingsStorage.GetSetting(pConnMeth);

            //Update the controller ID
            try
            {
                // Passing false avoids writing back the value just read. Any failure reading or
                // applying it leaves the classic controller set by the initializer.
                SetControllerID(SettingsStorage.GetSetting(pControllerID), false);
            }
            catch
            {
                // Ignored
            }

            // An empty or missing setting means USB. A saved value that is not a ConnectionMethods
            // name makes Enum.Parse throw from the constructor.
            connectionMethod = string.IsNullOrEmpty(savedConnMeth)
                ? ConnectionMethods.Serial
                : (ConnectionMethods) Enum.Parse(typeof(ConnectionMethods), savedConnMeth ?? ConnectionMethods.Serial.ToString());

            // The focusers are created before the communicator so their parse handlers can be
            // attached in SetupFocuserCommunicator.
            InternalFocuser1 = new Focuser(FocuserNumber.ONE, this);
            InternalFocuser2 = new Focuser(FocuserNumber.TWO, this);

            //Create the communication object
            SetupFocuserCommunicator();

            ScanTimer.Elapsed += OnTimedEvent;

            try
            {
                //Start the net discovery process.
                //The constructor does everything but provides a handle for us to clear the cachedDevices if we want to scan again.
                var _ = new NetworkDiscovery();
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
        }

        /// <summary>
        /// Establishes a new connection using the method specified (serial or ethernet routine)
        /// </summary>
        private void SetupFocuserCommunicator()
        {
            //Dispose of the old communicator
            try
            {
                // Handlers are detached before the old communicator is disposed. Otherwise late
                // data from it could still update the focusers and the hub state.
                if (focuserCommunicator != null)
                {
                    focuserCommunicator.HubInfoReceived -= ParseHubInfo;
                    focuserCommunicator.WiFiIPSettingsReceived -= ParseWiFiIPSettings;
                    focuserCommunicator.WiredIPSettingsReceived -= ParseHubIPSettings;
                    focuserCommunicator.ScanResultReceived -= ParseScanResponse;
                    focuserCommunicator.FirmwareErrorOccurred -= FocuserCommunicator_FirmwareErrorOccurred;
                    focuserCommunicator.DeviceTypesRecieved -= ParseDeviceTypes;
                    focuserCommunicator.VersionDataRecieved -= ParseHubVersionData;

                    //Focuser 1 and 2 events
                    focuserCommunicator.Config1Received -= InternalFocuser1.ParseConfigData;
                    focuserCommunicator.Config2Received -= InternalFocuser2.ParseConfigData;

                    focuserCommunicator.Status1Received -= InternalFocuser1.ParseStatusData;
                    focuserCommunicator.Status2Received -= InternalFocuser2.ParseStatusData;

                    focuserCommunicator.TempComp1Received -= InternalFocuser1.ParseTempCompData;
                    focuserCommunicator.TempComp2Received -= InternalFocuser2.ParseTempCompData;
                    Logger.LogMessage($"Successfully removed event listeners for device {HubID}", LogEventLevel.Info);
                }
            }
            catch
            {
                //ignored
            }

            //Dispose of the communications objects
            try
            {
                focuserCommunicator?.DisconnectAndNullify();
                focuserCommunicator = null;
            }
            catch
            {
            }

            var ConnectionString = SettingsStorage.GetSetting(pCOMPortName) ?? "COM1";

            var savedIP = SettingsStorage.GetSetting(pIPAddress) ?? "192.168.1.100";

            // Instantiate the new communicator object
            switch (ConnectionMethod)
            {
                case ConnectionMethods.WiredEthernet:
                    focuserCommunicator = new EthernetCommunicatorAsync(savedIP, pWiredEthPort, Logger);
                    break;
                case ConnectionMethods.WiFi:
                    focuserCommunicator = new EthernetCommunicatorAsync(savedIP, pWiFiEthPort, Logger);
                    break;
                case ConnectionMethods.Serial:
                default:
                    focuserCommunicator = new SerialCommunicatorAsync(ConnectionString, Logger);
                    break;
            }

            focuserCommunicator.HubInfoReceived += ParseHubInfo;
            focuserCommunicator.WiFiIPSettingsReceived += ParseWiFiIPSettings;
            focuserCommunicator.WiredIPSettingsReceived += ParseHubIPSettings;
            focuserCommunicator.ScanResultReceived += ParseScanResponse;
            focuserCommunicator.FirmwareErrorOccurred += FocuserCommunicator_FirmwareErrorOccurred;
            focuserCommunicator.DeviceTypesRecieved += ParseDeviceTypes;
            focuserCommunicator.VersionDataRecieved += ParseHubVersionData;

            //Focuser 1 and 2 events
            focuserCommunicator.Config1Received += InternalFocuser1.ParseConfigData;
            focuserCommunicator.Config2Received += InternalFocuser2.ParseConfigData;

            focuserCommunicator.Status1Received += InternalFocuser1.ParseStatusData;
            focuserCommunicator.Status2Received += InternalFocuser2.ParseStatusData;

            focuserCommunicator.TempComp1Received += InternalFocuser1.ParseTempCompData;
            focuserCommunicator.TempComp2Received += InternalFocuser2.ParseTempCompData;

            Logger.LogMessage($"Successfully added event listeners for device {HubID}", LogEventLevel.Info);
        }

        internal void HandleTimeoutEvent()
        {
            Logger.LogMessage("A timeout event occurred.", LogEventLevel.Error);

            //The effort to incorporate errors into firmware is still hit and miss so we will blow off the timeout event if an error occurred.
            if (errorCodeReceived != string.Empty)
            {
                var error = errorCodeReceived;
                errorCodeReceived = string.Empty;
                throw new InvalidOperationException("The device returned the following error in response to a received command. " + error);
            }

            // The counter is read before it is incremented, so the first ten consecutive timeouts
            // only log and the eleventh (counter already at 10) drops the connection and throws.
            // Any successful reply resets the count through ClearTimeoutCount.
            if (timeoutCounter++ >= 10)
            {
                focuserCommunicator.DisconnectAndNullify();

                throw new InvalidOperationException("Unable to communicate with device. The device has exceeded the maximum number of allowed consecutive timeouts. Please check your cables to ensure a good clean connection. If the problem continues please contact Jalrobex Technical Support.");
            }
        }

        internal void SendCommand(string cmd, CmdResponseOptions resp, string purpose, int timeout = CMD_RESPONSE_TIMEOUT)
        {
            FocuserManualResetEvent mre = new FocuserManualResetEvent(resp);
            // Commands that start with <FHSWSK carry the WiFi security key, so only a masked form
            // reaches the log. Every other command is logged as sent.
            var loggedCmd = cmd != null && cmd.StartsWith("<FHSWSK") ? "<FHSWSK***>" : cmd;
            Logger.LogMessage("Sending " + loggedCmd + " for " + purpose, LogEventLevel.Debug);
            focuserCommunicator.SendString(cmd, mre);
            if (mre.WaitOne(timeout))
            {
                ClearTimeoutCount();
                return;
            }

            // Marks the event as timed out before the timeout is handled, which may throw.
            mre.SetTimeoutOccurred();
            HandleTimeoutEvent();
        }

        //Overload required in hub class for sending when a ManualResetEvent object has already been created
        //Can use SendCommand(null) if you don't care if a response comes back or not.
        internal void SendCommand(string cmd, FocuserManualResetEvent responseEvent)
        {
            focuserCommunicator.SendString(cmd, responseEvent);

            // With a null event, the command is sent and this method returns without waiting.
            if (responseEvent != null)
            {
                if (responseEvent.WaitOne(CMD_RESPONSE_TIMEOUT))
                {
                    ClearTimeoutCount();
                    return;
                }

                responseEvent.SetTimeoutOccurred();
                HandleTimeoutEvent();
            }
        }

        private void ParseHubInfo(object sender, EventArgs e)
        {
            Logger.LogMessage("Parsing HubInfo data", LogEventLevel.Verbose);

            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            LastHubInfo = new HubInfo(lines);
            hubInfoReceivedEvent.Set();
        }

        private void ParseScanResponse(object sender, EventArgs e)
        {
            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            LastWiFiScanResult = new WiFiScan(lines);
            ScanLocked = false;
            scanReceivedEvent.Set();
        }

        private void ParseWiFiIPSettings(object sender, EventArgs e)
        {
            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            LastWiFiIPSettings = new WiFiIPSettings(lines);
            wiFiSettingsReceivedEvent.Set();
        }

        private void ParseHubIPSettings(object sender, EventArgs e)
        {
            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            LastHubIPSettings = new HubIPSettings(lines);
            wiredSettingsReceivedEvent.Set();
        }

        public class JsonDeviceTypes
        {
            public String[] devs { get; set; }
        }

        private void ParseDeviceTypes(object sender, EventArgs e)
        {
            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;

            try
            {
                DataParser parser = new DataParser(lines, " = ");
                var types = JsonConvert.DeserializeObject<JsonDeviceTypes>(parser.GetDataFromKey("Devices"));
                AvailibleDevices.Clear();
                DeviceTypes.Clear();

                // AvailibleDevices and DeviceTypes are rebuilt on each reply. Only designators
                // found in FocuserProfiles are added to AvailibleDevices, each at most once.
                foreach (string dev in types.devs)
                {
                    DeviceTypes.Add(dev);

                    if (FocuserProfiles.Focusers.Any(foc => foc.Default.Designator == dev) && !AvailibleDevices.Any(foc => foc.Default.Designator == dev))
                    {
                        var def = FocuserProfiles.Focusers.First(foc => foc.Default.Designator == dev);
                        AvailibleDevices.Add(def);
                    }
                }

                // When none of the reported designators is known, the whole profile list is used
                // so the user still has choices.
                if (AvailibleDevices.Count == 0) //Uh-oh, something bad has happened. Just dump them all in. Whatever's there will just get storke off a list based on device type switching later.
                {
                    AvailibleDevices = FocuserProfiles.Focusers;
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
                return;
            }

            deviceTypesReceivedEvent.Set();
        }

        private void ParseHubVersionData(object sender, EventArgs e)
        {
            List<string> lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            HubVersions versions = new HubVersions(lines);

            SetControllerID(versions.BoardID);

            hubVersionReceivedEvent.Set();
        }

        /// <summary>
        /// Only "LSI" and "ThirdLynx" select a specific controller. Null, empty or any other ID
        /// falls back to FocusLynxClassic.
        /// </summary>
        private void SetControllerID(string id, bool save = true)
        {
            //If the classic hub, leave it as the Classic class

            if (string.IsNullOrEmpty(id))
            {
                HubController = new FocusLynxClassic();
            }

            if (id == "LSI")
            {
                HubController = new LSI();
            }
            else if (id == "ThirdLynx")
            {
                HubController = new ThirdLynx();
            }
            else
            {
                HubController = new FocusLynxClassic();
            }

            if (save)
            {
                //Persist the result
                try
                {
                    SettingsStorage.SetSetting(pControllerID, HubController.Controller.ToString());
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(ex);
                }
            }
        }

        #region Common Commands

        internal void ClearTimeoutCount()
        {
            focuserCommunicator.TimeoutCounter = 0;
            timeoutCounter = 0;
        }

        private void ClearCommErrors()
        {
            Logger.LogMessage($"Device {HubID} - Clearing communication error count", LogEventLevel.Debug);
            ClearTimeoutCount();
        }

        /// <summary>
        /// Event handler for handling firmware errors. 
        /// </summary>
        /// <param name="sender">the event sender</param>
        /// <param name="e">the event args</param>
        private void FocuserCommunicator_FirmwareErrorOccurred(object sender, EventArgs e)
        {
            var lines = ((FocuserDataReceivedEventArgs) e).ReceivedLines;
            // Only the first received line is kept. It stays pending until a timeout or connection
            // failure report consumes and clears it.
            errorCodeReceived = lines[0];
            Logger.LogMessage($"Device {HubID} - errorCodeReceved field set to: " + errorCodeReceived, LogEventLevel.Error);
        }

        #endregion

        /// <summary>
        /// Checks necessary communication pathways to ensure the driver can communicate with the focuser
        /// </summary>
        public bool ConnectHub()
        {
            Logger.LogMessage($"Device {HubID} - Beginning Connection Sequence", LogEventLevel.Info);
            //Start the handshake process.
            Connecting = true;

            //Clear out the focuser profiles so we can refresh them
            FocuserProfiles.InitLists();
            ClearCommErrors();

            //Reset all events that might be in a signaled state from a previous session
            InternalFocuser1.ConfigReceivedEvent.Reset();
            InternalFocuser2.ConfigReceivedEvent.Reset();
            InternalFocuser1.StatusReceivedEvent.Reset();
            InternalFocuser2.StatusReceivedEvent.Reset();
            InternalFocuser1.TempCompReceivedEvent.Reset();
            InternalFocuser2.TempCompReceivedEvent.Reset();
            hubInfoReceivedEvent.Reset();
            wiFiSettingsReceivedEvent.Reset();
            wiredSettingsReceivedEvent.Reset();
            deviceTypesReceivedEvent.Reset();

            focuserCommunicator.CreateAndConnect();
            // The handler is removed before it is added, so repeated ConnectHub calls on the same
            // communicator never subscribe it twice. A double subscription would run the reconnect
            // loop twice for one drop.
            focuserCommunicator.ConnectionTimeout -= HandleConnectionTimeout;
            focuserCommunicator.ConnectionTimeout += HandleConnectionTimeout;
            errorCodeReceived = string.Empty;

            //For the sake of establishing connection, the inter-command time is increased to 50ms to prevent racing conditions.
            focuserCommunicator.MIN_MS_BETWEEN_CMDS = 50;

            //Try to get all the data from the hub. Disconnect everything if a single command fails.
            //Hopefully this attempts to a handle case where the serial port is tied up by another process.
            try
            {
                // Each handshake command is sent without a response event and confirmed by waiting
                // on the matching parsed-data event. The events were reset above, so a signal left
                // over from an earlier session cannot satisfy these waits.
                focuserCommunicator.SendString("<F1GETCONFIG>", null);
                if (!InternalFocuser1.ConfigReceivedEvent.WaitOne(CMD_RESPONSE_TIMEOUT))
                {
                    HandleConnectionFailureReport("<F1GETCONFIG>");
                }

                focuserCommunicator.SendString("<F2GETCONFIG>", null);
                if (!InternalFocuser2.ConfigReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F2GETCONFIG>");
                }

                focuserCommunicator.SendString("<F1GETSTATUS>", null);
                if (!InternalFocuser1.StatusReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F1GETSTATUS>");
                }

                focuserCommunicator.SendString("<F2GETSTATUS>", null);
                if (!InternalFocuser2.StatusReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F2GETSTATUS>");
                }

                focuserCommunicator.SendString("<FHGETHUBINFO>", null);
                if (!hubInfoReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<FHGETHUBINFO>");
                }

                // Temperature compensation data is requested only from hubs reporting firmware
                // major version 2 or higher.
                if (LastHubInfo.HubFirmwareVersion.Major != 1 && LastHubInfo.HubFirmwareVersion.Major >= 2)
                {
                    focuserCommunicator.SendString("<F1GETTCI>", null);
                    if (!InternalFocuser1.TempCompReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<F1GETTCI>");
                    }

                    focuserCommunicator.SendString("<F2GETTCI>", null);
                    if (!InternalFocuser2.TempCompReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<F2GETTCI>");
                    }
                }

                // WiFi and wired IP settings are queried only from firmware 2.2.4 onward. Older
                // hubs keep the default settings objects.
                if (LastHubInfo.HubFirmwareVersion >= new Version("2.2.4"))
                {
                    focuserCommunicator.SendString("<FHGETWIP>", null);
                    if (!wiFiSettingsReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<FHGETWIP>");
                    }

                    focuserCommunicator.SendString("<FHGETHIP>", null);
                    if (!wiredSettingsReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<FHGETHIP>");
                    }
                }

                // Device list and board version are queried only from firmware 2.7.0 onward. Older
                // firmware is always treated as the classic controller, and that choice is saved.
                if (LastHubInfo.HubFirmwareVersion >= new Version("2.7.0"))
                {
                    focuserCommunicator.SendString("<F1GETDEV>", null);
                    if (!deviceTypesReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<F1GETDEV>");
                    }

                    focuserCommunicator.SendString("<FHGETVER>", null);
                    if (!hubVersionReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<FHGETVER>");
                    }
                }
                else
                {
                    HubController = new FocusLynxClassic();
                    SetControllerID(HubController.Controller.ToString());
                }
                //Otherwise we're done!
            }
            catch (Exception ex)
            {
                focuserCommunicator.DisconnectAndNullify();
                Logger.LogMessage($"Device {HubID} - Error receiving status and configuration information from device while attempting to connect." + Environment.NewLine + ex.Message, LogEventLevel.Fatal);
                // After a failed USB handshake, the same port is probed for the older TCF-S
                // protocol to give a more specific error. The communicator is disconnected first
                // so the port is free to open.
                if (ConnectionMethod == ConnectionMethods.Serial && TestTCFS(SettingsStorage.GetSetting(pCOMPortName) ?? "COM1"))
                {
                    throw new Exception("TCF-S Classic focuser detected. You will need the TCF-S Driver to control it.");
                }

                throw;
            }
            finally
            {
                focuserCommunicator.MIN_MS_BETWEEN_CMDS = 100;
                Connecting = false;
            }

            Logger.LogMessage($"Device {HubID} - Connection sequence completed successfully!", LogEventLevel.Info);
            //At this point the connection is 100% successful.

            //The event from receiving a return present immediately after sending a command seems to behave differently with the serial vs. ethernet connection routines on the PC.
            //To ensure that the function runs as quickly as the serial implementation allows, we'll auto -refresh info after every command on both methods.
            focuserCommunicator.AutoRefreshDeviceInfo = true;

            //Use the recieved device list first, if there's nothing in there use the default profile list
            if (AvailibleDevices.Count == 0)
            {
                AvailibleDevices = FocuserProfiles.Focusers;

                if (HubController.Controller != Controllers.ThirdLynx)
                {
                    //Remove the atypical ones from the list.
                    AvailibleDevices.RemoveAll(o => o.SubTypes.Any(s => s.Designator == "RT"));
                }
            }

            // A successful handshake always ends any reconnect state, including a handshake
            // started from HandleConnectionTimeout.
            ReconnectInProgress = false;
            return true;
        }

        /// <summary>
        /// Tests the connection string for the presence of a TCF-S Classic focuser. If a TCF-S is present it returns true.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static bool TestTCFS(string connectionString)
        {
            try
            {
                // The probe opens the port directly at 19200 baud and closes it through using on
                // every path. Any failure to open or talk returns false, never an exception.
                using (SerialPort port = new SerialPort(connectionString, 19200))
                {
                    port.Open();

                    //Send a wake command, just in case we're in the middle of a previously aborted or anything
                    try
                    {
                        port.ReadTimeout = 200;
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.Write("FWAKEE");
                        port.ReadLine();
                    }
                    catch
                    {
                    }

                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();

                    //Loop for up to two and a half seconds trying to connect.
                    var start = DateTime.Now;
                    // For up to 2.5 seconds the probe sends FMMODE with a 200 ms read timeout and
                    // a 100 ms pause. A reply of exactly "!" counts as a TCF-S.
                    while (DateTime.Now.Subtract(start).TotalSeconds < 2.5)
                    {
                        try
                        {
                            port.ReadTimeout = 200;
                            port.DiscardInBuffer();
                            port.DiscardOutBuffer();
                            port.WriteLine("FMMODE");
                            if (port.ReadLine() == "!")
                            {
                                return true;
                            }

                            Thread.Sleep(100);
                        }
                        catch
                        {
                        }
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always throws. A pending firmware error beats the timeout message. An "ERROR ID =" text
        /// marks a reply in another protocol, which points to a different device on the port.
        /// </summary>
        private void HandleConnectionFailureReport(string command)
        {
            if (errorCodeReceived != string.Empty)
            {
                var error = errorCodeReceived;
                errorCodeReceived = string.Empty;
                if (error.Contains("ERROR ID ="))
                {
                    throw new InvalidOperationException("Received a Gemini style error code in response to a FocusLynx command. Are you connected to a FocusLynx?");
                }

                throw new InvalidOperationException($"Received an error code to command {command} while connecting. The error code is: {error}. This could mean that the Firmware is out of date.");
            }

            throw new TimeoutException($"Timed out waiting for {command} while trying to connect. This likely means that the device connection method is incorrect or a physical connection has an issue.");
        }

        /// <summary>
        /// Disconnects from the hub
        /// </summary>
        public void DisconnectHub()
        {
            Logger.LogMessage($"Disconnection from device {HubID} via command at: {DateTime.Now}", LogEventLevel.Info);
            focuserCommunicator.DisconnectAndNullify();
        }

        #region Connection Health Sequence

        /// <summary>
        /// Reconnection is attempted only for Ethernet and WiFi. USB drops are logged and left
        /// disconnected.
        /// </summary>
        private void HandleConnectionTimeout()
        {
            //The idea here is that in the event of a would-be disconnection, automatically re-establish connection. This would also handle a network dropping in and out as it reconnects.
            //However, if the focuser is idle for a while it will drop the USB connection and require a complete reconnect. Also the serial buffer gets cleared so you may not have any idea what happened while you were gone.

            //In either situation, this attempts to restore the connection without the user having to know. 

            //Alpaca 1.5 reveals that drivers should just throw not connected exceptions forever without error if the USB cable is removed, instead of trying to fix it.

            if (ConnectionMethod == ConnectionMethods.Serial)
            {
                Logger.LogMessage($"Connection Dropped for device {HubID}, not retrying for serial connection", LogEventLevel.Fatal);
                return;
            }

            // While this flag is set, IsHubConnected reports true, so callers do not start their
            // own connect attempts during the retries.
            ReconnectInProgress = true;
            // Up to 15 attempts. Each attempt rebuilds the communicator from the saved settings
            // and runs the full handshake. A failed attempt that throws is retried after only 10
            // ms.
            for (var i = 0; i < 15; i++)
            {
                Logger.LogMessage($"Connection Dropped for {HubID}, Retry attempt: " + (i + 1), LogEventLevel.Fatal);
                try
                {
                    SetupFocuserCommunicator();
                    if (ConnectHub())
                    {
                        break;
                    }

                    Thread.Sleep(3000); //Give 3 seconds for re-enumeration
                }
                catch
                {
                    Thread.Sleep(10);
                    //Wait 1/100th of a second
                }
            }

            ReconnectInProgress = false;
        }

        #endregion

        //================WiFi Settings================//

        /// <summary>
        /// Translates the return letter for the WiFi mode, if known, into something a bit more friendly.
        /// Anything below A-E shouldn't really be possible since the WiFi module should return nothing but one of these characters.
        /// </summary>
        /// <param name="mode">the character received in reply from the firmware.</param>
        /// <returns>An english description of what the WiFi module is actually doing. (Not the same thing as the connection mode)</returns>
        public string GetWiFiMode(char mode)
        {
            switch (mode)
            {
                case 'A':
                    return "Open (No Security)";
                case 'B':
                    return "WPA/2";
                case 'C':
                    return "WPA/2 With Key";
                case 'D':
                    return "WEP-40";
                case 'E':
                    return "WEP-104";
                default:
                    return "Unknown mode";
            }
        }

        /// <summary>
        /// Scan codes 5, 9 and 13 are all reported as WPA. Any unlisted code is reported as
        /// Unknown.
        /// </summary>
        public string GetWiFiScanMode(int mode)
        {
            switch (mode)
            {
                case 0:
                    return "Open";
                case 1:
                    return "WEP";
                case 5:
                    return "WPA";
                case 9:
                    return "WPA";
                case 13:
                    return "WPA";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Maps a scan's numeric security code to the letter used by SetWiFiNetworkSecurityMode. 0
        /// gives A (open), 1 gives E, and every other code, including unknown ones, gives B.
        /// </summary>
        public char GetScanSecurityMode(int mode)
        {
            switch (mode)
            {
                case 0:
                    return 'A';
                case 1:
                    return 'E';
                case 5:
                    return 'B';
                case 9:
                    return 'B';
                case 13:
                    return 'B';
                default:
                    return 'B';
            }
        }

        /// <summary>
        /// Sets the network security key. Not to be confused with the accesspoint password (SSID Password). The WiFi module will join automatically if already stored from a previous attempt.
        /// </summary>
        /// <param name="key">1-64 ASCII HEX character string</param>
        public void SetWiFiNetworkSecurityKey(string key)
        {
            // A null key throws NullReferenceException here rather than the range error.
            if (key.Length < 1 || key.Length > 64)
            {
                throw new ArgumentOutOfRangeException("The requested key (" + key + ") is out of the acceptable range of 1 to 64 characters.");
            }

            //Split it up into 4 sections
            //0-16
            string cmd = "<FHSWSK0";
            // The key goes out in 16-character chunks, with the chunk index as the digit after
            // FHSWSK. For example, a 40-character key becomes <FHSWSK0 + chars 0-15>, <FHSWSK1 +
            // chars 16-31> and <FHSWSK2 + chars 32-39>. No FHSWSK3 is sent because the key is not
            // longer than 48.
            if (key.Length < 17)
            {
                cmd += key;
                cmd += ">";
            }
            else
            {
                cmd += key.Substring(0, 16);
                cmd += ">";
            }

            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security key", CMD_RESPONSE_TIMEOUT);

            if (key.Length > 16)
            {
                //(0-indexed)
                cmd = "<FHSWSK1";
                // Below 32 characters the rest of the key fits in this chunk. At 32 or more
                // exactly 16 characters are taken, and the rest goes in later chunks.
                if (key.Length < 32)
                {
                    cmd += key.Substring(16);
                    cmd += ">";
                }
                else
                {
                    cmd += key.Substring(16, 16);
                    cmd += ">";
                }

                SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security key", CMD_RESPONSE_TIMEOUT);
            }

            if (key.Length > 32)
            {
                //(0-indexed)
                cmd = "<FHSWSK2";
                if (key.Length < 48)
                {
                    cmd += key.Substring(32);
                    cmd += ">";
                }
                else
                {
                    cmd += key.Substring(32, 16);
                    cmd += ">";
                }

                SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security key", CMD_RESPONSE_TIMEOUT);
            }

            if (key.Length > 48)
            {
                //(0-indexed)
                cmd = "<FHSWSK3";
                // The length check above caps the key at 64, so this last chunk holds at most 16
                // characters (48-63).
                cmd += key.Substring(48);
                cmd += ">";

                SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security key", CMD_RESPONSE_TIMEOUT);
            }
        }

        /// <summary>
        /// 0 indexed security key index (only used when WEP is the protocol)
        /// </summary>
        /// <param name="index">0,1,2, or 3 references the key index</param>
        public void SetWiFiNetworkWepKeyIndex(int index)
        {
            if (index < 0 || index > 3)
            {
                throw new ArgumentOutOfRangeException("The requested WEP Key Index (" + index + ") is not valid.");
            }

            string cmd = "<FHSWWI";
            // The index is already limited to 0-3, so this always produces a single digit, such as
            // <FHSWWI2>.
            cmd += index.ToString("0");
            cmd += ">";
            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi WEP key index", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Configures the security mode for crpytography on the network
        /// </summary>
        /// <param name="mode">A through E (numeric value mapping is A-0, B-1, C-2, D-3, E-4)</param>
        public void SetWiFiNetworkSecurityMode(string mode)
        {
            // Only the single letters A-E are accepted, matching the letters GetWiFiMode
            // describes.
            if (mode != "A" && mode != "B" && mode != "C" && mode != "D" && mode != "E")
            {
                throw new ArgumentOutOfRangeException("The requested security mode (" + mode + ") is not available.");
            }

            string cmd = "<FHSWSM";
            cmd += mode;
            cmd += ">";
            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security mode", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Sets the Network SSID
        /// </summary>
        /// <param name="newSSID">the new SSID (Network Name) for the WiFi module to use when attempting to connect.</param>
        public void SetWiFiNetworkSSID(string newSSID)
        {
            // Like the key, the SSID must be non-null, and 1-32 characters long.
            if (newSSID.Length < 1 || newSSID.Length > 32)
            {
                throw new ArgumentOutOfRangeException("The requested SSID (" + newSSID + ") is out of the acceptable range of 1 to 32 characters.");
            }

            //Split it up into 2 sections
            //0-16
            string cmd = "<FHSWSS0";
            // The SSID is split the same way, in at most two 16-character chunks. A 20-character
            // SSID becomes <FHSWSS0 + chars 0-15> then <FHSWSS1 + chars 16-19>. The 32-character
            // limit guarantees the second chunk never exceeds 16.
            if (newSSID.Length < 17)
            {
                cmd += newSSID;
                cmd += ">";
            }
            else
            {
                cmd += newSSID.Substring(0, 16);
                cmd += ">";
            }

            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi SSID", CMD_RESPONSE_TIMEOUT);

            if (newSSID.Length > 16)
            {
                cmd = "<FHSWSS1";
                cmd += newSSID.Substring(16);
                cmd += ">";

                SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi SSID", CMD_RESPONSE_TIMEOUT);
            }
        }

        /// <summary>
        /// Saves the current WiFi Changes to the WiFi Module and forces the WiFi Module to restart.
        /// At this point it will take up to 20 seconds to reboot and reconnect.
        /// </summary>
        public void WiFiPushChanges()
        {
            string cmd = "<FHSWPS>";
            SendCommand(cmd, CmdResponseOptions.SET, "pushing WiFi changes", CMD_RESPONSE_TIMEOUT);
        }

        public void WiFiResetDefaults()
        {
            string cmd = "<FHWIFIDEFAULTS>";
            SendCommand(cmd, CmdResponseOptions.SET, "resetting WiFi defaults", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Saves the IP settings
        /// </summary>
        public void SaveIPSettings()
        {
            var cmd = "<F1SIPS>";
            Logger.LogMessage("Saving new IP settings" + cmd, LogEventLevel.Info);

            // Same flow as SendCommand, but without the debug log line.
            FocuserManualResetEvent mre = new FocuserManualResetEvent(CmdResponseOptions.SET);
            focuserCommunicator.SendString(cmd, mre);
            if (mre.WaitOne(CMD_RESPONSE_TIMEOUT))
            {
                ClearTimeoutCount();
                return;
            }

            mre.SetTimeoutOccurred();
            HandleTimeoutEvent();
        }

        public void ResetWiredEthernet()
        {
            // Passing null sends without waiting for any reply or counting a timeout.
            SendCommand("<FHSIPRST>", null);
        }

        /// <summary>
        /// Sets the static IP address for the hub's wired ethernet adapter.
        /// </summary>
        /// <param name="staticIP"></param>
        /// <param name="staticMask"></param>
        /// <param name="staticGateway"></param>
        /// <param name="staticDHCPon"></param>
        public void ConfigureHubIPSettings(IPAddress staticIP, IPAddress staticMask, IPAddress staticGateway, bool staticDHCPon)
        {
            SetIPValue("SETSIP", staticIP);
            SetIPValue("SETHSM", staticMask);
            SetIPValue("SETHSG", staticGateway);
            SetDHCPValue("SETHSD", staticDHCPon);
            // The values are sent one by one and then saved together by FHSAVEIP. Each SetIPValue
            // waits for its own acknowledgement before the next is sent.
            SendCommand("<FHSAVEIP>", null);

            //Even though we didn't reset the hub, get communication back from the freshly created connection
            DisconnectHub();
        }
        internal void SetIPValue(string command, IPAddress IP)
        {
            FocuserManualResetEvent mre = new FocuserManualResetEvent(CmdResponseOptions.SET);
            SendCommand("<FH" + command + IP.ToString() + ">", mre);
        }

        internal void SetDHCPValue(string command, bool on)
        {
            FocuserManualResetEvent mre = new FocuserManualResetEvent(CmdResponseOptions.SET);
            string DHCP_on = (on == true) ? "1" : "0";
            SendCommand("<FH" + command + DHCP_on + ">", mre);
        }

        public void ConfigureWiFiIPSettings(IPAddress staticIP, IPAddress staticMask, IPAddress staticGateway, bool staticDHCPon)
        {
            SetIPValue("SETWIP", staticIP);
            SetIPValue("SETWSM", staticMask);
            SetIPValue("SETWSG", staticGateway);
            SetDHCPValue("SETWSD", staticDHCPon);
            // Unlike the wired settings, the WiFi settings leave the current connection open after
            // saving.
            SendCommand("<FHSAVEWF>", null);
        }

        /// <summary>
        /// In FocusControl, this is an application level setting (linked to all connected devices). These hubs do not have a global LED Brightness, so in most cases the focuser the LED Brightness will be adjusted always for "Focuser 1" in the GUI.
        /// </summary>
        public int LedBrightness => InternalFocuser1.LastFocuserConfig.LedBrightness; //Any device can be used to access the global value; since in FocusLynx this is a property of the device, not the focuser.

        /// <summary>
        /// Accepts 0-100 inclusive. Values outside this range throw and nothing is sent.
        /// </summary>
        public void SetLEDBrightness(int newVal)
        {
            //Set the value within limits (0-100)
            if (newVal < 0)
            {
                throw new ArgumentOutOfRangeException(newVal + " is out of range. LED Brightness must be greater than zero");
            }

            if (newVal > 100)
            {
                throw new ArgumentOutOfRangeException(newVal + " is out of range. LED Brightness must be less than or equal to 100");
            }

            // Unchanged values are not sent. The cached brightness is updated only after the hub
            // acknowledges, so a timeout leaves the old value.
            if (newVal == InternalFocuser1.LastFocuserConfig.LedBrightness)
            {
                return;
            }

            //Set the value
            string cmd = "<FHSCLB" + newVal.ToString("000") + ">";
            FocuserManualResetEvent mre = new FocuserManualResetEvent(CmdResponseOptions.SET);
            SendCommand(cmd, mre);
            if (mre.TimeoutOccurred)
            {
                return;
            }

            InternalFocuser1.LastFocuserConfig.LedBrightness = newVal;
        }

        /// <summary>
        /// Gets the hub's firmware version number
        /// </summary>
        public Version FirmwareVersion => LastHubInfo.HubFirmwareVersion;


        /// <summary>
        /// True only when the hub has been commanded to enter sleep mode
        /// </summary>
        public bool IsInSleepMode => LastHubInfo.IsInSleepMode;
        public IPAddress WiredIPAddress => LastHubInfo.WiredIPAddress;
        public string MACAddress => LastHubIPSettings.MAC;

        /// <summary>
        /// Determines if the WiFi module is attached
        /// </summary>
        public bool WiFiModuleAttached => LastHubInfo.WiFiModuleAttached;

        /// <summary>
        /// Determines if the WiFi module is actively connected to a network
        /// </summary>
        public bool WiFiModuleConnected => LastHubInfo.WiFiModuleConnected;

        /// <summary>
        /// Gets the attached WiFi module's firmware version number
        /// </summary>
        public Version WiFiFirmwareVersion => LastHubInfo.WiFiFirmwareVersion;

        /// <summary>
        /// Gets the firmware version number check status. Checks against versions known to be broken in the past. True if the version is ok.
        /// </summary>
        public bool WiFiFirmwareVersionOk => LastHubInfo.WifiModFirmwareVersionOk;

        /// <summary>
        /// The WiFi Network SSID. Setting it sends the value to the hub; it takes effect once WiFiPushChanges is called.
        /// </summary>
        public string WiFiNetworkSSID
        {
            get => LastHubInfo.WiFiNetworkSSID;
            set => SetWiFiNetworkSSID(value);
        }

        /// <summary>
        /// Gets the WiFi module's current IP Address (if connected), otherwise returns 0.0.0.0
        /// </summary>
        public IPAddress WiFiIPAddress => LastHubInfo.WiFiIPAddress;

        /// <summary>
        /// The WiFi Network Security Mode. Setting it sends the value to the hub; it takes effect once WiFiPushChanges is called.
        /// </summary>
        public string WiFiNetworkSecurityMode
        {
            get => LastHubInfo.WiFiNetworkSecurityMode;
            set => SetWiFiNetworkSecurityMode(value);
        }

        /// <summary>
        /// The WiFi Network Security Key. Setting it sends the value to the hub; it takes effect once WiFiPushChanges is called. This is expected to be a 1-64 character long ASCII string.
        /// </summary>
        public string WiFiNetworkSecurityKey
        {
            get => LastHubInfo.WiFiNetworkSecurityKey;
            set => SetWiFiNetworkSecurityKey(value);
        }

        /// <summary>
        /// The WiFi Network Security Key Index. Setting it sends the value to the hub; it takes effect once WiFiPushChanges is called.
        /// </summary>
        public int WiFiNetworkWepKeyIndex
        {
            get => LastHubInfo.WiFiNetworkWepKeyIndex;
            set => SetWiFiNetworkWepKeyIndex(value);
        }

        /// <summary>
        /// Determines the status of the WiFi module and connection.
        /// If the status returns as an error it's probably not going to be pretty to get it back...
        /// </summary>
        public string WiFiStatus
        {
            get
            {
                // The checks run in order, so the first failing condition decides the text shown.
                if (WiFiModuleAttached == false)
                {
                    return "WiFi Module Not Attached";
                }

                if (WiFiFirmwareVersionOk == false)
                {
                    return "Incompatible Firmware Version";
                }

                if (WiFiModuleConnected == false)
                {
                    return "Communication Problem";
                }

                return "Connected and Functioning Properly";
            }
        }

        #region Serial Port Config

        /// <summary>
        /// In the event the FocusLynx driver is no longer connected to a COM device, the Application Programer should handle the ASCOM.NotConnectException and implement the chooser via code to provide for a much more seamless user experience.
        /// The COM Port should be chosen from the system query most often. Here we provide a simple interface that doesn't rely on an OS dependency to present the available COM Ports. 
        /// </summary>
        public string COMPortName
        {
            // Reads and writes go to the current communicator. A later SetupFocuserCommunicator
            // takes the port name from storage, which is why the value is also saved.
            get => focuserCommunicator.ComPortName;
            set
            {
                if (focuserCommunicator.IsConnected)
                {
                    throw new InvalidOperationException("You cannot change the COM Port Name while the hub is connected.");
                }

                Logger.LogMessage("Setting COM Port to " + value + " and storing in profile.", LogEventLevel.Info);

                focuserCommunicator.ComPortName = value;

                try
                {
                    SettingsStorage.SetSetting(pCOMPortName, value);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns true if the hub's IP is set using DHCP and false when a static IP has its been set (doesn't matter how).
        /// </summary>
        public bool DHCPOn => LastHubInfo.IsDHCPOn;

        #region WiFi Network Scanner

        /// <summary>
        /// Performs a scan of all the available networks and asynchronously finishes when they are all returned
        /// </summary>
        public void PerformWiFiScan()
        {
            if (!WiFiModuleAttached)
            {
                throw new Exception("The WiFi module must be attached in order to use the WiFi scanner.");
            }

            // The scanner needs WiFi module firmware 1.1.0 or later.
            if (WiFiFirmwareVersion < new Version("1.1.0"))
            {
                throw new Exception("Your WiFi module firmware does not support the scanner feature. Please contact Jalrobex Support (support@focuser-vendor.example) for assistance upgrading.");
            }

            // The Scanning state has no case in LoadNextResult. Timer ticks do nothing until the
            // 5-second window in OnTimedEvent passes and moves the machine to Started.
            loadstate = NetworkLoadStates.Scanning;
            WiFiScanInProgress = true;
            ScanStartTime = DateTime.Now;
            ScanTimer.Start();
            // The list is cleared after the timer starts. This is safe only because ticks do
            // nothing for the first 5 seconds of a scan.
            FoundNetworks.Clear();

            var cmd = "<F1";
            cmd += "WIFISCAN>";

            SendCommand(cmd, CmdResponseOptions.SET, "requesting a WiFi scan", CMD_RESPONSE_TIMEOUT);
        }

        public void AdvanceNetworkBuffer()
        {
            // Moves the hub's scan buffer to the next network. The reply only acknowledges this;
            // the network itself is read with GETNET.
            var cmd = "<F1";
            cmd += "LOADNET>";

            SendCommand(cmd, CmdResponseOptions.SET, "requesting loading the next scan into the buffer", CMD_RESPONSE_TIMEOUT);
        }

        public void GetTheBufferedNetwork()
        {
            var cmd = "<F1";
            cmd += "GETNET>";

            // The lock is set before sending so that a fast reply cannot clear it before it is
            // raised. The command is sent without waiting; the reply is picked up by
            // ParseScanResponse on a later tick.
            ScanLocked = true;
            focuserCommunicator.SendString(cmd, null);
        }

        #endregion

        #region TCP/IP related calls

        /// <summary>
        /// Provides a means to set the Hub's IP address if known. Otherwise the GetIPAddresses methods should be used to determine which IP's were detected on the network.
        /// </summary>
        public string SavedIPAddress
        {
            get => focuserCommunicator.EthernetEndPoint.Address.ToString();
            set
            {
                // IPAddress.Parse throws on text that is not an address, before anything is
                // stored.
                focuserCommunicator.EthernetEndPoint.Address = IPAddress.Parse(value);

                try
                {
                    SettingsStorage.SetSetting(pIPAddress, value);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(ex);
                }
            }
        }

        public List<PortData> AvailibleSerialPorts => Jalrobex.FocusLynx.PortUtils.PortManagement.GetPorts();

        public List<string> AvailibleEthernetIPs
        {
            get
            {
                var devices = new List<string>();
                lock (NetworkDiscovery.CachedDevices)
                foreach (DiscoveredDevice dev in NetworkDiscovery.CachedDevices)
                {
                    // Wired hubs are discovery replies that mention FOCUSLYNX but not WIFI. WiFi
                    // hubs are matched in AvailibleWiFiIPs, so a reply lands in only one of the
                    // two lists.
                    if (dev.Message.Contains("FOCUSLYNX") && dev.Message.Contains("WIFI") == false)
                    {
                        devices.Add(dev.Address.ToString());
                    }
                }

                return devices;
            }
        }

        public List<string> AvailibleWiFiIPs
        {
            get
            {
                var devices = new List<string>();
                lock (NetworkDiscovery.CachedDevices)
                foreach (DiscoveredDevice dev in NetworkDiscovery.CachedDevices)
                {
                    if (dev.Message.Contains("OPTECWIFI") || dev.Message.Contains("WIFIFOCUSLYNX"))
                    {
                        devices.Add(dev.Address.ToString());
                    }
                }

                return devices;
            }
        }

        #endregion
    }
}
