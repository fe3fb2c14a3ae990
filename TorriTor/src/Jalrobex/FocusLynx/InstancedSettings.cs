/*
 * Stores each hub's settings as key/value pairs in its own XML file. InstancedSettings loads the
 * file when it is constructed. It rewrites the whole file after each SetSetting and deletes the
 * file on Clear. The static FileHandler.IsDuringRegister flag stops Save and
 * HubStorage.SaveInstances from writing.
 */
using System.Collections.Generic;
using System.Linq;
using Jalrobex.Cross.Utilities;

namespace Jalrobex.FocusLynx
{
    public static class FileHandler
    {
        /// <summary>
        /// When true, Save and HubStorage.SaveInstances skip writing; Clear still deletes files.
        /// </summary>
        public static bool IsDuringRegister { get; set; }
    }

    public class SettingsPair
    {
        public SettingsPair()
        {
        }

        public SettingsPair(string key, string data)
        {
            Key = key;
            Value = data;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class InstancedSettings : CrossCOM.Utilities.ISettingsProvider
    {
        private readonly int instanceId;
        /// <summary>
        /// For example, instance 3 uses "Instance-3.xml" in the FocusLynxHub folder.
        /// </summary>
        private string InstanceDataFileName => @"Instance-" + instanceId + ".xml";

        private readonly string dataPath = SettingsPaths.ApplicationDataPath + @"/Jalrobex/FocuserData/" + @"FocusLynxHub/";

        private List<SettingsPair> SettingsData { get; set; } = new List<SettingsPair>();

        public InstancedSettings(int instanceID)
        {
            instanceId = instanceID;
            Load();
        }

        /// <summary>
        /// Any read or parse error is swallowed, which leaves the empty list from the initialiser.
        /// </summary>
        private void Load()
        {
            try
            {
                SettingsData = FileSerializer.DeSerializeObjectFromFile<List<SettingsPair>>(dataPath + InstanceDataFileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write errors are passed back up to the SetSetting caller; the catch only rethrows them.
        /// </summary>
        private void Save()
        {
            try
            {
                if (!FileHandler.IsDuringRegister)
                {
                    FileSerializer.SerializeObject(SettingsData, dataPath + InstanceDataFileName);
                }
            }
            catch
            {
                throw;
            }
        }

        public void Clear()
        {
            SettingsData.Clear();
            // Deletes the file even during registration, unlike Save. A hub that never saved a
            // setting may have no folder yet, and then there is nothing to delete.
            if (System.IO.Directory.Exists(dataPath))
            {
                System.IO.File.Delete(System.IO.Path.Combine(dataPath, InstanceDataFileName));
            }
        }

        /// <summary>
        /// Drops every pair with this key before adding the new one, so each key appears at most
        /// once. The updated key moves to the end of the list.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            if (SettingsData.Any(o => o.Key == key))
            {
                SettingsData.RemoveAll(o => o.Key == key);
            }
            SettingsData.Add(new SettingsPair(key, value));
            Save();
        }

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        public string GetSetting(string key)
        {
            if (SettingsData.Any(o => o.Key == key))
            {
                return SettingsData.First(o => o.Key == key).Value;
            }

            return null;
        }

        /// <summary>
        /// Returns the given value as a default when the key is absent. The default is not stored.
        /// </summary>
        public string GetSetting(string key, string value)
        {
            if (SettingsData.Any(o => o.Key == key))
            {
                return SettingsData.First(o => o.Key == key).Value;
            }
            else
            {
                return value;
            }
        }
    }
}
