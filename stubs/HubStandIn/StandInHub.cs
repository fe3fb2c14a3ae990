// Stands in for the focuser hub device: a test and development stand-in, not the real firmware.
// It speaks the hub's text protocol on TCP (wired Ethernet 9760, WiFi module 9761) and answers the
// UDP discovery broadcast, keeping one simulated hub with two focusers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HubStandIn
{
    public sealed class StandInHub : IDisposable
    {
        private const string DiscoveryQuery = "Discovery: Who is out there?";
        private const double StepsPerSecond = 2000.0;
        private const string HubFirmware = "2.7.2";
        private const string WiFiFirmware = "2.2.0";

        // Error lines must not contain a reply header word (STATUS, CONFIG, ...), because the
        // library looks for those before it looks for "ER=".
        private const string ErrUnknown = "ER=1 Unknown command";
        private const string ErrValue = "ER=2 Invalid value";
        private const string ErrTarget = "ER=3 No such focuser";

        private static readonly string[] FocuserWordList =
        {
            "GETCONFIG", "GETSTATUS", "GETTCI", "MA", "HALT", "HOME", "CENTER", "SCCP", "SCNN", "SCDT", "SCTE", "SCTM",
            "SCTC", "SCTS", "SCBE", "SCBS", "SCHS", "REVERSE", "SETMAX", "SETINT", "SETFSS", "RESET",
        };

        private static readonly string[] HubWordList =
        {
            "GETHUBINFO", "GETHIP", "GETWIP", "GETDEV", "GETVER", "GETNET", "SCLB", "SWSS", "SWSM", "SWSK", "SWWI",
            "SWPS", "WIFIDEFAULTS", "WIFIRESET", "WIFISCAN", "LOADNET", "SIPS", "SIPRST", "SETSIP", "SETHSM", "SETHSG",
            "SETHSD", "SAVEIP", "SETWIP", "SETWSM", "SETWSG", "SETWSD", "SAVEWF", "REBOOT",
        };

        // Longest first, so a word that starts with a shorter word is still matched whole.
        private static readonly string[] WordsLongestFirst = FocuserWordList.Concat(HubWordList).OrderByDescending(w => w.Length).ToArray();
        private static readonly HashSet<string> FocuserWords = new HashSet<string>(FocuserWordList);
        private static readonly string[] DeviceTypes = { "ZZ", "OA", "OB", "FA", "FB", "FD", "FF" };

        /// <summary>
        /// A WiFi scan in this stub always finds these same four networks with fixed signal
        /// strengths, while a real hub's scan reports whatever networks its radio picks up.
        /// </summary>
        private static readonly ScanNetwork[] ScanNetworks =
        {
            new ScanNetwork("StandInNet", 13, 1, 92), new ScanNetwork("Observatory", 9, 1, 71),
            new ScanNetwork("GuestOpen", 0, 1, 54), new ScanNetwork("OldRouter", 1, 1, 33),
        };

        private readonly int wiredPort, wifiPort, discoveryPort;
        private readonly object clientsGate = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<Thread> threads = new List<Thread>();
        private TcpListener wiredListener, wifiListener;
        private Socket discoverySocket;
        private volatile bool stopping;

        // Hub state: both TCP ports reach the same hub, so every field below is guarded by gate.
        private readonly object gate = new object();
        private readonly FocuserState[] focusers = { new FocuserState(1), new FocuserState(2) };
        private int ledBrightness = 50;
        private WiFiNetwork wifi = WiFiNetwork.Defaults();
        private readonly string[] pendingSsid = new string[2];
        private readonly string[] pendingKey = new string[4];
        private string pendingMode;
        private int? pendingWepIndex;
        private int scanId;
        private int scanIndex = -1;
        private IpSettings wiredIp = IpSettings.WiredDefaults();
        private IpSettings wifiIp = IpSettings.WiFiDefaults();

        public StandInHub(int wiredPort = 9760, int wifiPort = 9761, int discoveryPort = 30303)
        {
            this.wiredPort = wiredPort;
            this.wifiPort = wifiPort;
            this.discoveryPort = discoveryPort;
        }

        /// <summary>
        /// Binds both TCP listeners and the UDP discovery socket on all addresses, then returns.
        /// </summary>
        public void Start()
        {
            try
            {
                wiredListener = CreateListener(wiredPort);
                wifiListener = CreateListener(wifiPort);
                discoverySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                discoverySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                discoverySocket.EnableBroadcast = true;
                discoverySocket.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
            }
            catch
            {
                Dispose(); // frees whatever was already bound
                throw;
            }

            StartThread(() => AcceptLoop(wiredListener));
            StartThread(() => AcceptLoop(wifiListener));
            StartThread(DiscoveryLoop);
        }

        /// <summary>
        /// Closes every open client connection but keeps listening, like a network drop.
        /// </summary>
        public void DropConnections()
        {
            TcpClient[] open;
            lock (clientsGate)
            {
                open = clients.ToArray();
                clients.Clear();
            }

            foreach (TcpClient client in open)
            {
                try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
                client.Close();
            }
        }

        /// <summary>
        /// Stops listening and closes everything; the ports are free afterwards.
        /// </summary>
        public void Dispose()
        {
            if (stopping)
            {
                return;
            }

            stopping = true;
            try { wiredListener?.Stop(); } catch { }
            try { wifiListener?.Stop(); } catch { }
            try { discoverySocket?.Close(); } catch { }
            DropConnections();

            Thread[] running;
            lock (clientsGate)
            {
                running = threads.ToArray();
            }

            foreach (Thread thread in running)
            {
                thread.Join(1000);
            }
        }

        /// <summary>
        /// SO_REUSEADDR lets a quick restart rebind while old connections sit in TIME_WAIT. On
        /// Windows that is the default behaviour. On Linux .NET already sets SO_REUSEADDR on every
        /// TCP bind, while setting ReuseAddress (or ExclusiveAddressUse = false) also adds
        /// SO_REUSEPORT, which would let a second stand-in bind the same port unnoticed.
        /// </summary>
        private static TcpListener CreateListener(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            if (OperatingSystem.IsWindows())
            {
                listener.ExclusiveAddressUse = false;
            }

            listener.Start();
            return listener;
        }

        private void StartThread(ThreadStart work)
        {
            var thread = new Thread(work) { IsBackground = true };
            lock (clientsGate)
            {
                threads.RemoveAll(t => !t.IsAlive);
                threads.Add(thread);
            }

            thread.Start();
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    continue; // After Stop() the loop condition ends it.
                }

                lock (clientsGate)
                {
                    if (stopping)
                    {
                        client.Close();
                        return;
                    }

                    clients.Add(client);
                }

                StartThread(() => ClientLoop(client));
            }
        }

        /// <summary>
        /// One reader per connection. Commands may arrive several per read or split across reads.
        /// </summary>
        private void ClientLoop(TcpClient client)
        {
            var buffer = new byte[512];
            var pending = new StringBuilder();
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                int count;
                while (!stopping && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.Latin1.GetString(buffer, 0, count));
                    foreach (string command in ExtractCommands(pending))
                    {
                        byte[] reply = Encoding.ASCII.GetBytes(HandleCommand(command));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch
            {
                // A disconnect or a dropped connection ends this client quietly.
            }
            finally
            {
                lock (clientsGate)
                {
                    clients.Remove(client);
                }

                client.Close();
            }
        }

        /// <summary>
        /// Takes every complete "&lt;...&gt;" out of the buffer and drops bytes outside the brackets.
        /// An incomplete command stays in the buffer for the next read.
        /// </summary>
        private static List<string> ExtractCommands(StringBuilder pending)
        {
            var commands = new List<string>();
            string text = pending.ToString();
            int end;
            while ((end = text.IndexOf('>')) >= 0)
            {
                int start = text.LastIndexOf('<', end);
                if (start >= 0)
                {
                    commands.Add(text.Substring(start + 1, end - start - 1));
                }

                text = text.Substring(end + 1);
            }

            int open = text.LastIndexOf('<');
            pending.Clear().Append(open < 0 || text.Length - open > 256 ? string.Empty : text.Substring(open));
            return commands;
        }

        /// <summary>
        /// Answers each discovery query with one reply for the wired hub and one for its WiFi module.
        /// </summary>
        private void DiscoveryLoop()
        {
            var buffer = new byte[1024];
            byte[] wiredReply = Encoding.ASCII.GetBytes("FOCUSLYNX Hub");
            byte[] wifiReply = Encoding.ASCII.GetBytes("WIFIFOCUSLYNX Module");
            while (!stopping)
            {
                try
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int count = discoverySocket.ReceiveFrom(buffer, ref sender);
                    if (Encoding.ASCII.GetString(buffer, 0, count).Contains(DiscoveryQuery))
                    {
                        discoverySocket.SendTo(wiredReply, sender);
                        discoverySocket.SendTo(wifiReply, sender);
                    }
                }
                catch
                {
                    // Closed on Dispose; other errors are ignored.
                }
            }
        }

        /// <summary>
        /// Handles the text between "&lt;" and "&gt;", e.g. "F1MA001500", and returns the reply lines.
        /// </summary>
        private string HandleCommand(string command)
        {
            if (command.Length < 2 || command[0] != 'F' || (command[1] != '1' && command[1] != '2' && command[1] != 'H'))
            {
                return ErrUnknown + "\n";
            }

            string rest = command.Substring(2);
            string word = WordsLongestFirst.FirstOrDefault(w => rest.StartsWith(w, StringComparison.Ordinal));
            string reply;
            if (word == null)
            {
                reply = ErrUnknown;
            }
            else if (FocuserWords.Contains(word) && command[1] == 'H')
            {
                reply = ErrTarget;
            }
            else
            {
                string value = rest.Substring(word.Length);
                lock (gate)
                {
                    reply = FocuserWords.Contains(word)
                        ? HandleFocuserCommand(focusers[command[1] - '1'], word, value)
                        : HandleHubCommand(word, value);
                }
            }

            return reply.EndsWith('\n') ? reply : reply + "\n";
        }

        private string HandleFocuserCommand(FocuserState f, string word, string value)
        {
            DateTime now = DateTime.UtcNow;
            f.Advance(now);
            int n = 0;
            bool none = value.Length == 0;
            bool flag = value == "0" || value == "1";
            bool on = value == "1";
            switch (word)
            {
                case "GETCONFIG": return none ? Config(f) : ErrValue;
                case "GETSTATUS": return none ? Status(f) : ErrValue;
                case "GETTCI": return none ? TempComp(f) : ErrValue;
                case "MA": return Apply(TryDigits(value, 6, out n) && n <= f.MaxPos, () => f.MoveTo(n, now), "M");
                case "CENTER": return Apply(none, () => f.MoveTo(f.MaxPos / 2, now), "M");
                case "HALT": return Apply(none, f.Halt, "HALTED");
                case "HOME": return Apply(none, () => f.StartHoming(now), "H");
                case "SCCP": return Apply(TryDigits(value, 6, out n) && n <= f.MaxPos, () => f.Sync(n));
                case "SCNN": return Apply(value.Length >= 1 && value.Length <= 16 && IsPrintable(value) && !value.Contains(" = "), () => f.Nickname = value);
                case "SCDT": return Apply(DeviceTypes.Contains(value), () => f.DeviceType = value);
                case "SCTM": return Apply(IsModeLetter(value), () => f.TcMode = value[0]);
                case "SCTC": return Apply(TrySigned(value, 4, out n), () => f.Coefficients[value[0] - 'A'] = n);
                case "SETINT": return Apply(TrySigned(value, 5, out n) && Math.Abs(n) <= 32767, () => f.Intercepts[value[0] - 'A'] = n);
                // Backlash settings are only stored and reported in this stub, and no move adds
                // backlash steps, while a real hub with backlash compensation on adds the extra
                // steps when it changes direction.
                case "SCBS": return Apply(TryDigits(value, 3, out n) && n <= 255, () => f.BacklashSteps = n);
                case "SETMAX": return Apply(TryDigits(value, 6, out n) && n >= 1, () => f.MaxPos = n);
                case "SETFSS": return Apply(TryDigits(value, 6, out n) && n >= 1, () => f.StepSize = n);
                case "RESET": return Apply(none, f.ResetSettings);
                // Temperature compensation is only stored and reported in this stub, and no code
                // moves the focuser while it is on, while a real hub moves the focuser as the
                // temperature changes.
                case "SCTE": return Apply(flag, () => f.TempComp = on);
                case "SCTS": return Apply(flag, () => f.TcAtStart = on);
                case "SCBE": return Apply(flag, () => f.Backlash = on);
                case "SCHS": return Apply(flag, () => f.HomeOnStart = on);
                default: return Apply(flag, () => f.Reverse = on); // REVERSE
            }
        }

        private string HandleHubCommand(string word, string value)
        {
            int n = 0;
            bool none = value.Length == 0;
            switch (word)
            {
                case "GETHUBINFO": return none ? HubInfo() : ErrValue;
                case "GETHIP": return none ? IpBlock("HUB IP INFO", wiredIp, false) : ErrValue;
                case "GETWIP": return none ? IpBlock("WIFI IP INFO", wifiIp, true) : ErrValue;
                case "GETDEV": return none ? "PROFILES\nDevices = {\"devs\":[" + string.Join(",", DeviceTypes.Select(d => "\"" + d + "\"")) + "]}\nEND\n" : ErrValue;
                case "GETVER":
                    return none ? Block("VERSIONS", ("Board ID", "FocusLynx"), ("Main FWV", HubFirmware), ("OneLynx ", "1.0.0"),
                        ("WiFi FWV", WiFiFirmware), ("Hand FWV", "1.0.0"), ("Web FWV ", "1.0.0"), ("Alpaca V", "1.0.0")) : ErrValue;
                case "GETNET": return none ? ScanInfo() : ErrValue;
                case "SCLB": return Apply(TryDigits(value, 3, out n) && n <= 100, () => ledBrightness = n);
                case "SWSS": return Apply(SetChunk(pendingSsid, value, false));
                case "SWSK": return Apply(SetChunk(pendingKey, value, true));
                case "SWSM": return Apply(IsModeLetter(value), () => pendingMode = value);
                case "SWWI": return Apply(TryDigits(value, 1, out n) && n <= 3, () => pendingWepIndex = n);
                // Pushed WiFi settings only change what HUB INFO reports, and no network is
                // joined; HubInfo always reports the module as attached and connected.
                case "SWPS": return Apply(none, PushPendingWiFi);
                case "WIFIDEFAULTS": return Apply(none, ResetWiFi);
                case "WIFISCAN": return Apply(none, () => { scanId++; scanIndex = -1; }); // the next LOADNET loads network 0
                case "LOADNET": return Apply(none, () => scanIndex = (scanIndex + 1) % ScanNetworks.Length);
                case "SIPRST": return Apply(none, () => wiredIp = IpSettings.WiredDefaults());
                // Saved IP settings only change the reported values in this stub, and the
                // listeners stay bound to all addresses on the same ports, while a real hub takes
                // up its new address.
                case "SAVEIP": return Apply(none, wiredIp.ApplyPending);
                case "SAVEWF": return Apply(none, wifiIp.ApplyPending);
                case "SETSIP": case "SETHSM": case "SETHSG": case "SETHSD": return Apply(wiredIp.SetPending(word.Substring(3), value));
                case "SETWIP": case "SETWSM": case "SETWSG": case "SETWSD": return Apply(wifiIp.SetPending(word.Substring(3), value));
                default: return none ? "SET" : ErrValue; // WIFIRESET, SIPS and REBOOT are only acknowledged.
            }
        }

        /// <summary>
        /// Applies a valid value and returns the acknowledgement, or returns the error line.
        /// </summary>
        private static string Apply(bool valid, Action apply = null, string ack = "SET")
        {
            if (!valid)
            {
                return ErrValue;
            }

            apply?.Invoke();
            return ack;
        }

        /// <summary>
        /// Stores a chunk of up to 16 characters of a pending SSID or key. The first character is
        /// the chunk index; chunk 0 starts a new value.
        /// </summary>
        private static bool SetChunk(string[] parts, string value, bool firstMayBeEmpty)
        {
            if (value.Length < 1 || value[0] < '0' || value[0] - '0' >= parts.Length)
            {
                return false;
            }

            string chunk = value.Substring(1);
            if (chunk.Length > 16 || !IsPrintable(chunk) || (value[0] == '0' && chunk.Length == 0 && !firstMayBeEmpty))
            {
                return false;
            }

            if (value[0] == '0')
            {
                Array.Clear(parts);
            }

            parts[value[0] - '0'] = chunk;
            return true;
        }

        /// <summary>
        /// SWPS: the pending SSID, key, mode and WEP index become the reported WiFi settings.
        /// </summary>
        private void PushPendingWiFi()
        {
            wifi.Ssid = pendingSsid[0] != null ? string.Concat(pendingSsid) : wifi.Ssid;
            wifi.Key = pendingKey[0] != null ? string.Concat(pendingKey) : wifi.Key;
            wifi.Mode = pendingMode ?? wifi.Mode;
            wifi.WepIndex = pendingWepIndex ?? wifi.WepIndex;
            ClearPendingWiFi();
        }

        private void ResetWiFi()
        {
            wifi = WiFiNetwork.Defaults();
            wifiIp = IpSettings.WiFiDefaults();
            ClearPendingWiFi();
        }

        private void ClearPendingWiFi()
        {
            Array.Clear(pendingSsid);
            Array.Clear(pendingKey);
            pendingMode = null;
            pendingWepIndex = null;
        }

        private string Config(FocuserState f)
        {
            int[] c = f.Coefficients;
            return Block("CONFIG" + f.Number, ("Nickname", f.Nickname), ("Max Pos ", Int(f.MaxPos)), ("Dev Typ ", f.DeviceType),
                ("TComp ON", Flag(f.TempComp)), ("TempCo A", Int(c[0])), ("TempCo B", Int(c[1])), ("TempCo C", Int(c[2])),
                ("TempCo D", Int(c[3])), ("TempCo E", Int(c[4])), ("TC Mode ", f.TcMode.ToString()), ("BLC En  ", Flag(f.Backlash)),
                ("BLC Stps", Int(f.BacklashSteps)), ("LED Brt ", Int(ledBrightness)), ("TC@Start", Flag(f.TcAtStart)),
                ("HOnStart", Flag(f.HomeOnStart)));
        }

        private static string Status(FocuserState f)
        {
            bool homing = f.HomingUntil.HasValue;
            return Block("STATUS" + f.Number, ("Temp(C) ", f.TemperatureC.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)),
                ("TmpProbe", "1"), ("Curr Pos", Int(f.Position)), ("Targ Pos", Int(f.Target)), ("IsMoving", Flag(f.Moving || homing)),
                ("IsHoming", Flag(homing)), ("IsHomed ", Flag(f.Homed)), ("FFDetect", "0"), ("RemoteIO", "0"), ("Hnd Ctlr", "0"),
                ("Reverse ", Flag(f.Reverse)));
        }

        /// <summary>
        /// The hub's header is "TEMP COMP 1" (length 11, focuser digit at index 10).
        /// </summary>
        private static string TempComp(FocuserState f)
        {
            int[] i = f.Intercepts;
            return Block("TEMP COMP " + f.Number, ("TempIn A", Int(i[0])), ("TempIn B", Int(i[1])), ("TempIn C", Int(i[2])),
                ("TempIn D", Int(i[3])), ("TempIn E", Int(i[4])), ("StepSize", Int(f.StepSize)));
        }

        /// <summary>
        /// Read by position: each 8-character label plus " = " is the 11-character prefix the
        /// library skips. The fourth value is 0 when DHCP is on.
        /// </summary>
        private string HubInfo()
        {
            return Block("HUB INFO", ("Hub FVer", HubFirmware), ("Sleeping", "0"), ("Wired IP", wiredIp.Ip),
                ("DHCP Off", Flag(!wiredIp.Dhcp)), ("WF Atchd", "1"), ("WF Conn ", "1"), ("WF FVer ", WiFiFirmware),
                ("WF FV OK", "1"), ("WF SSID ", wifi.Ssid), ("WF IP   ", wifiIp.Ip), ("WF SecMd", wifi.Mode),
                ("WF SecKy", wifi.Key), ("WF WepKI", Int(wifi.WepIndex)));
        }

        /// <summary>
        /// The network in the scan buffer; before the first LOADNET of a scan that is network 0.
        /// </summary>
        private string ScanInfo()
        {
            int index = Math.Max(scanIndex, 0);
            ScanNetwork net = ScanNetworks[index];
            return Block("SCAN INFO", ("SC Index", Int(index)), ("Scan  ID", Int(scanId)), ("NetCount", Int(ScanNetworks.Length)),
                ("ScanSSID", net.Ssid), ("Sec Mode", Int(net.SecurityMode)), ("Net Type", Int(net.NetworkType)), ("Sig  Str", Int(net.Signal)));
        }

        private static string IpBlock(string header, IpSettings s, bool withConfigMode)
        {
            var items = new List<(string, string)>
            {
                ("Curr. IP", s.Ip), ("Cur Mask", s.Mask), ("Gateway ", s.Gateway), ("Pri. DNS", s.Dns1), ("Sec. DNS", s.Dns2),
                ("Def. IP ", s.StaticIp), ("Def.Mask", s.StaticMask), ("DHCP  On", Flag(s.Dhcp)), ("NetBIOS ", s.NetBios),
                ("MAC Addr", s.Mac),
            };
            if (withConfigMode)
            {
                items.Add(("Config M", "0"));
            }

            return Block(header, items.ToArray());
        }

        /// <summary>
        /// A header line, "key = value" lines and END, each ending with LF only.
        /// </summary>
        private static string Block(string header, params (string Key, string Value)[] items)
        {
            var sb = new StringBuilder(header).Append('\n');
            foreach ((string key, string value) in items)
            {
                sb.Append(key).Append(" = ").Append(value).Append('\n');
            }

            return sb.Append("END\n").ToString();
        }

        private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);

        private static string Flag(bool on) => on ? "1" : "0";

        private static bool IsModeLetter(string value) => value.Length == 1 && value[0] >= 'A' && value[0] <= 'E';

        private static bool IsPrintable(string value) => value.All(c => c >= ' ' && c <= '~');

        private static bool TryDigits(string value, int maxLength, out int number)
        {
            number = 0;
            if (value.Length < 1 || value.Length > maxLength || !value.All(c => c >= '0' && c <= '9'))
            {
                return false;
            }

            number = int.Parse(value, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// A mode letter A-E, a sign and up to maxDigits digits, e.g. "C-0012".
        /// </summary>
        private static bool TrySigned(string value, int maxDigits, out int number)
        {
            number = 0;
            if (value.Length < 3 || !IsModeLetter(value.Substring(0, 1)) || (value[1] != '+' && value[1] != '-')
                || !TryDigits(value.Substring(2), maxDigits, out number))
            {
                return false;
            }

            number = value[1] == '-' ? -number : number;
            return true;
        }

        private sealed class FocuserState
        {
            public FocuserState(int number)
            {
                Number = number;
                ResetSettings();
                Position = Target = number == 1 ? 0 : 32000;
                Homed = true;
            }

            public int Number { get; }
            public string Nickname, DeviceType;
            public int MaxPos, BacklashSteps, StepSize;
            public int[] Coefficients, Intercepts;
            public char TcMode;
            public bool TempComp, Backlash, TcAtStart, HomeOnStart, Reverse;
            /// <summary>
            /// The temperature stays at 21.5 °C because no code changes it, and Status always
            /// reports a probe as attached, while a real hub reports what its probe measures.
            /// </summary>
            public double TemperatureC = 21.5;

            public int Position, Target;
            public bool Moving, Homed;
            public DateTime? HomingUntil;
            private int moveFrom;
            private DateTime moveStart;

            /// <summary>
            /// Restores the power-on settings; the position is kept.
            /// </summary>
            public void ResetSettings()
            {
                Nickname = "Focuser " + Number;
                DeviceType = Number == 1 ? "OA" : "FA";
                MaxPos = Number == 1 ? 125440 : 65535;
                StepSize = Number == 1 ? 2159 : 1070;
                Coefficients = new[] { 86, 0, 0, 0, 0 };
                Intercepts = new int[5];
                TcMode = 'A';
                BacklashSteps = 40;
                Backlash = HomeOnStart = true;
                TempComp = TcAtStart = Reverse = false;
            }

            public void MoveTo(int target, DateTime now)
            {
                HomingUntil = null;
                moveFrom = Position;
                moveStart = now;
                Target = target;
                Moving = target != Position;
            }

            public void Halt()
            {
                Target = Position;
                Moving = false;
                HomingUntil = null;
            }

            /// <summary>
            /// Homing in this stub always finishes one second after it starts, whatever the
            /// distance, and then Advance sets the position to 0 without travelling, while a real
            /// focuser has to drive back to its home position.
            /// </summary>
            public void StartHoming(DateTime now)
            {
                Target = 0;
                Moving = Homed = false;
                HomingUntil = now.AddSeconds(1);
            }

            public void Sync(int position)
            {
                Position = Target = position;
                Moving = false;
            }

            /// <summary>
            /// Brings the position up to date for the time passed since the move or home began.
            /// </summary>
            public void Advance(DateTime now)
            {
                if (HomingUntil.HasValue && now >= HomingUntil.Value)
                {
                    HomingUntil = null;
                    Position = Target = 0;
                    Homed = true;
                }

                if (!Moving)
                {
                    return;
                }

                double travelled = (now - moveStart).TotalSeconds * StepsPerSecond;
                if (travelled >= Math.Abs(Target - moveFrom))
                {
                    Position = Target;
                    Moving = false;
                }
                else
                {
                    Position = moveFrom + Math.Sign(Target - moveFrom) * (int)travelled;
                }
            }
        }

        private sealed class WiFiNetwork
        {
            public string Ssid, Mode, Key;
            public int WepIndex;

            public static WiFiNetwork Defaults() => new WiFiNetwork { Ssid = "StandInNet", Mode = "B", Key = "standin-secret", WepIndex = 0 };
        }

        private sealed class IpSettings
        {
            public string Ip, Mask, Gateway, Dns1, Dns2, StaticIp, StaticMask, StaticGateway, NetBios, Mac;
            public bool Dhcp;
            private string pendingIp, pendingMask, pendingGateway;
            private bool? pendingDhcp;

            public static IpSettings WiredDefaults() => Create("192.168.1.100", "FOCUSLYNX", "00:04:A3:12:34:56");

            public static IpSettings WiFiDefaults() => Create("192.168.1.101", "FOCUSLYNXWIFI", "00:04:A3:12:34:57");

            private static IpSettings Create(string ip, string netBios, string mac) => new IpSettings
            {
                Ip = ip, Mask = "255.255.255.0", Gateway = "192.168.1.1", Dns1 = "192.168.1.1", Dns2 = "0.0.0.0",
                StaticIp = ip, StaticMask = "255.255.255.0", StaticGateway = "192.168.1.1", Dhcp = true,
                NetBios = netBios, Mac = mac,
            };

            /// <summary>
            /// Holds one pending value; what is "SIP"/"WIP" (address), "HSM"/"WSM" (mask),
            /// "HSG"/"WSG" (gateway) or "HSD"/"WSD" (DHCP flag).
            /// </summary>
            public bool SetPending(string what, string value)
            {
                if (what[2] == 'D')
                {
                    if (value != "0" && value != "1")
                    {
                        return false;
                    }

                    pendingDhcp = value == "1";
                    return true;
                }

                if (value.Split('.').Length != 4 || !IPAddress.TryParse(value, out IPAddress address)
                    || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    return false;
                }

                switch (what[2])
                {
                    case 'P': pendingIp = address.ToString(); break;
                    case 'M': pendingMask = address.ToString(); break;
                    default: pendingGateway = address.ToString(); break;
                }

                return true;
            }

            /// <summary>
            /// Makes the pending values the static ones; with DHCP off they become current too.
            /// </summary>
            public void ApplyPending()
            {
                StaticIp = pendingIp ?? StaticIp;
                StaticMask = pendingMask ?? StaticMask;
                StaticGateway = pendingGateway ?? StaticGateway;
                Dhcp = pendingDhcp ?? Dhcp;
                pendingIp = pendingMask = pendingGateway = null;
                pendingDhcp = null;
                if (!Dhcp)
                {
                    Ip = StaticIp;
                    Mask = StaticMask;
                    Gateway = StaticGateway;
                }
            }
        }

        private sealed record ScanNetwork(string Ssid, int SecurityMode, int NetworkType, int Signal);
    }
}
