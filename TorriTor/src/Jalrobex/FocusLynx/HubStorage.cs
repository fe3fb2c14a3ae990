/*
 * Keeps every loaded FocusLynx hub in one static table keyed by hub number, and maps each Alpaca
 * device number onto a hub and one of its two focusers. Constructing HubStorage fills that table
 * from a saved list of hub numbers. It always makes sure hub 0 exists. AddNewInstance and
 * RemoveInstance change the table and the saved list together and write the list back to disk. The
 * static members need the constructor to have run first, because Hubs is only created there.
 * ConfigureConnectionMode probes a serial port when a focuser will not connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossCOM.Utilities;
using Jalrobex.Cross.Utilities;
using TorriTor;

namespace Jalrobex.FocusLynx
{
    internal class HubStorage
    {
        /// <summary>
        /// The const datapath declared below is a compile-time constant, so it already has its
        /// value when this static field is initialised.
        /// </summary>
        private static readonly string dataPath = SettingsPaths.ApplicationDataPath + datapath;
        private const string datapath = @"/Jalrobex/FocuserData/";
        internal const string instanceDataFileName = "HubInstanceData.xml";


        internal const string FocuserData = "Focusers.xml";
        /// <summary>
        /// Hub numbers that are written to HubInstanceData.xml. The constructor, RemoveInstance and
        /// AddNewInstance keep this list in step with the keys of Hubs.
        /// </summary>
        private static List<int> KeysCache;

        public static int Count
        {
            get
            {
                // Throws if no HubStorage has been constructed yet, because Hubs is still null
                // then.
                return Hubs.Count;
            }
        }

        /// <summary>
        /// Only AUTO runs a probe; SERIAL and ETHERNET currently do nothing here.
        /// </summary>
        public static void ConfigureConnectionMode(int alpacaID, Interfaces.ConnectionMethods method, string connectionString)
        {
            switch (method)
            {
                case Interfaces.ConnectionMethods.AUTO:
                    TestSerial(alpacaID, connectionString);
                    break;
                case Interfaces.ConnectionMethods.SERIAL:
                    break;
                case Interfaces.ConnectionMethods.ETHERNET:
                    break;

            }

        }

        /// <summary>
        /// First it just tries to connect the focuser, and success ends the probe. On failure the
        /// cause is logged. A missing hub runs the FocusLynx test, while a loaded hub is checked
        /// for a TCF-S focuser.
        /// </summary>
        private static void TestSerial(int alpacaID, string connectionString)
        {
            try
            {
                GetFocuser(alpacaID).Connected = true;
                return;
            }
            catch (Exception ex)
            {
                Logging.LogMessage(ex);
                // Integer division gives the hub number; for example, Alpaca ID 5 gives hub 2.
                if (Hubs.GetValue(alpacaID / 2) is null)
                {
                    TestFocusLynx(connectionString);
                }
                else
                {
                    if (TestTCFS(connectionString))
                    {
                        // This replaces the connection error with one that names the detected
                        // TCF-S. Without a TCF-S, the original error is rethrown below.
                        throw new Exception("TCF-S Detected");
                    }
                }

                // A bare throw rethrows the original connect exception with its stack trace
                // intact.
                throw;
            }

        }

        private static bool TestFocusLynx(string connectionString)
        {
            using (System.IO.Ports.SerialPort focuserPort = new System.IO.Ports.SerialPort(connectionString, 115200))
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true once a device at 19200 baud answers "!" to FMMODE. The replies are only
        /// read within the 2.5 seconds after the wake step.
        /// </summary>
        private static bool TestTCFS(string connectionString)
        {
            using (System.IO.Ports.SerialPort tcfsport = new System.IO.Ports.SerialPort(connectionString, 19_200))
            {

                // Open is outside the try, so a port that cannot be opened throws out of this
                // method instead of returning false.
                tcfsport.Open();
                // Sends FWAKEE first. A read timeout or any other error in this step is swallowed
                // so that the mode polling still runs.
                try
                {
                    tcfsport.ReadTimeout = 200;
                    tcfsport.DiscardInBuffer();
                    tcfsport.DiscardOutBuffer();
                    tcfsport.Write("FWAKEE");
                    tcfsport.ReadLine();
                }
                catch
                {
                }

                tcfsport.DiscardInBuffer();
                tcfsport.DiscardOutBuffer();
                System.DateTime startTime = DateTime.Now;
                // An attempt that times out takes about 200 ms. A wrong reply adds a 100 ms pause,
                // so the port gets several tries before the 2.5 s limit.
                while (DateTime.Now.Subtract(startTime).TotalSeconds < 2.5)
                {
                    try
                    {
                        tcfsport.ReadTimeout = 200;
                        tcfsport.DiscardInBuffer();
                        tcfsport.DiscardOutBuffer();
                        tcfsport.WriteLine("FMMODE");
                        if (tcfsport.ReadLine() == "!")
                        {
                            return true;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    catch
                    {

                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Static and shared by all callers. Each HubStorage constructor replaces it with a fresh
        /// table, which drops any hubs loaded before.
        /// </summary>
        public static KeyedList<int, FocusLynxHubV3> Hubs { get; private set; }

        public HubStorage(ILoggingProvider provider = null)
        {
            Hubs = new KeyedList<int, FocusLynxHubV3>();
            try
            {
                // A file that is missing, unreadable or deserialises to null all leave an empty
                // key list.
                KeysCache = FileSerializer.DeSerializeObjectFromFile<List<int>>(dataPath + instanceDataFileName) ?? new List<int>();
            }
            catch
            {
                KeysCache = new List<int>();
            }

            // Hub 0 is always present; adding it writes the list back at once, so the next load
            // finds it.
            if (KeysCache.Count == 0 || !KeysCache.Contains(0))
            {
                KeysCache.Add(0);
                SaveInstances();
            }
            // The keys are sorted so hubs are created in ascending hub-number order.
            KeysCache.Sort();
            foreach (var key in KeysCache)
            {
                try
                {
                    Hubs.Add(new KeyValuePair<int, FocusLynxHubV3>(key, new FocusLynxHubV3(key, new InstancedSettings(key), provider)));
                }
                catch (Exception ex)
                {
                    // If one hub fails to construct, the error is logged and loading goes on with
                    // the next key. The key stays in KeysCache.
                    SaveInstances();
                    Logging.Logger.LogMessage($"Failed to load driver: {key}", LogEventLevel.Error);
                    Logging.Logger.LogMessage(ex);
                }
            }

        }


        /// <summary>
        /// Even IDs give focuser 1 and odd IDs give focuser 2 of hub floor(ID / 2). For example, ID
        /// 4 gives hub 2, focuser 1, and ID 5 gives hub 2, focuser 2. For -1, the remainder -1
        /// picks focuser 2 and floor(-0.5) gives hub -1.
        /// </summary>
        public static Focuser GetFocuserOrDefault(int AlpacaID)
        {
            try
            {
                if (AlpacaID % 2 == 0)
                {
                    // Convert.ToInt16 throws for hub numbers above 32767.
                    // A hub ID that is not loaded gives the default, null.
                    return Hubs.GetValueOrDefault(Convert.ToInt16(Math.Floor(AlpacaID / 2.0)))?.InternalFocuser1;
                }
                else
                {
                    return Hubs.GetValueOrDefault(Convert.ToInt16(Math.Floor(AlpacaID / 2.0)))?.InternalFocuser2;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.LogMessage(ex);
                throw;
            }

        }

        /// <summary>
        /// Uses the same ID-to-hub mapping as GetFocuserOrDefault, but reads the hub with GetValue.
        /// Any failure is logged and rethrown to the caller.
        /// </summary>
        public static Focuser GetFocuser(int AlpacaID)
        {
            try
            {
                if (AlpacaID % 2 == 0)
                {
                    return Hubs.GetValue(Convert.ToInt16(Math.Floor(AlpacaID / 2.0))).InternalFocuser1;
                }
                else
                {
                    return Hubs.GetValue(Convert.ToInt16(Math.Floor(AlpacaID / 2.0))).InternalFocuser2;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.LogMessage(ex);
                throw;
            }

        }


        /// <summary>
        /// Writes nothing while FileHandler.IsDuringRegister is set, so registration leaves the
        /// saved hub list unchanged.
        /// </summary>
        internal static void SaveInstances()
        {
            if (!FileHandler.IsDuringRegister)
            {
                FileSerializer.SerializeObject(KeysCache, dataPath + instanceDataFileName);
            }
        }

        /// <summary>
        /// Removes the hub's own settings file first, then drops it from both collections and saves
        /// the list. An unknown hub number does nothing.
        /// </summary>
        public static void RemoveInstance(int hubID)
        {
            if (Hubs.ContainsKey(hubID))
            {
                Hubs.GetValueOrDefault(hubID).ClearSettings();
                Hubs.RemoveValue(hubID);
                KeysCache.Remove(hubID);
                SaveInstances();
            }
        }

        /// <summary>
        /// Picks the lowest unused hub number; with keys 0, 1 and 3 the new hub is 2.
        /// </summary>
        public static int AddNewInstance()
        {
            var ids = Hubs.GetKeys();
            int newID = 0;
            while (ids.Contains(newID))
            {
                newID++;
            }

            // The hub is built before the duplicate check below. Its InstancedSettings has already
            // loaded any existing Instance file for that number.
            FocusLynxHubV3 hub = new FocusLynxHubV3(newID, new InstancedSettings(newID), null);

            if (Hubs.GetKeys().Contains(newID))
            {
                throw new FormatException("Creating new instance failed. Instance already exists.");
            }
            else
            {
                Hubs.Add(new KeyValuePair<int, FocusLynxHubV3>(newID, hub));
            }

            // The saved list is rebuilt from the table's keys, not appended to, so the two stay
            // identical.
            KeysCache = Hubs.GetKeys();
            SaveInstances();

            return newID;
        }

    }
}
