using System;
using System.IO;
using System.Xml.Serialization;

namespace Jalrobex.Cross.Utilities
{
    public static class SettingsPaths
    {
        /// <summary>
        /// The per-user application data folder.
        /// </summary>
        public static string ApplicationDataPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
    }

    /// <summary>
    /// Reads and writes objects as XML files.
    /// </summary>
    public static class FileSerializer
    {
        /// <summary>
        /// Writes obj to path, creating the folder if needed.
        /// </summary>
        public static void SerializeObject(object obj, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var stream = File.Create(path);
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }

        /// <summary>
        /// Throws when the file is missing or does not hold a T.
        /// </summary>
        public static T DeSerializeObjectFromFile<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
