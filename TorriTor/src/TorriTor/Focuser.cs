/*
 * Keeps one focuser's view of its hub as three cached reports (config, status and temperature
 * compensation) and turns IFocuser calls into hub commands. The parse handlers replace a cached
 * report when the hub sends one and signal the matching AutoResetEvent; Request sends a query and
 * blocks on that event. Setters call Send, which needs a connected hub and waits for the hub's
 * acknowledgement, and only afterwards write the new value into the cache, so a command that
 * throws leaves the cache unchanged. Preset names, the temperature offset and the unique ID live
 * in the hub's settings store, under keys prefixed with the focuser number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using CrossCOM.Utilities;
using FocusLynx.DataTypes;
using Jalrobex.Interfaces;
using static Jalrobex.FocusLynx.Logging;

namespace TorriTor
{
    /// <summary>
    /// One of the two focusers of a hub. Readings come from the last config, status and
    /// temperature compensation reports; changes go to the hub as "&lt;F1...&gt;" or "&lt;F2...&gt;" commands
    /// and update the cached report once the hub acknowledges them.
    /// </summary>
    public class Focuser : IFocuser
    {
        private readonly FocusLynxHubV3 hub;
        /// <summary>
        /// The integer value of number forms the digit after "F" in every command, as well as the
        /// prefix of setting keys and names.
        /// </summary>
        private readonly FocuserNumber number;

        internal Focuser(FocuserNumber focuserNumber, FocusLynxHubV3 parentHub)
        {
            number = focuserNumber;
            hub = parentHub;
        }

        /// <summary>
        /// The reports start as default-constructed objects, so getters return their defaults until
        /// the first report arrives. Parsing replaces the whole object instead of editing it.
        /// </summary>
        internal FocuserConfig LastFocuserConfig { get; private set; } = new FocuserConfig();
        internal FocuserStatus LastFocuserStatus { get; private set; } = new FocuserStatus();
        internal FocuserTempComp LastFocuserTempComp { get; private set; } = new FocuserTempComp();

        /// <summary>
        /// Each event is set once its report has been parsed. AutoResetEvent lets exactly one
        /// waiting Request through per Set.
        /// </summary>
        internal AutoResetEvent ConfigReceivedEvent { get; } = new AutoResetEvent(false);
        internal AutoResetEvent StatusReceivedEvent { get; } = new AutoResetEvent(false);
        internal AutoResetEvent TempCompReceivedEvent { get; } = new AutoResetEvent(false);

        #region Parsing

        /// <summary>
        /// These handlers use the event-handler signature. e must be a
        /// FocuserDataReceivedEventArgs; otherwise the cast throws and Parse logs the error.
        /// </summary>
        internal void ParseConfigData(object sender, EventArgs e) => Parse(e, lines => LastFocuserConfig = new FocuserConfig(lines), ConfigReceivedEvent);

        internal void ParseStatusData(object sender, EventArgs e) => Parse(e, lines => LastFocuserStatus = new FocuserStatus(lines), StatusReceivedEvent);

        internal void ParseTempCompData(object sender, EventArgs e) => Parse(e, lines => LastFocuserTempComp = new FocuserTempComp(lines), TempCompReceivedEvent);

        private static void Parse(EventArgs e, Action<List<string>> build, AutoResetEvent received)
        {
            // Runs on the receive thread, so a bad report is logged and never thrown.
            try
            {
                // The cached report is replaced only after its constructor succeeds, and the event
                // is set only after that. A malformed report therefore keeps the old data and
                // leaves a waiting Request to time out.
                build(((FocuserDataReceivedEventArgs)e).ReceivedLines);
                received.Set();
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Sends "&lt;Fn" + word + value + "&gt;" and waits for the acknowledgement kind given.
        /// </summary>
        private void Send(string word, string value, CmdResponseOptions reply, string purpose)
        {
            CheckConnected();
            // Example: focuser 1 with value "001234" sends "<F1" + word + "001234>". SendCommand
            // waits for the given reply kind within CMD_RESPONSE_TIMEOUT.
            hub.SendCommand("<F" + (int)number + word + value + ">", reply, purpose + " on focuser " + (int)number, FocusLynxHubV3.CMD_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Asks the hub for a fresh report and waits until it has been parsed.
        /// </summary>
        private void Request(string word, AutoResetEvent received)
        {
            // The event is reset before sending so that an earlier Set nobody consumed cannot
            // satisfy this wait with a stale report.
            received.Reset();
            // The query goes straight through the communicator instead of SendCommand. Completion
            // is detected only by the parse handler setting the event.
            hub.focuserCommunicator.SendString("<F" + (int)number + word + ">", null);
            // A full report gets twice the command timeout; if it does not arrive in time, the
            // caller gets a TimeoutException.
            if (!received.WaitOne(FocusLynxHubV3.CMD_RESPONSE_TIMEOUT * 2))
            {
                throw new TimeoutException("Timed out waiting for the reply to " + word + " from focuser " + (int)number + ".");
            }
        }

        private void CheckConnected()
        {
            if (!Connected)
            {
                throw new ASCOM.NotConnectedException("Focuser " + (int)number + " of hub " + hub.HubID + " is not connected.");
            }
        }

        private static void CheckRange(long value, long min, long max, string name)
        {
            // Both bounds are inclusive. The parameters are long so that both int and uint values
            // fit.
            if (value < min || value > max)
            {
                throw new ASCOM.InvalidValueException($"{name} {value} is outside the range {min} to {max}.");
            }
        }

        private static void CheckMode(char mode)
        {
            // The comparison is on char codes, so lowercase 'a' and 'F' are both rejected.
            if (mode < 'A' || mode > 'E')
            {
                throw new ASCOM.InvalidValueException("Temperature compensation mode " + mode + " is not one of A to E.");
            }
        }

        private static string Flag(bool on) => on ? "1" : "0";

        /// <summary>
        /// Example: -42 with "0000" gives "-0042", and 0 gives "+0000"; the sign is always written.
        /// </summary>
        private static string Signed(int value, string digits) => (value < 0 ? "-" : "+") + Math.Abs(value).ToString(digits, CultureInfo.InvariantCulture);

        public void Move(int position)
        {
            CheckConnected();
            // The upper bound is MaxStep from the cached config, and it is checked before anything
            // is sent.
            CheckRange(position, 0, MaxStep, "Position");
            // Positions are zero-padded to six digits, so 1234 becomes "001234".
            Send(CommandStrings.MoveAbsolute, position.ToString("000000"), CmdResponseOptions.M, "moving");
            // The cache is updated optimistically after the acknowledgement. IsMoving is true
            // unless the target equals the current position, until the next status report
            // overwrites both.
            LastFocuserStatus.TargetPosSteps = position;
            LastFocuserStatus.IsMoving = position != LastFocuserStatus.CurrentPosSteps;
        }

        public void Halt()
        {
            Send(CommandStrings.Halt, "", CmdResponseOptions.HALTED, "halting");
            // IsMoving is cleared at once after the HALTED acknowledgement instead of waiting for
            // a status report.
            LastFocuserStatus.IsMoving = false;
        }

        public void Home()
        {
            Send(CommandStrings.Home, "", CmdResponseOptions.H, "homing");
            LastFocuserStatus.IsHoming = true;
        }

        public void Center()
        {
            Send(CommandStrings.Center, "", CmdResponseOptions.M, "centering");
            LastFocuserStatus.IsMoving = true;
        }

        /// <summary>
        /// Tells the hub that the focuser is now at position, without moving it.
        /// </summary>
        public void Sync(int position)
        {
            CheckConnected();
            CheckRange(position, 0, MaxStep, "Position");
            Send(CommandStrings.SetCurrentPosition, position.ToString("000000"), CmdResponseOptions.SET, "syncing the position");
            // Current and target are both set, so the cached status shows the focuser standing at
            // the synced position.
            LastFocuserStatus.CurrentPosSteps = LastFocuserStatus.TargetPosSteps = position;
        }

        public void SetMaxStep(int maxStep)
        {
            // The range 1..999999 keeps the value within the six digits it is padded to.
            CheckRange(maxStep, 1, 999999, "Max step");
            Send(CommandStrings.SetMaximumPosition, maxStep.ToString("000000"), CmdResponseOptions.SET, "setting the max step");
            LastFocuserConfig.MaxPosition = maxStep;
        }

        /// <summary>
        /// Returns the hub's settings for this focuser to their factory values and reads them back.
        /// </summary>
        public void ResetDefaults()
        {
            // After the reset, all three reports are re-read one after another, each waiting for
            // its own event. If one times out, the reports read before it are already refreshed.
            Send(CommandStrings.ResetSettings, "", CmdResponseOptions.SET, "resetting to defaults");
            Request(CommandStrings.GetConfiguration, ConfigReceivedEvent);
            Request(CommandStrings.GetStatus, StatusReceivedEvent);
            Request(CommandStrings.GetTemperatureCompensationReport, TempCompReceivedEvent);
        }

        public void SetTempCompMode(char mode)
        {
            CheckMode(mode);
            Send(CommandStrings.SetTemperatureCompensationMode, mode.ToString(), CmdResponseOptions.SET, "setting the temperature compensation mode");
            LastFocuserConfig.TempCompMode = mode;
        }

        public int GetTempCoeffValue(char mode)
        {
            CheckMode(mode);
            var config = LastFocuserConfig;
            // mode - 'A' indexes the five presets; for example, 'C' gives 2 and so TempCompC.
            return new[] { config.TempCompA, config.TempCompB, config.TempCompC, config.TempCompD, config.TempCompE }[mode - 'A'];
        }

        public void SetTempCoeff(char mode, int coefficient)
        {
            CheckMode(mode);
            CheckRange(coefficient, -9999, 9999, "Coefficient");
            // Example: mode 'B' with -15 sends "B-0015".
            Send(CommandStrings.SetTemperatureCoefficient, mode + Signed(coefficient, "0000"), CmdResponseOptions.SET, "setting a temperature coefficient");
            switch (mode)
            {
                case 'A': LastFocuserConfig.TempCompA = coefficient; break;
                case 'B': LastFocuserConfig.TempCompB = coefficient; break;
                case 'C': LastFocuserConfig.TempCompC = coefficient; break;
                case 'D': LastFocuserConfig.TempCompD = coefficient; break;
                // The default branch is reached only for 'E', because CheckMode has already
                // rejected everything outside A to E.
                default: LastFocuserConfig.TempCompE = coefficient; break;
            }
        }

        public int GetTempCompIntercept(char mode)
        {
            CheckMode(mode);
            var tempComp = LastFocuserTempComp;
            return new[] { tempComp.TempIntA, tempComp.TempIntB, tempComp.TempIntC, tempComp.TempIntD, tempComp.TempIntE }[mode - 'A'];
        }

        public void SetTempCompIntercept(char mode, int intercept)
        {
            CheckMode(mode);
            CheckRange(intercept, -32766, 32766, "Intercept");
            // Example: mode 'A' with 250 sends "A+00250". The intercept is not cached locally; the
            // report is fetched again instead, so the getter reads the hub's value.
            Send(CommandStrings.SetTempCompIntercept, mode + Signed(intercept, "00000"), CmdResponseOptions.SET, "setting a temperature compensation intercept");
            Request(CommandStrings.GetTemperatureCompensationReport, TempCompReceivedEvent);
        }

        /// <summary>
        /// The preset names are not kept by the hub but in the hub's settings.
        /// </summary>
        public string GetTempCoeffName(char mode)
        {
            CheckMode(mode);
            // Example: focuser 2, mode C reads the key "Focuser2 TempCoeffNameC" and returns
            // "Preset C" when nothing is stored.
            return hub.SettingsStorage.GetSetting(SettingKey("TempCoeffName" + mode), "Preset " + mode);
        }

        public void SetTempCoeffName(char mode, string name)
        {
            CheckMode(mode);
            hub.SettingsStorage.SetSetting(SettingKey("TempCoeffName" + mode), name);
        }

        private string SettingKey(string name) => "Focuser" + (int)number + " " + name;

        #endregion

        #region Settings

        public string Nickname
        {
            get => LastFocuserConfig.Nickname;
            set
            {
                // The nickname is sent as given. The cache changes only after the hub acknowledges
                // it.
                Send(CommandStrings.SetDeviceNickname, value, CmdResponseOptions.SET, "setting the nickname");
                LastFocuserConfig.Nickname = value;
            }
        }

        public string DeviceType
        {
            get => LastFocuserConfig.DeviceType;
            set
            {
                Send(CommandStrings.SetDeviceType, value, CmdResponseOptions.SET, "setting the device type");
                LastFocuserConfig.DeviceType = value;
            }
        }

        /// <summary>
        /// The device types this hub offers.
        /// </summary>
        public List<SelectableFocuser> DeviceTypes => hub.AvailibleDevices;

        public bool BacklashCompEnabled
        {
            get => LastFocuserConfig.BacklashCompEnabled;
            set
            {
                Send(CommandStrings.SetBacklashCompensationEnabled, Flag(value), CmdResponseOptions.SET, "setting backlash compensation");
                LastFocuserConfig.BacklashCompEnabled = value;
            }
        }

        public uint BacklashCompSteps
        {
            get => LastFocuserConfig.BacklashCompSteps;
            set
            {
                // The range 0..255 fits the three-digit field, so 7 is sent as "007".
                CheckRange(value, 0, 255, "Backlash steps");
                Send(CommandStrings.SetBacklashCompensationSteps, value.ToString("000"), CmdResponseOptions.SET, "setting backlash steps");
                LastFocuserConfig.BacklashCompSteps = value;
            }
        }

        public bool Reverse
        {
            // Reverse is read from the status report, not from the config.
            get => LastFocuserStatus.ReverseOn;
            set
            {
                Send(CommandStrings.SetReverse, Flag(value), CmdResponseOptions.SET, "setting reverse");
                LastFocuserStatus.ReverseOn = value;
            }
        }

        public bool TempCompAtStart
        {
            get => LastFocuserConfig.TempCompAtStart;
            set
            {
                Send(CommandStrings.SetTemperatureCompensationAtStart, Flag(value), CmdResponseOptions.SET, "setting temperature compensation at start");
                LastFocuserConfig.TempCompAtStart = value;
            }
        }

        public bool CanHomeOnStart => LastFocuserConfig.CanHomeAtStart;

        public bool HomeOnStart
        {
            get => LastFocuserConfig.HomeAtStart;
            set
            {
                Send(CommandStrings.SetHomeOnStart, Flag(value), CmdResponseOptions.SET, "setting home on start");
                LastFocuserConfig.HomeAtStart = value;
            }
        }

        public char TempCompMode => LastFocuserConfig.TempCompMode;

        /// <summary>
        /// Degrees added to the probe's reading; kept in the hub's settings.
        /// </summary>
        public double TemperatureOffset
        {
            // The offset is parsed and written with the invariant culture, so a value such as 1.5
            // is stored as "1.5" whatever the system locale. When nothing is stored, the offset is
            // 0.
            get => double.Parse(hub.SettingsStorage.GetSetting(SettingKey("TemperatureOffset"), "0"), CultureInfo.InvariantCulture);
            set => hub.SettingsStorage.SetSetting(SettingKey("TemperatureOffset"), value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The focuser's Alpaca unique ID, made once and kept in the hub's settings.
        /// </summary>
        public Guid InstanceUUID
        {
            get
            {
                var saved = hub.SettingsStorage.GetSetting(SettingKey("UniqueID"));
                // Text that is missing or is not a valid GUID falls through. A new ID is then
                // generated and stored, so later reads return the same value.
                if (Guid.TryParse(saved, out var id))
                {
                    return id;
                }

                id = Guid.NewGuid();
                hub.SettingsStorage.SetSetting(SettingKey("UniqueID"), id.ToString());
                return id;
            }
        }

        #endregion

        #region Status

        public bool Connected
        {
            get => hub.IsHubConnected;
            set
            {
                // Connecting either focuser connects the whole hub, and disconnecting either one
                // disconnects the hub and so the other focuser too. Setting the current state does
                // nothing.
                if (value && !hub.IsHubConnected)
                {
                    hub.ConnectHub();
                }
                else if (!value && hub.IsHubConnected)
                {
                    hub.DisconnectHub();
                }
            }
        }

        public int Position
        {
            get
            {
                // Position and IsMoving need a connection. IsHomed, IsHoming and
                // RemoteInOutAttached below return the cache without that check.
                CheckConnected();
                return LastFocuserStatus.CurrentPosSteps;
            }
        }

        public bool IsMoving
        {
            get
            {
                CheckConnected();
                return LastFocuserStatus.IsMoving;
            }
        }

        public bool IsHomed => LastFocuserStatus.IsHomed;
        public bool IsHoming => LastFocuserStatus.IsHoming;
        public bool RemoteInOutAttached => LastFocuserStatus.RemoteInOutAttached;

        /// <summary>
        /// Only device types starting with 'O' can home.
        /// </summary>
        public bool CanHome => DeviceType.StartsWith('O');

        public bool TempCompAvailable => LastFocuserStatus.TempProbeAttached;

        /// <summary>
        /// The probe's reading plus the temperature offset; throws when no probe is attached.
        /// </summary>
        public double Temperature
        {
            get
            {
                CheckConnected();
                if (!TempCompAvailable)
                {
                    throw new ASCOM.NotImplementedException("Temperature (no probe attached)");
                }

                // Example: a reading of 20.3 with an offset of -0.5 returns 19.8.
                return LastFocuserStatus.CurrentTempC + TemperatureOffset;
            }
        }

        public bool TempComp
        {
            get
            {
                CheckConnected();
                return LastFocuserConfig.TempCompEnabled;
            }
            set
            {
                Send(CommandStrings.SetTemperatureCompensationEnabled, Flag(value), CmdResponseOptions.SET, "setting temperature compensation");
                LastFocuserConfig.TempCompEnabled = value;
            }
        }

        public bool Absolute => true;
        public int MaxStep => LastFocuserConfig.MaxPosition;
        /// <summary>
        /// MaxIncrement equals MaxStep, so a single move may span the whole range.
        /// </summary>
        public int MaxIncrement => MaxStep;

        /// <summary>
        /// Microns per step. The hub takes and reports it in thousandths of a micron.
        /// </summary>
        public double StepSize
        {
            get => LastFocuserTempComp.Stepsize;
            set
            {
                // Microns are scaled by 1000 and rounded. For example, 2.5 becomes 2500 and is
                // sent as "002500", while 0.0004 rounds to 0 and is rejected.
                CheckRange((long)Math.Round(value * 1000), 1, 999999, "Step size");
                Send(CommandStrings.SetFocuserStepSize, Math.Round(value * 1000).ToString("000000", CultureInfo.InvariantCulture), CmdResponseOptions.SET, "setting the step size");
                // Nothing is written to the cache here. The report is re-read instead, because the
                // getter takes Stepsize from it.
                Request(CommandStrings.GetTemperatureCompensationReport, TempCompReceivedEvent);
            }
        }

        #endregion

        #region Driver information

        public string Name => "FocusLynx Focuser " + (int)number;
        public string Description => "Focuser " + (int)number + " of FocusLynx hub " + hub.HubID;
        public string DriverInfo => "TorriTor focuser hub driver";
        /// <summary>
        /// ToString(3) keeps the major, minor and build parts of the assembly version.
        /// </summary>
        public string DriverVersion => typeof(Focuser).Assembly.GetName().Version.ToString(3);
        public short InterfaceVersion => 3;
        /// <summary>
        /// A new empty list is returned on each call, and Action below throws for any name.
        /// </summary>
        public IList<string> SupportedActions => new List<string>();

        public string Action(string actionName, string actionParameters) => throw new ASCOM.NotImplementedException("Action " + actionName);
        public void CommandBlind(string command, bool raw = false) => throw new ASCOM.NotImplementedException("CommandBlind");
        public bool CommandBool(string command, bool raw = false) => throw new ASCOM.NotImplementedException("CommandBool");
        public string CommandString(string command, bool raw = false) => throw new ASCOM.NotImplementedException("CommandString");

        #endregion
    }
}
