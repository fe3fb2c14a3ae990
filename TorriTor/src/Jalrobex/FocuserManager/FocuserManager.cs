using CrossCOM.Utilities;
using Jalrobex.Cross.Utilities;
using Jalrobex.FocusLynx;
using Jalrobex.Interfaces;
using TorriTor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalrobex.FocuserManager
{
    /// <summary>
    /// Device Instance Managment for simultaneous hubs. 
    /// </summary>
    public class DeviceInstanceManager
    {

        #region PUBLIC MEMBERS

        /// <summary>
        /// Provide Count of connected hubs 
        /// </summary>
        public static int Count { get { return Hubs.Count; } }

        /// <summary>
        /// Device instances Hub information
        /// </summary>
        public static Dictionary<int, IDeviceHub> Hubs { get; private set; }

        /// <summary>
        /// Loads the saved hub ID list and always makes sure that ID 0 exists. It then creates one
        /// unconnected hub object per ID, in ascending order. Hubs and KeysCache are static, so
        /// each new manager replaces them.
        /// </summary>
        public DeviceInstanceManager(ILoggingProvider provider = null)
        {
            DeviceInstanceManager.Logging = provider;

            // Initialize all harware 
            // Load FL hub instance settings file from disk 
            // Instantiate a driver instance (not started) for each saved setting.

            Hubs = new Dictionary<int, IDeviceHub>();

            //---------------------------------------------------------------------------
            // Load the Hub Instance info
            //---------------------------------------------------------------------------

            // Initialize KeysCache 
            try
            {
                // A missing file gives an empty list, which then becomes [0] and is saved.
                DeviceInstanceManager.KeysCache = FileSerializer.DeSerializeObjectFromFile<List<int>>(dataPath + DeviceInstanceManager.instanceDataFileName) ?? new List<int>();
            }
            catch (Exception ex)
            {
                DeviceInstanceManager.KeysCache = new List<int>();

                // A file that exists but cannot be read is logged and starts as [0], which skips
                // the save below, so the hub IDs it holds are not overwritten.
                if (File.Exists(dataPath + DeviceInstanceManager.instanceDataFileName))
                {
                    Logging?.LogMessage(ex);
                    DeviceInstanceManager.KeysCache.Add(0);
                }
            }

            // Add first hub instance if none existed
            if (DeviceInstanceManager.KeysCache.Count == 0 || !DeviceInstanceManager.KeysCache.Contains(0))
            {
                DeviceInstanceManager.KeysCache.Add(0);
                DeviceInstanceManager.SaveInstances();
            }

            DeviceInstanceManager.KeysCache.Sort();

            // Instance the Hubs
            foreach (int i in DeviceInstanceManager.KeysCache)
            {
                try
                {
                    // Instantiate the ASCOM Driver (not connected)
                    Hubs.Add(i, new FocusLynxHubV3(i, new InstancedSettings(i), provider));
                }
                catch (Exception ex)
                {
                    // A hub that fails to load is left out of Hubs, but its ID stays in KeysCache
                    // and is saved again.
                    DeviceInstanceManager.SaveInstances();
                    Logging?.LogMessage("Failed to load driver: " + i, LogEventLevel.Error);
                    Logging?.LogMessage(ex);
                }
            }
        }

        #region PUBLIC METHODS

        /// <summary>
        ///  Get a device instance by the ID or return first device found
        /// </summary>
        /// <param name="AlpacaID">Specified Alpaca device number</param>
        /// <returns>Hub entry</returns>
        public static IFocuser GetFocuserOrDefault(int AlpacaID)
        {
            try
            {
                // Each hub has two focusers: even IDs map to Focuser1 and odd IDs to Focuser2 of
                // hub ID/2. For example, ID 5 gives hub 2, Focuser2.
                if (AlpacaID % 2 == 0)
                {
                    // An unknown hub ID falls back to the first hub in the dictionary. Unlike the
                    // indexer used by GetFocuser, this throws only when no hubs exist.
                    return Hubs.GetValueOrDefault(Convert.ToInt16(Math.Floor(AlpacaID / 2.0))).Focuser1;
                }
                else
                {
                    return Hubs.GetValueOrDefault(Convert.ToInt16(Math.Floor(AlpacaID / 2.0))).Focuser2;
                }
            }
            catch (Exception ex)
            {
                DeviceInstanceManager.Logging?.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Get a device instance by the ID or null if not found
        /// </summary>
        /// <param name="AlpacaID">paced device number</param>
        /// <returns>Hub entry</returns>
        public static IFocuser GetFocuser(int AlpacaID)
        {
            try
            {
                if (AlpacaID % 2 == 0)
                {
                    // An unknown hub ID throws KeyNotFoundException, which is logged and rethrown.
                    return Hubs[Convert.ToInt16(Math.Floor(AlpacaID / 2.0))].Focuser1;
                }
                else
                {
                    return Hubs[Convert.ToInt16(Math.Floor(AlpacaID / 2.0))].Focuser2;
                }
            }
            catch (Exception ex)
            {
                DeviceInstanceManager.Logging?.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Save Hub Instance Information
        /// </summary>
        internal static void SaveInstances()
        {
            // Saving is skipped while FileHandler.IsDuringRegister is set.
            if (!FileHandler.IsDuringRegister)
            {
                FileSerializer.SerializeObject(DeviceInstanceManager.KeysCache, dataPath + DeviceInstanceManager.instanceDataFileName);
            }
        }

        /// <summary>
        /// Remove Instance by ID
        /// </summary>
        /// <param name="hubID">hub id</param>
        public static void RemoveInstance(int hubID)
        {

            if (DeviceInstanceManager.Hubs.ContainsKey(hubID))
            {
                DeviceInstanceManager.Hubs.GetValueOrDefault(hubID).ClearSettings();
                DeviceInstanceManager.Hubs.Remove(hubID);
                DeviceInstanceManager.KeysCache.Remove(hubID);
                DeviceInstanceManager.SaveInstances();
            }

        }

        /// <summary>
        /// Add a new hub focuser connection instance
        /// </summary>
        /// <returns></returns>
        public static int AddNewInstance()
        {
            Dictionary<int, IDeviceHub>.KeyCollection keys = Hubs.Keys;

            // Find lowest ID not already used.
            int ID;
            // This picks the lowest free ID. For example, with keys {0,1,3} it chooses 2.
            for (ID = 0; keys.Contains(ID); ID++)
            {

            }

            FocusLynxHubV3 device = new FocusLynxHubV3(ID, new InstancedSettings(ID), DeviceInstanceManager.Logging);

            if (DeviceInstanceManager.Hubs.ContainsKey(ID))
            {
                throw new FormatException("Creating new instance failed. Instance already exists.");
            }

            DeviceInstanceManager.Hubs.Add(ID, device);

            // KeysCache is rebuilt from Hubs, so IDs of hubs that failed to load are dropped from
            // the saved list here.
            DeviceInstanceManager.KeysCache.Clear();

            foreach (int id in DeviceInstanceManager.Hubs.Keys)
            {
                DeviceInstanceManager.KeysCache.Add(id);
            }

            DeviceInstanceManager.SaveInstances();

            return ID;
        }
        #endregion

        #endregion

        #region PRIVATE MEMBERS

        private const String datapath = "/Jalrobex/FocuserData/";
        private static readonly String dataPath = SettingsPaths.ApplicationDataPath + datapath;
        internal const String instanceDataFileName = "HubInstanceData.xml";
        internal const String FocuserData = "Focusers.xml";

        private static ILoggingProvider Logging = null;
        private static List<int> KeysCache;

        #endregion
    }
}
namespace Jalrobex.FocuserManager
{
    public static class Extensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            else
            {
                // A missing key returns the first entry instead of the default value. An empty
                // dictionary throws InvalidOperationException.
                return dictionary.First().Value;
            }
        }
    }
}
