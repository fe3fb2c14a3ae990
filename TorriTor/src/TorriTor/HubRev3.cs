/*
 * Represents one focuser hub. It builds a serial or network communicator from stored settings,
 * sends hub commands as bracketed text strings, and waits on reply events that the communicator's
 * parsed-data callbacks signal. Replies replace cached snapshots such as hub info, IP settings,
 * scan results and device types, and most properties read those snapshots, so they are only as
 * fresh as the last reply. ConnectHub must run before commands are useful. It resets the reply
 * events, requests configuration and status in a fixed, firmware-gated order, and throws on the
 * first missed reply. Timeouts and firmware errors live in shared volatile fields, and a
 * timer-driven state machine reads WiFi scan results one buffered network at a time.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using CrossCOM.Utilities;
using Newtonsoft.Json;
using Jalrobex.FocusLynx;
using Jalrobex.FocusLynx.Logging;
using FocuserManualResetEvent = TorriTor.FocusLynx.DataTypes.FocuserManualResetEvent;
using System.Timers;
using TorriTor.FocusLynx.DataTypes;

namespace TorriTor
{
    /// <summary>
    /// Object representing a single Hub and its properties. Includes both focusers, but not each focuser individually.
    /// </summary>
    public class HubRev3
    {
        #region Constants

        #region Private Constants

        /// <summary>
        /// Keys under which the connection method, COM port name, IP address and controller ID are
        /// kept in the settings provider.
        /// </summary>
        private const string pConnMeth = "ConnectionMethod";
        private const string pCOMPortName = "COM Port Name";
        private const string pIPAddress = "IP Address";
        /// <summary>
        /// Network ports passed to the network communicator. Wired ethernet uses the first and WiFi
        /// the second; the saved IP address is the same for both.
        /// </summary>
        private const string pWiredEthPort = "9760";
        private const string pWiFiEthPort = "9761";
        private const string pControllerID = "ControllerID";

        #endregion

        #region Internal Constants

        internal const string NoDeviceType = "ZZ";
        /// <summary>
        /// How long, in milliseconds, a command waits for its reply before it counts as a timeout.
        /// ConnectHub uses it only for the first configuration request and waits 4000 ms for every
        /// later request.
        /// </summary>
        internal const int CMD_RESPONSE_TIMEOUT = 2000;

        #endregion

        #region Public Constants

        #endregion

        #endregion

        #region Events

        #endregion

        #region Fields
        #region Volatile

        /// <summary>
        /// Count of consecutive timeouts. HandleTimeoutEvent increments it and ClearTimeoutCount
        /// zeroes it after any answered command. It is volatile because reply callbacks and command
        /// callers run on different threads.
        /// </summary>
        private volatile int timeoutCounter;
        /// <summary>
        /// Latest firmware error line, written by the error callback. It is only consumed when a
        /// later wait times out: it is reset to empty and thrown, so each stored error is reported
        /// once.
        /// </summary>
        private volatile string errorCodeReceived = "";

        #endregion

        /// <summary>
        /// The active communicator. SetupFocuserCommunicator replaces it whenever the connection
        /// method changes or a reconnect attempt runs, so callers should not keep their own
        /// reference to it.
        /// </summary>
        internal HubCommunicatorAsync focuserCommunicator;
        private ConnectionMethods connectionMethod;

        /// <summary>
        /// Serializes the scan state machine in LoadNextResult, because timer ticks can arrive on
        /// several thread-pool threads at once.
        /// </summary>
        private object lockscan = new object();

        /// <summary>
        /// Starts at Finished, so WiFiScanComplete reports true before any scan has been requested.
        /// </summary>
        private NetworkLoadStates loadstate = NetworkLoadStates.Finished;
        #endregion

        #region Properties

        #region WiFI Module closed source communication methods

        /// <summary>
        /// Sets the WiFi network security key. This key is sent in 16 character chunks and may be up to 64 characters in 4 chunks.
        /// </summary>
        /// <param name="key"></param>
        public void SetWiFiNetworkSecurityKey(string key)
        {
            // Keys outside 1 to 64 characters are rejected before anything is sent, so the hub
            // never receives a partial key from a rejected call.
            if (key.Length < 1 || key.Length > 64)
            {
                throw new ArgumentOutOfRangeException("The requested key (" + key + ") is out of the acceptable range of 1 to 64 characters.");
            }

            // The key goes out in up to four 16-character chunks numbered 0 to 3, each sent and
            // awaited before the next. Example: a 40-character key sends characters 0–15 as chunk
            // 0, then 16–31 as chunk 1 (40 is not under 32, so Substring(16,16)), then the last 8
            // as chunk 2 because 40 is under 48.
            string cmd = "<FHSWSK0";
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
                cmd = "<FHSWSK1";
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
            // Chunk 3 takes everything from index 48 onward; the 64-character limit keeps it at 16
            // characters or fewer.
            if (key.Length > 48)
            {
                cmd = "<FHSWSK3";

                cmd += key.Substring(48);
                cmd += ">";

                SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security key", CMD_RESPONSE_TIMEOUT);
            }

        }

        /// <summary>
        /// Sets the WiFi network wep key index. WEP is depricated, and this should not be used
        /// </summary>
        /// <param name="index"></param>
        public void SetWiFiNetworkWepKeyIndex(int index)
        {
            // Only indexes 0 to 3 are accepted, and the index is written as a single digit after
            // the command prefix.
            if (index < 0 || index > 3)
            {
                throw new ArgumentOutOfRangeException("The requested WEP Key Index (" + index + ") is not valid.");
            }

            string cmd = "<FHSWWI";
            cmd += index.ToString("0");
            cmd += ">";
            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi WEP key index", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Set the Wifi Network security key mode.  Just use mode D unless you know you need something different.
        /// </summary>
        public void SetWiFiNetworkSecurityMode(string mode)
        {
            // Only the letters A to E are accepted. GetWiFiMode gives the display text for each
            // letter.
            if (mode != "A" && mode != "B" && mode != "C" && mode != "D" && mode != "E")
            {
                throw new ArgumentOutOfRangeException("The requested security mode ("+mode+") is not available.");
            }

            string cmd = "<FHSWSM";
            cmd += mode;
            cmd += ">";
            SendCommand(cmd, CmdResponseOptions.SET, "setting WiFi security mode", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Sets the WiFi network SSID.  The SSID is sent in 16 byte chunks, and may be up to 32 characters in 2 chunks.
        /// </summary>
        /// <param name="newSSID"></param>
        public void SetWiFiNetworkSSID(string newSSID)
        {
            // SSIDs are limited to 1 to 32 characters and sent in at most two chunks. Example: a
            // 20-character SSID sends characters 0–15 as chunk 0, then the remaining 4 as chunk 1.
            if (newSSID.Length < 1 || newSSID.Length > 32)
            {
                throw new ArgumentOutOfRangeException("The requested SSID ("+newSSID+") is out of the acceptable range of 1 to 32 characters.");
            }

            string cmd = "<FHSWSS0";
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
        /// Pushes the pending WiFi setting changes to the WiFi module.
        /// </summary>
        public void WiFiPushChanges()
        {
            // The SSID, security mode, key and key index setters only send values to the module;
            // this command is what applies them.
            string cmd = "<FHSWPS>";
            SendCommand(cmd, CmdResponseOptions.SET, "pushing WiFi changes", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Resets the WiFi module to the default firmware settings.
        /// </summary>
        public void WiFiResetDefaults()
        {
            string cmd = "<FHWIFIDEFAULTS>";
            SendCommand(cmd, CmdResponseOptions.SET, "resetting WiFi defaults", CMD_RESPONSE_TIMEOUT);
        }

        #endregion

        #region Commands

        #region Ethernet

        /// <summary>
        /// Saves the current IP settings to the hub so they will be saved when the hub is power cycled
        /// </summary>
        public void SaveIPSettings()
        {
            // Same send, wait and counter logic as the timed SendCommand overload, except that the
            // command text is logged first.
            const string cmd = "<F1SIPS>";
            Logger.LogMessage("Saving new IP settings" + cmd);
            var responseEvent = new FocuserManualResetEvent(CmdResponseOptions.SET);
            focuserCommunicator.SendString(cmd, responseEvent);
            // A reply in time zeroes both timeout counters. Otherwise the event is marked as timed
            // out and HandleTimeoutEvent decides whether to throw.
            if (responseEvent.WaitOne(CMD_RESPONSE_TIMEOUT))
            {
                ClearTimeoutCount();
                return;
            }
            responseEvent.SetTimeoutOccurred();
            HandleTimeoutEvent();
        }

        /// <summary>
        /// Causes the Wired Ethernet module to reset, once it finishes resetting it will cause the communication status of the hub to change to reflect its new settings.
        /// </summary>
        public void ResetWiredEthernet()
        {
            // A null response event means the command is only sent. Nothing is awaited and the
            // timeout counter is left unchanged.
            SendCommand("<FHSIPRST>", null);
        }
        #endregion


        /// <summary>
        /// Configures the Wired Ethernet IP address, gateway, and subnet. Note that static DHCP can also be set here.  The hub 
        /// must be power cycled before these settings will take effect.
        /// </summary>
        /// <param name="staticIP">IP Address.</param>
        /// <param name="staticMask">Subnet Mask.</param>
        /// <param name="staticGateway">Gateway Address.</param>
        /// <param name="staticDHCPon">True to enable static DHCP, false for user specified IP address</param>
        public void ConfigureHubIPSettings(IPAddress staticIP, IPAddress staticMask, IPAddress staticGateway, bool staticDHCPon)
        {
            // Each address and the DHCP flag are sent and awaited in turn. The save command is
            // then sent without waiting, and the hub is disconnected because the new settings
            // apply only after a power cycle.
            SetIPValue("SETSIP", staticIP);
            SetIPValue("SETHSM", staticMask);
            SetIPValue("SETHSG", staticGateway);
            SetDHCPValue("SETHSD", staticDHCPon);

            SendCommand("<FHSAVEIP>", null);
            DisconnectHub();
        }

        /// <summary>
        /// Builds "&lt;FH", the command name, the dotted address text and "&gt;", then waits up to
        /// CMD_RESPONSE_TIMEOUT for a SET reply.
        /// </summary>
        internal void SetIPValue(string command, IPAddress IP)
        {
            var responseEvent = new FocuserManualResetEvent(CmdResponseOptions.SET);
            SendCommand("<FH" + command + IP.ToString() + ">", responseEvent);
        }

        /// <summary>
        /// Writes the flag as "1" or "0" directly after the command name and waits for a SET reply.
        /// </summary>
        internal void SetDHCPValue(string command, bool on)
        {
            var responseEvent = new FocuserManualResetEvent(CmdResponseOptions.SET);
            string val = on ? "1" : "0";
            SendCommand("<FH" + command + val + ">", responseEvent);
        }
        /// <summary>
        /// Configures the WiFi IP address, gateway, and subnet. Note that static DHCP can also be set here.  The hub 
        /// must be power cycled or the WiFi module must be reset before these settings will take effect.
        /// </summary>
        /// <param name="staticIP">IP Address.</param>
        /// <param name="staticMask">Subnet Mask.</param>
        /// <param name="staticGateway">Gateway Address.</param>
        /// <param name="staticDHCPon">True to enable static DHCP, false for user specified IP address</param>
        public void ConfigureWiFiIPSettings(IPAddress staticIP, IPAddress staticMask, IPAddress staticGateway, bool staticDHCPon)
        {
            // Same sequence as the wired version but with the WiFi command names, and the hub
            // stays connected afterwards.
            SetIPValue("SETWIP", staticIP);
            SetIPValue("SETWSM", staticMask);
            SetIPValue("SETWSG", staticGateway);
            SetDHCPValue("SETWSD", staticDHCPon);

            SendCommand("<FHSAVEWF>", null);
        }

        /// <summary>
        /// The LED brightness. Range (0-100%)
        /// </summary>
        public int LedBrightness
        {
            get
            {
                // The hub-wide brightness is read from focuser 1's last configuration reply, where
                // it is cached.
                return Focuser1.LastFocuserConfig.LedBrightness;
            }
        }
        
        #endregion
        #endregion

        #region Public Methods

        #region Commands

        public void SetLEDBrightness(int newVal)
        {
            // Values below 0 or above 100 throw. A value equal to the cached one returns without
            // sending anything.
            if (newVal < 0)
            {
                throw new ArgumentOutOfRangeException(newVal + " is out of range. LED Brightness must be greater than zero");
            }
            if (newVal > 100)
            {
                throw new ArgumentOutOfRangeException(newVal + " is out of range. LED Brightness must be less than or equal to 100");
            }

            if (newVal == Focuser1.LastFocuserConfig.LedBrightness)
            {
                return;
            }


            // Zero-padded to three digits, so 5 is sent as "<FHSCLB005>" and 100 as "<FHSCLB100>".
            String cmd = "<FHSCLB" + newVal.ToString("000") + ">";
            
            SendCommand(cmd, CmdResponseOptions.SET, "setting LED Brightness", CMD_RESPONSE_TIMEOUT);
            // The cache is updated as soon as SendCommand returns. A single timeout returns from
            // SendCommand without an exception, so the cached value can change even when the hub
            // did not answer.
            Focuser1.LastFocuserConfig.LedBrightness = newVal;
        }

        /// <summary>
        /// The version of the hub firmware
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                // These read-only properties return fields of the last hub info reply; before
                // ConnectHub they come from a default-constructed HubInfo.
                return LastHubInfo.HubFirmwareVersion;
            }
        }

        /// <summary>
        /// True if the hub is in sleep mode.
        /// </summary>
        public bool IsInSleepMode
        {
            get { return LastHubInfo.IsInSleepMode; }
        }

        /// <summary>
        /// The IP address of the wired ethernet module.
        /// </summary>
        public IPAddress WiredIPAddress
        {
            get { return LastHubInfo.WiredIPAddress; }
        }

        /// <summary>
        /// True if the WiFi module is attached via the USB header.
        /// </summary>
        public bool WiFiModuleAttached
        {
            get { return LastHubInfo.WiFiModuleAttached; }
        }

        /// <summary>
        /// True if the wifi module is attached and connected to a network.
        /// </summary>
        public bool WiFiModuleConnected
        {
            get { return LastHubInfo.WiFiModuleConnected; }
        }

        /// <summary>
        /// The firmware version of the Wifi module (if attached).
        /// </summary>
        public Version WiFiFirmwareVersion
        {
            get { return LastHubInfo.WiFiFirmwareVersion; }
        }

        /// <summary>
        /// True if the WiFi module (if attached) firmware version is compatible with this software.
        /// </summary>
        public bool WiFiFirmwareVersionOk
        {
            get
            {
                return LastHubInfo.WifiModFirmwareVersionOk;
            }
        }

        /// <summary>
        /// The currently configured wifi SSID (if WiFi module is attached).
        /// </summary>
        public string WiFiNetworkSSID
        {
            get { return LastHubInfo.WiFiNetworkSSID; }
            set
            {
                SetWiFiNetworkSSID(value);
            }
        }

        /// <summary>
        /// The IP address of the WiFi module (if attached).
        /// </summary>
        public IPAddress WiFiIPAddress
        {
            get { return LastHubInfo.WiFiIPAddress; }
        }

        /// <summary>
        /// The configured wifi security mode (if attached).
        /// </summary>
        public string WiFiNetworkSecurityMode
        {
            get { return LastHubInfo.WiFiNetworkSecurityMode; }
            set { SetWiFiNetworkSecurityMode(value); }
        }

        /// <summary>
        /// The wifi security key (if attached).
        /// </summary>
        public string WiFiNetworkSecurityKey
        {
            get { return LastHubInfo.WiFiNetworkSecurityKey; }
            set { SetWiFiNetworkSecurityKey(value); }
        }

        /// <summary>
        /// The index of the wep key (if attached).
        /// </summary>
        public int WiFiNetworkWepKeyIndex
        {
            get { return LastHubInfo.WiFiNetworkWepKeyIndex; }
            set { SetWiFiNetworkWepKeyIndex(value); }
        }
        
        /// <summary>
        /// General status of the WiFi module if attached
        /// </summary>
        public string WiFiStatus
        {
            get
            {
                // Checks run in order: attached, then firmware compatible, then connected. The
                // first failing check decides the text.
                if (!WiFiModuleAttached) return "WiFi Module Not Attached";
                if (!WiFiFirmwareVersionOk) return "Incompatible Firmware Version";
                if (!WiFiModuleConnected) return "Communication Problem";
                return "Connected and Functioning Properly";
            }
        }

        /// <summary>
        /// The COM port to use for 'serial' connection via a Prolific USB interface to the hub.  NOT for direct serial RS232.
        /// </summary>
        public string COMPortName
        {
            get
            {
                return focuserCommunicator.ComPortName;
            }
            set
            {
                // Changing the port while connected throws. Otherwise the name goes to the
                // communicator at once and to settings storage, where a failure is only logged.
                // SetupFocuserCommunicator reads it back from storage when it rebuilds.
                if (focuserCommunicator.IsConnected)
                {
                    throw new InvalidOperationException(
                        "You cannot change the COM Port Name while the hub is connected.");
                }
                Logger.LogMessage("Setting COM Port to " + value + " and storing in profile.");
                focuserCommunicator.ComPortName = value;
                try
                {
                    SettingsStorage.SetSetting(pCOMPortName, value);
                }
                catch (Exception e)
                {
                    Logger.LogMessage(e);
                }
            }
        }

        /// <summary>
        /// True if DHCP is ON for the wired or wireless module of the hub
        /// </summary>
        public bool DHCPOn
        {
            get { return LastHubInfo.IsDHCPOn; }
        }

        public void PerformWiFiScan()
        {
            // A scan needs an attached module with firmware at least 1.1.0. Either failed check
            // throws before any scan state changes.
            if (!WiFiModuleAttached)
            {
                throw new Exception("The WiFi module must be attached in order to use the WiFi scanner.");
            }

            if (WiFiFirmwareVersion < new Version("1.1.0"))
            {
                throw new Exception("Your WiFi module firmware does not support the scanner feature. Please contact Jalrobex Support (support@focuser-vendor.example) for assistance upgrading.");
            }
            // Scan state is set and the timer started before the request goes out, and results
            // from any earlier scan are discarded. OnTimedEvent ignores ticks until 5 seconds
            // after ScanStartTime.
            loadstate = NetworkLoadStates.Scanning;
            WiFiScanInProgress = true;
            ScanStartTime = DateTime.Now;
            ScanTimer.Start();
            FoundNetworks.Clear();
            string cmd = "<F1";
            cmd += "WIFISCAN>";
            SendCommand(cmd, CmdResponseOptions.SET, "requesting a WiFi scan", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Advances the network buffer to the next network result buffer.  This is an advanced command, and you likely do not need to use it.
        /// </summary>
        public void AdvanceNetworkBuffer()
        {
            // Moves the hub's scan buffer to the next result. The SET reply is awaited like any
            // other timed command.
            string cmd = "<F1";
            cmd += "LOADNET>";
            SendCommand(cmd, CmdResponseOptions.SET, "requesting loading the next scan into the buffer", CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Requests the currently buffered network scan result. Used internally by the WiFi scanner.
        /// </summary>
        public void GetTheBufferedNetwork()
        {
            string cmd = "<F1";
            cmd += "GETNET>";
            // ScanLocked is raised before sending and cleared by ParseScanResponse when the result
            // arrives. The send does not wait, so LoadNextResult polls the flag on later ticks
            // instead.
            ScanLocked = true;
            focuserCommunicator.SendString(cmd, null);
        }

        /// <summary>
        /// The IP address saved in the settings storage for ethernet connection to the FocusLynx
        /// </summary>
        public string SavedIPAddress
        {
            get
            {
                // Both accessors act on the communicator's ethernet endpoint. In the setter,
                // IPAddress.Parse throws FormatException on bad text before anything is stored,
                // and a storage failure is only logged.
                return focuserCommunicator.EthernetEndPoint.Address.ToString();
            }
            set
            {
                focuserCommunicator.EthernetEndPoint.Address = IPAddress.Parse(value);
                try
                {
                    SettingsStorage.SetSetting(pIPAddress, value);
                }
                catch (Exception e)
                {
                    Logger.LogMessage(e);
                }
            }
        }

        /// <summary>
        /// List of available (not nessicarily valid) serial ports.
        /// </summary>
        public String[] AvailibleSerialPorts
        {
            // Names come from the serial communicator's static list, whether or not a hub answers
            // on any of them.
            get { return SerialCommunicatorAsync.AvailibleConnectionStrings; }
        }

        /// <summary>
        /// The availible network devices discoverd over the network with the discovery client.
        /// </summary>
        public List<string> AvailibleEthernetIPs
        {
            get
            {
                List<string> ips = new List<string>();
                // The shared discovery cache is locked while it is walked, so concurrent updates
                // cannot change it mid-loop. Wired hubs are the entries whose message has the hub
                // marker text and lacks "WIFI".
                lock (NetworkDiscovery.CachedDevices)
                foreach (var cacheDevice in NetworkDiscovery.CachedDevices)
                {
                    if (cacheDevice.Message.Contains("FOCUSLYNX") && !cacheDevice.Message.Contains("WIFI"))
                    {
                        ips.Add(cacheDevice.Address.ToString());
                    }
                }
                return ips;
            }
        }

        /// <summary>
        /// The availible WiFi devices discoverd over the network with the discovery client.
        /// </summary>
        public List<string> AvailibleWiFiIPs
        {
            get
            {
                List<string> ips = new List<string>();
                // Same locked walk as AvailibleEthernetIPs, keeping entries whose message contains
                // either of the two WiFi markers.
                lock (NetworkDiscovery.CachedDevices)
                foreach (var cacheDevice in NetworkDiscovery.CachedDevices)
                {
                    if (cacheDevice.Message.Contains("OPTECWIFI") || cacheDevice.Message.Contains("WIFIFOCUSLYNX"))
                    {
                        ips.Add(cacheDevice.Address.ToString());
                    }
                }
                return ips;
            }
        }


        #endregion

        #region Proprietary Properties
        /// <summary>
        /// Clears out the settings storage dictionary, for when the driver is uninstalled.
        /// </summary>
        public void ClearSettings()
        {
            // Empties every setting in the provider, including connection method, port, address
            // and controller ID. Later rebuilds then fall back to their defaults.
            SettingsStorage.Clear();
        }

        /// <summary>
        /// The instance of the underlying hardware/
        /// </summary>
        public int InstanceID { get; private set; }

        /// <summary>
        /// Provider for persisted settings. The constructor uses an in-memory dictionary when none
        /// is passed in.
        /// </summary>
        internal ISettingsProvider SettingsStorage { get; private set; }

        private ILoggingProvider Logger { get; }

        /// <summary>
        /// The selected connection method.
        /// </summary>
        public ConnectionMethods ConnectionMethod
        {
            get
            {
                return connectionMethod;
            }
            set
            {
                Logger.LogMessage("Setting Connection method to " + value.ToString());
                // Setting the current value does nothing, even while connected. Setting a
                // different value while connected throws.
                if (value == connectionMethod)
                {
                    Logger.LogMessage("New connection method was same as current connection method. No action taken.");
                    return;
                }
                if (focuserCommunicator.IsConnected)
                {
                    throw new InvalidOperationException(
                        "Focuser hub must be disconnected to change connection method.");
                }
                // The new method is stored, then the communicator is rebuilt so that the next
                // ConnectHub uses the matching transport.
                connectionMethod = value;
                try
                {
                    SettingsStorage.SetSetting(pConnMeth, value.ToString());
                }
                catch (Exception e)
                {
                    Logger.LogMessage(e);
                }
                SetupFocuserCommunicator();
            }
        }

        /// <summary>
        /// This object contains the methods and properties specific to focuser 1.
        /// </summary>
        public Focuser Focuser1 { get; private set; }
        /// <summary>
        /// This object contains the methods and properties specific to focuser 2.
        /// </summary>
        public Focuser Focuser2 { get; private set; }

        /// <summary>
        /// The list of availible focusers filtered by the devices reported including external devices.
        /// </summary>
        public List<SelectableFocuser> AvailibleDevices { get; internal set; } = new List<SelectableFocuser>();

        /// <summary>
        /// A property used to indicate to a negociation thread that a scan cannot be loaded at the moment.
        /// </summary>
        public bool ScanLocked { get; private set; }

        /// <summary>
        /// True while HandleConnectionTimeout is retrying. ConnectHub clears it on success, and it
        /// keeps IsHubConnected true during the retries.
        /// </summary>
        internal bool ReconnectInProgress { get; private set; }

        /// <summary>
        /// If true, we are connected to the hub.
        /// </summary>
        public bool IsHubConnected
        {
            get { 
                // Reports false while ConnectHub is still running its handshake. During a
                // reconnect it reports true even if the communicator itself is down.
                if (focuserCommunicator == null)
                {
                    return false;
                } 

                if (Connecting)
                {
                    return false;
                }
                else
                {
                    return focuserCommunicator.IsConnected || ReconnectInProgress;
                }
                  
            }
        }

        /// <summary>
        /// Ticks every 250 ms on thread-pool threads while scan results are being read. Each tick
        /// runs OnTimedEvent.
        /// </summary>
        private System.Timers.Timer ScanTimer = new System.Timers.Timer { Interval = 250, AutoReset = true };

        /// <summary>
        /// Network count taken from the latest scan result added to the list. It starts at 99, so
        /// LoadNextResult keeps advancing until the first added result supplies the real count.
        /// </summary>
        private volatile int foundnetworks = 99;
        /// <summary>
        /// Scan results collected so far, at most one per network index. PerformWiFiScan clears the
        /// list at the start of each scan.
        /// </summary>
        public List<WiFiScan> FoundNetworks = new List<WiFiScan>();

        /// <summary>
        /// True if focuser 1 is connected.
        /// </summary>
        public bool Focuser1Connected { get; set; }

        /// <summary>
        /// True if focuser 2 is connected.
        /// </summary>
        public bool Focuser2Connected { get; set; }

        /// <summary>
        /// Feature set for the detected controller board. SetControllerID replaces it, and
        /// ConnectHub falls back to the classic variant on firmware older than 2.7.0.
        /// </summary>
        public IHubFeatures HubController { get; private set; } = new FocusLynxClassic();
        #endregion
        #endregion

        #region IHubV2Code

        #region Fields

        /// <summary>
        /// Each reply type has its own auto-reset event. The event is set by its parser and
        /// consumed by a single wait in ConnectHub, which resets most of them first so a stale
        /// signal cannot satisfy a new wait.
        /// </summary>
        private readonly AutoResetEvent hubInfoReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent scanReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent wiFiSettingsReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent wiredSettingsReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent deviceTypesReceivedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent hubVersionReceivedEvent = new AutoResetEvent(false);
    
        #endregion
        #region Properties

        /// <summary>
        /// Each parser replaces these snapshots with a new object built from the received lines,
        /// rather than editing the existing one.
        /// </summary>
        internal HubInfo LastHubInfo { get; private set; } = new HubInfo();
        public WiFiScan LastWiFiScanResult { get; private set; } = new WiFiScan();
        public WiFiIPSettings LastWiFiIPSettings { get; private set; } = new WiFiIPSettings();
        public HubIPSettings LastHubIPSettings { get; private set; } = new HubIPSettings();
        public List<string> DeviceTypes { get; private set; } = new List<string>();
        #endregion
        #region Methods


        /// <summary>
        /// A missing settings provider or logger is replaced with a default before anything is
        /// logged or read.
        /// </summary>
        public HubRev3(int instanceID = 0, ISettingsProvider provider = null, ILoggingProvider logger = null)
        {
            InstanceID = instanceID;
            if (provider == null) provider = new InternalDictionaySettings();
            // Without a given logger, the class logs to the console.
            if (logger == null) logger = new ConsoleLoggingProvider();
            SettingsStorage = provider;
            Logger = logger;
            Logger.LogMessage(string.Format("Constructing device {0} class.", InstanceID));
            // The saved controller ID is restored with save set to false, so it is not written
            // back. Any failure leaves the default classic controller in place.
            string savedConnMeth = SettingsStorage.GetSetting(pConnMeth);
            try
            {
                SetControllerID(SettingsStorage.GetSetting(pControllerID), false);
            }
            catch
            {

            }

            // With no saved method the hub uses serial. Otherwise the stored enum name is parsed,
            // and unrecognized text makes Enum.Parse throw out of the constructor.
            if (String.IsNullOrEmpty(savedConnMeth))
            {
                connectionMethod = ConnectionMethods.Serial;
            }
            else
            {
                connectionMethod = (ConnectionMethods)Enum.Parse(typeof(ConnectionMethods), savedConnMeth ?? ConnectionMethods.Serial.ToString());
            }
            // Both focusers must exist before SetupFocuserCommunicator runs, because it subscribes
            // their parse methods to the communicator's events.
            Focuser1 = new Focuser(FocuserNumber.ONE, this);
            Focuser2 = new Focuser(FocuserNumber.TWO, this);
            SetupFocuserCommunicator();
            ScanTimer.Elapsed += OnTimedEvent;
            // Network discovery start-up failures are logged so that a network problem does not
            // stop construction.
            try
            {
                new NetworkDiscovery();
            }
            catch (Exception e)
            {
                Logger.LogMessage(e);
            }
        }

        private void SetupFocuserCommunicator()
        {
            // Every handler is unsubscribed from the old communicator before it is dropped, so a
            // discarded communicator cannot keep feeding replies into this hub. Errors during
            // removal or disconnect are swallowed.
            try
            {
                if (focuserCommunicator != null)
                {
                    focuserCommunicator.HubInfoReceived -= ParseHubInfo;
                    focuserCommunicator.WiFiIPSettingsReceived -= ParseWiFiIPSettings;
                    focuserCommunicator.WiredIPSettingsReceived -= ParseHubIPSettings;
                    focuserCommunicator.ScanResultReceived -= ParseScanResponse;
                    focuserCommunicator.FirmwareErrorOccurred -= FocuserCommunicator_FirmwareErrorOccurred;
                    focuserCommunicator.DeviceTypesRecieved -= ParseDeviceTypes;
                    focuserCommunicator.VersionDataRecieved -= ParseHubVersionData;
                    focuserCommunicator.Config1Received -= Focuser1.ParseConfigData;
                    focuserCommunicator.Config2Received -= Focuser2.ParseConfigData;
                    focuserCommunicator.Status1Received -= Focuser1.ParseStatusData;
                    focuserCommunicator.Status2Received -= Focuser2.ParseStatusData;
                    focuserCommunicator.TempComp1Received -= Focuser1.ParseTempCompData;
                    focuserCommunicator.TempComp2Received -= Focuser2.ParseTempCompData;
                    Logger.LogMessage(string.Format("Successfully removed event listeners for device {0}", InstanceID));
                }
            }
            catch
            {
                // ignored
            }
            try
            {
                if (focuserCommunicator != null)
                {
                    focuserCommunicator.DisconnectAndNullify();
                }
                focuserCommunicator = null;
            }
            catch { }
            // Missing stored settings fall back to fixed defaults for the port name and the
            // address.
            string connectionString = SettingsStorage.GetSetting(pCOMPortName) ?? "COM1";
            string savedIP = SettingsStorage.GetSetting(pIPAddress) ?? "192.168.1.100";
            // Wired and WiFi both use the network communicator and differ only in port. Every
            // other method, serial included, gets the serial communicator.
            switch (ConnectionMethod)
            {
                case ConnectionMethods.WiredEthernet:
                    focuserCommunicator = new EthernetCommunicatorAsync(savedIP, pWiredEthPort, Logger);
                    break;
                case ConnectionMethods.WiFi:
                    focuserCommunicator = new EthernetCommunicatorAsync(savedIP, pWiFiEthPort, Logger);
                    break;
                default:
                    focuserCommunicator = new SerialCommunicatorAsync(connectionString, Logger);
                    break;
            }

            // The same handler set is attached to the new communicator. This list must stay in
            // step with the removal list above, or handlers will be missed or doubled.
            focuserCommunicator.HubInfoReceived += ParseHubInfo;
            focuserCommunicator.WiFiIPSettingsReceived += ParseWiFiIPSettings;
            focuserCommunicator.WiredIPSettingsReceived += ParseHubIPSettings;
            focuserCommunicator.ScanResultReceived += ParseScanResponse;
            focuserCommunicator.FirmwareErrorOccurred += FocuserCommunicator_FirmwareErrorOccurred;
            focuserCommunicator.DeviceTypesRecieved += ParseDeviceTypes;
            focuserCommunicator.VersionDataRecieved += ParseHubVersionData;
            focuserCommunicator.Config1Received += Focuser1.ParseConfigData;
            focuserCommunicator.Config2Received += Focuser2.ParseConfigData;
            focuserCommunicator.Status1Received += Focuser1.ParseStatusData;
            focuserCommunicator.Status2Received += Focuser2.ParseStatusData;
            focuserCommunicator.TempComp1Received += Focuser1.ParseTempCompData;
            focuserCommunicator.TempComp2Received += Focuser2.ParseTempCompData;
            Logger.LogMessage(string.Format("Successfully added event listeners for device {0}", InstanceID));
        }


        /// <summary>
        /// A pending firmware error takes precedence: it is cleared and thrown as
        /// InvalidOperationException without counting a timeout.
        /// </summary>
        internal void HandleTimeoutEvent()
        {
            Logger.LogMessage("A timeout event occurred.", LogEventLevel.Warning);
            if (errorCodeReceived != string.Empty)
            {
                var error = errorCodeReceived;
                errorCodeReceived = string.Empty;
                throw new InvalidOperationException("The device returned the following error in response to a received command. " + error);
            }
            // The comparison sees the count before it is incremented. Ten consecutive timeouts
            // return silently, and the eleventh disconnects and throws.
            if (timeoutCounter++ >= 10)
            {
                focuserCommunicator.DisconnectAndNullify();
                throw new InvalidOperationException("Unable to communicate with device. The device " +
                        "has exceeded the maximum number of allowed consecutive timeouts." +
                        " Please check your cables to ensure a good clean connection. " +
                        "If the problem continues please contact Jalrobex Technical Support.");
            }
        }

        /// <summary>
        /// Send a command to the hub, while awaiting a response.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="resp"></param>
        /// <param name="purpose"></param>
        /// <param name="timeout"></param>
        internal void SendCommand(string cmd, CmdResponseOptions resp, string purpose, int timeout = CMD_RESPONSE_TIMEOUT)
        {
            // Waits up to timeout ms for a reply of kind resp. An answer clears the timeout
            // counters; otherwise HandleTimeoutEvent runs and may throw.
            var responseEvent = new FocuserManualResetEvent(resp);
            focuserCommunicator.SendString(cmd, responseEvent);
            if (responseEvent.WaitOne(timeout))
            {
                ClearTimeoutCount();
                return;
            }
            responseEvent.SetTimeoutOccurred();
            HandleTimeoutEvent();
        }
        /// <summary>
        /// With a null event the command is only sent. Otherwise the wait uses CMD_RESPONSE_TIMEOUT
        /// and the same counter handling as the timed overload.
        /// </summary>
        internal void SendCommand(string cmd, FocuserManualResetEvent responseEvent)
        {
            focuserCommunicator.SendString(cmd, responseEvent);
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

        #region Event Handlers / Parsers

        /// <summary>
        /// Each parser casts the args to FocuserDataReceivedEventArgs, builds a new snapshot from
        /// the received lines, and only then signals its event. A waiter therefore wakes after the
        /// snapshot is already in place.
        /// </summary>
        private void ParseHubInfo(object sender, System.EventArgs e)
        {
            Logger.LogMessage("Parsing HubInfo data", LogEventLevel.Debug);
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            LastHubInfo = new HubInfo(result);
            hubInfoReceivedEvent.Set();
        }

        private void ParseScanResponse(object sender, System.EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            LastWiFiScanResult = new WiFiScan(result);
            // Clearing ScanLocked lets LoadNextResult move from waiting to storing this result.
            ScanLocked = false;
            scanReceivedEvent.Set();
        }

        private void ParseWiFiIPSettings(object sender, System.EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            LastWiFiIPSettings = new WiFiIPSettings(result);
            wiFiSettingsReceivedEvent.Set();
        }

        private void ParseHubIPSettings(object sender, System.EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            LastHubIPSettings = new HubIPSettings(result);
            wiredSettingsReceivedEvent.Set();
        }

        private void ParseDeviceTypes(object sender, System.EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            try
            {
                // The device list arrives as JSON under the "Devices" key, in the JsonDeviceTypes
                // shape. Every reported designator is recorded, and the first profile whose
                // default designator matches it is added once.
                DataParser parser = new DataParser(result, " = ");
                var types = JsonConvert.DeserializeObject<JsonDeviceTypes>(parser.GetDataFromKey("Devices"));
                AvailibleDevices.Clear();
                DeviceTypes.Clear();
                foreach (var dev in types.devs)
                {
                    DeviceTypes.Add(dev);
                    if (FocuserProfiles.Focusers.Any(foc => foc.Default.Designator == dev) && !AvailibleDevices.Any(foc => foc.Default.Designator == dev))
                    {
                        SelectableFocuser found = FocuserProfiles.Focusers.First(foc => foc.Default.Designator == dev);
                        AvailibleDevices.Add(found);
                    }
                }
                // If no profile matched any reported designator, all known profiles are offered
                // instead.
                if (AvailibleDevices.Count == 0)
                {
                    AvailibleDevices = FocuserProfiles.Focusers;
                }
            }
            catch (Exception exc)
            {
                // On any parsing failure the event is not set, so ConnectHub's wait times out and
                // the connection attempt fails.
                Logger.LogMessage(exc);
                return;
            }
           
            deviceTypesReceivedEvent.Set();
        }

        private void ParseHubVersionData(object sender, EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            // The board ID from the version reply selects the controller, which is then persisted.
            var versions = new Jalrobex.FocusLynx.Hub.HubDataTypes.HubVersions(result);
            SetControllerID(versions.BoardID, true);
            hubVersionReceivedEvent.Set();
        }

        private void SetControllerID(string id, bool save = true)
        {
            // Only "LSI" and "ThirdLynx" select their own controllers. Null, empty or any other ID
            // ends with the classic controller.
            if (String.IsNullOrEmpty(id))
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

            // save is false only when restoring from settings during construction, so the stored
            // ID is not rewritten then.
            if (save)
            {
                try
                {
                    SettingsStorage.SetSetting(pControllerID, HubController.Controller.ToString());
                }
                catch (Exception e)
                {
                    Logger.LogMessage(e);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets both this class's counter and the communicator's own counter, so neither side
        /// keeps counting earlier timeouts.
        /// </summary>
        internal void ClearTimeoutCount()
        {
            focuserCommunicator.TimeoutCounter = 0;
            timeoutCounter = 0;
        }

        private void ClearCommErrors()
        {
            Logger.LogMessage(String.Format("Device {0} - Clearing communication error count", InstanceID), LogEventLevel.Verbose);
            ClearTimeoutCount();
        }

        private void FocuserCommunicator_FirmwareErrorOccurred(object sender, EventArgs e)
        {
            var responseArgs = (FocuserDataReceivedEventArgs)e;
            var result = responseArgs.ReceivedLines;
            // Only the first received line is kept. It is reported when the next wait times out.
            errorCodeReceived = result[0];
            Logger.LogMessage(String.Format("Device {0} - errorCodeReceved field set to: ", InstanceID) + errorCodeReceived, LogEventLevel.Warning);
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Connects to FocusLynx with all of the established settings
        /// </summary>
        /// <returns>True if successfully connected.</returns>
        public bool ConnectHub()
        {
            Logger.LogMessage(String.Format("Device {0} - Beginning Connection Sequence", InstanceID));
            // Connecting stays true until the finally block, so IsHubConnected reads false for the
            // whole handshake.
            Connecting = true;
            FocuserProfiles.InitLists();
            ClearCommErrors();
            // Reply events are reset so that signals left over from earlier traffic cannot satisfy
            // this handshake's waits.
            Focuser1.ConfigReceivedEvent.Reset();
            Focuser2.ConfigReceivedEvent.Reset();
            Focuser1.StatusReceivedEvent.Reset();
            Focuser2.StatusReceivedEvent.Reset();
            Focuser1.TempCompReceivedEvent.Reset();
            Focuser2.TempCompReceivedEvent.Reset();
            hubInfoReceivedEvent.Reset();
            wiFiSettingsReceivedEvent.Reset();
            wiredSettingsReceivedEvent.Reset();
            deviceTypesReceivedEvent.Reset();

            focuserCommunicator.CreateAndConnect();

            // Removing the handler before adding it keeps a single subscription across repeated
            // connects and reconnects.
            focuserCommunicator.ConnectionTimeout -= HandleConnectionTimeout;
            focuserCommunicator.ConnectionTimeout += HandleConnectionTimeout;

            errorCodeReceived = String.Empty;

            // Command spacing is cut to 50 ms for the handshake and restored to 100 ms in the
            // finally block, whether the handshake succeeds or fails.
            focuserCommunicator.MIN_MS_BETWEEN_CMDS = 50;

            try
            {
                // Each request is sent without a response event and checked through its parser's
                // reply event. A missed reply calls HandleConnectionFailureReport, which always
                // throws and ends the handshake. Focuser 1's configuration gets
                // CMD_RESPONSE_TIMEOUT and every later request gets 4000 ms.
                focuserCommunicator.SendString("<F1GETCONFIG>", null);
                if (!Focuser1.ConfigReceivedEvent.WaitOne(CMD_RESPONSE_TIMEOUT))
                {
                    HandleConnectionFailureReport("<F1GETCONFIG>");
                }

                focuserCommunicator.SendString("<F2GETCONFIG>", null);
                if (!Focuser2.ConfigReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F2GETCONFIG>");
                }

                focuserCommunicator.SendString("<F1GETSTATUS>", null);
                if (!Focuser1.StatusReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F1GETSTATUS>");
                }

                focuserCommunicator.SendString("<F2GETSTATUS>", null);
                if (!Focuser2.StatusReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<F2GETSTATUS>");
                }
                
                focuserCommunicator.SendString("<FHGETHUBINFO>", null);
                if (!hubInfoReceivedEvent.WaitOne(4000))
                {
                    HandleConnectionFailureReport("<FHGETHUBINFO>");
                }
                
                // Temperature compensation data is requested only when the hub firmware's major
                // version is 2 or higher.
                if (LastHubInfo.HubFirmwareVersion.Major != 1 && LastHubInfo.HubFirmwareVersion.Major >= 2)
                {
                    focuserCommunicator.SendString("<F1GETTCI>", null);
                    if (!Focuser1.TempCompReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<F1GETTCI>");
                    }

                    focuserCommunicator.SendString("<F2GETTCI>", null);
                    if (!Focuser2.TempCompReceivedEvent.WaitOne(4000))
                    {
                        HandleConnectionFailureReport("<F2GETTCI>");
                    }
                }
                
                // Version compares component by component, so 2.10.0 passes the 2.2.4 check. Both
                // the WiFi and the wired IP settings are fetched from 2.2.4 on.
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

                // From 2.7.0 the device list and board version are read, and the version reply
                // sets the controller. Older firmware gets the classic controller, which is also
                // saved to settings.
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

                //Fall back to preset FocusLynx Classic
                else
                {
                    HubController = new FocusLynxClassic();
                    SetControllerID(HubController.Controller.ToString(), true);
                }
            }
            catch (Exception e)
            {
                // Any failure closes the communicator, logs the message and rethrows the original
                // exception to the caller.
                focuserCommunicator.DisconnectAndNullify();
                Logger.LogMessage(string.Format("Device {0} - Error receiving status and configuration information from device while attempting to connect.", InstanceID) + Environment.NewLine + e.Message, LogEventLevel.Error);
                throw;
            }
            finally
            {
                focuserCommunicator.MIN_MS_BETWEEN_CMDS = 100;
                Connecting = false;
            }

            Logger.LogMessage(String.Format("Device {0} - Connection sequence completed successfully!", InstanceID));

            // Automatic refresh is switched on only after the handshake has finished without
            // throwing.
            focuserCommunicator.AutoRefreshDeviceInfo = true;
            // When no device list was received, all profiles are offered. Profiles having an "RT"
            // subtype are removed unless the controller is ThirdLynx.
            if(AvailibleDevices.Count == 0)
            {
                AvailibleDevices = FocuserProfiles.Focusers;
                if (HubController.Controller != Controllers.ThirdLynx)
                {
                    AvailibleDevices.RemoveAll(o => o.SubTypes.Any(s => s.Designator == "RT"));
                }
            }
            // The method always returns true; failures are reported only through exceptions.
            ReconnectInProgress = false;
            return true;
        }

        private void HandleConnectionFailureReport(string command)
        {
            // Always throws. A pending error containing "ERROR ID =" gets a message asking whether
            // the right kind of device is connected, and any other pending error is quoted with
            // the failed command. With no error pending, a TimeoutException names the command.
            if (errorCodeReceived != string.Empty)
            {
                var error = errorCodeReceived;
                errorCodeReceived = string.Empty;
                if (error.Contains("ERROR ID ="))
                {
                    throw new InvalidOperationException(
                        "Received a Gemini style error code in response to a FocusLynx command. Are you connected to a FocusLynx?");
                }
                else
                {
                    throw new InvalidOperationException(String.Format("Received an error code to command {0} while connecting. The error code is: {1}. This could mean that the Firmware is out of date.", command, error));
                }
            }
            throw new TimeoutException(String.Format("Timed out waiting for {0} while trying to connect. This likely means that the device connection method is incorrect or a physical connection has an issue.", command));
        }
        
        /// <summary>
        /// Disconnects from the hub.
        /// </summary>
        public void DisconnectHub()
        {
            Logger.LogMessage(String.Format("Disconnection from device {0} via command at: {1}", InstanceID, DateTime.Now));
            // Only the communicator is closed; cached snapshots and focuser data keep their last
            // values.
            focuserCommunicator.DisconnectAndNullify();
        }

        private void HandleConnectionTimeout()
        {
            // Dropped serial connections are only logged, with no reconnect attempt.
            if (ConnectionMethod == ConnectionMethods.Serial)
            {
                Logger.LogMessage(String.Format("Connection Dropped for device {0}, not retrying for serial connection", InstanceID), LogEventLevel.Error);
                return;
            }
            ReconnectInProgress = true;
            // Makes up to 15 attempts, each rebuilding the communicator from stored settings and
            // rerunning ConnectHub. A successful attempt ends the loop; a failed one throws, which
            // is caught and followed by a 10 ms pause before the next try.
            for (int i = 0; i < 15; i++)
            {
                Logger.LogMessage(String.Format("Connection Dropped for {0}, Retry attempt: ", InstanceID) + (i + 1), LogEventLevel.Error);
                try
                {
                    SetupFocuserCommunicator();
                    if (ConnectHub())
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                }
                catch
                {
                    Thread.Sleep(10);
                }
            }
            // Also cleared after the last failed attempt, so IsHubConnected then follows the
            // communicator alone.
            ReconnectInProgress = false;
        }

        /// <summary>
        /// Set only by ConnectHub for the length of its handshake.
        /// </summary>
        private bool Connecting { get; set; }
        #endregion


        /// <summary>
        /// Gets the human readable mode from a passed character as defined in the interfaces spec.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public string GetWiFiMode(char mode)
        {
            // Maps the letters accepted by SetWiFiNetworkSecurityMode to display text. Any other
            // character gives "Unknown mode".
            switch (mode)
            {
                case 'A':
                    {
                        return "Open (No Security)";
                    }
                case 'B':
                    {
                        return "WPA/2";
                    }
                case 'C':
                    {
                        return "WPA/2 With Key";
                    }
                case 'D':
                    {
                        return "WEP-40";
                    }
                case 'E':
                    {
                        return "WEP-104";
                    }
                default:
                    {
                        return "Unknown mode";
                    }
            }
        }

        /// <summary>
        /// Gets the human readable mode from a passed scan mode as defined in the interfaces spec.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public string GetWiFiScanMode(int mode)
        {
            // Codes 5, 9 and 13 all read as "WPA". Any code not listed gives "Unknown".
            switch (mode)
            {
                case 0:
                    {
                        return "Open";
                    }
                case 1:
                    {
                        return "WEP";
                    }
                case 5:
                case 9:
                case 13:
                    {
                        return "WPA";
                    }
                default:
                    {
                        return "Unknown";
                    }

            }
        }

        /// <summary>
        /// Returns the security mode from the scanned mode of a passed network.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public char GetScanSecurityMode(int mode)
        {
            // Turns a scan code into a letter for SetWiFiNetworkSecurityMode: 0 gives 'A' and 1
            // gives 'E'. Every other code, including 5, 9 and 13, gives 'B'.
            switch (mode)
            {
                case 0:
                    {
                        return 'A';
                    }
                case 1:
                    {
                        return 'E';
                    }
                case 5:
                case 9:
                case 13:
                    {
                        return 'B';
                    }
                default:
                    {
                        return 'B';
                    }
            }
        }
        #endregion

        /// <summary>
        /// Target type for the "Devices" JSON value: an object holding a devs array of designator
        /// strings.
        /// </summary>
        public class JsonDeviceTypes
        {
            public string[] devs { get; set; }
        }


        #region WiFi Scanner Implementation
        /// <summary>
        /// A function the scan timer calls periodically while a network scan is running.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Ticks do nothing for the first 5 seconds after PerformWiFiScan sets ScanStartTime.
            if (ScanStartTime.AddSeconds(5) < DateTime.Now)
            {
                if (WiFiScanInProgress)
                {
                    // The first step after the wait only loads the first result into the buffer.
                    // Later ticks read it through LoadNextResult. The flag is cleared before the
                    // advance waits for its reply, so ticks during that wait never advance again.
                    WiFiScanInProgress = false;
                    loadstate = NetworkLoadStates.Started;
                    AdvanceNetworkBuffer();
                    return;
                }
                else
                {
                    LoadNextResult();
                }
            }
        }
        /// <summary>
        /// An iterative function that is called from the next network scan result.
        /// </summary>
        private void LoadNextResult()
        {
            // The timer is stopped for each step and restarted at the end unless loading has
            // finished, so steps cannot pile up while a slow one runs.
            ScanTimer.Stop();
            lock (lockscan)
                switch (loadstate)
                {
                    // Started requests the buffered result; ScanLocked waits for its reply and
                    // stores it; LoadNext either advances the buffer or ends. Example: with 3
                    // networks found, the cycle repeats until FoundNetworks holds 3 distinct
                    // indexes, then moves to Finished.
                    case NetworkLoadStates.Started:
                        GetTheBufferedNetwork();
                        loadstate = NetworkLoadStates.ScanLocked;
                        break;
                    //Retrieving Network Results
                    case NetworkLoadStates.ScanLocked:
                        // While the reply is still pending, the state stays unchanged and the next
                        // tick checks again.
                        if (ScanLocked) break;
                        // A count of zero means no networks were found, so loading ends here.
                        if (LastWiFiScanResult.FoundNetworkCount == 0)
                        {
                            loadstate = NetworkLoadStates.Finished;
                            ScanTimer.Stop();
                            break;
                        }
                        // A result whose index is already in the list is not added again, so a
                        // repeated reply cannot inflate the list or the count.
                        if (!FoundNetworks.Where(p => p.CurrentNetworkIndex == LastWiFiScanResult.CurrentNetworkIndex).Any())
                        {
                            FoundNetworks.Add(LastWiFiScanResult);
                            foundnetworks = LastWiFiScanResult.FoundNetworkCount;
                        }
                        loadstate = NetworkLoadStates.LoadNext;
                        break;

                    case NetworkLoadStates.LoadNext:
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
                    case NetworkLoadStates.Finished:
                        break;
                }
            if (loadstate != NetworkLoadStates.Finished) ScanTimer.Start();
        }

        /// <summary>
        /// ScanStartTime records when PerformWiFiScan ran. WiFiScanInProgress stays true only until
        /// the first tick after the 5-second wait.
        /// </summary>
        private DateTime ScanStartTime { get; set; }
        private bool WiFiScanInProgress { get; set; }

        /// <summary>
        /// True if a scan is completed.
        /// </summary>
        public bool WiFiScanComplete
        {
            // True before any scan, after every reported network has been read, or when the scan
            // reported none.
            get { return loadstate == NetworkLoadStates.Finished; }
        }
        #endregion
        #endregion
    }
}
