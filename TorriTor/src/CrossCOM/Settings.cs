using System.Collections.Generic;

namespace CrossCOM.Utilities
{
    /// <summary>
    /// Key/value settings store for one device.
    /// </summary>
    public interface ISettingsProvider
    {
        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        string GetSetting(string key);

        /// <summary>
        /// Returns value when the key is absent.
        /// </summary>
        string GetSetting(string key, string value);

        void SetSetting(string key, string value);

        void Clear();
    }

    /// <summary>
    /// Settings kept in memory only, lost when the process ends.
    /// </summary>
    public class InternalDictionaySettings : ISettingsProvider
    {
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public string GetSetting(string key) => settings.TryGetValue(key, out var value) ? value : null;

        public string GetSetting(string key, string value) => settings.TryGetValue(key, out var saved) ? saved : value;

        public void SetSetting(string key, string value) => settings[key] = value;

        public void Clear() => settings.Clear();
    }
}
