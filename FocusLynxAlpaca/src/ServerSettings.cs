/*
 * Keeps the application's settings as one static Settings instance. It is loaded from an XML file
 * in the application-data folder when the class is first used, and falls back to defaults if
 * loading fails. Save writes the current instance back to that file, and Reset swaps in defaults
 * and removes the file.
 */
using Serilog;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace FocusLynx.Alpaca
{ 
    public static class ServerSettings
    {
        internal static string ServerVersion
        {
            get
            {
                // Prefers the informational version. If that attribute is missing, it falls back
                // to the assembly version cut to three parts, such as 1.2.3, and finally to a
                // fixed string.
                try
                {
                    return GetVersionFromType(typeof(ServerSettings));
                }
                catch
                {
                    try
                    {
                        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                    }
                    catch
                    {
                        return "1.0.0-Error";
                    }
                }
            }
        }

        internal static string GetVersionFromType(Type T)
        {
            // First throws when the assembly has no informational-version attribute, and that
            // exception is what sends ServerVersion to its fallback.
            return T.GetTypeInfo().Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).Cast<System.Reflection.AssemblyInformationalVersionAttribute>().First().InformationalVersion;
        }


        private static readonly string dataPath = Jalrobex.Cross.Utilities.SettingsPaths.ApplicationDataPath + @"/Jalrobex/FocusLynxData/";
        private static readonly string instanceDataFileName = "ServerSettings.xml";

       

        static ServerSettings()
        {
            try
            {
                // Any failure, such as a missing or unreadable file, lands in the catch, so this
                // constructor always leaves Default non-null.
                Default = Jalrobex.Cross.Utilities.FileSerializer.DeSerializeObjectFromFile<Settings>(dataPath + instanceDataFileName);
            }
            catch
            {
                Log.Information("No existing settings found, loading defaults.");
                Default = new Settings();
            }
        }

        public static Settings Default { get; set; }

        public static void Save()
        {
            try
            {
                // A null Default is saved as a fresh Settings. Errors are logged and then rethrown
                // to the caller.
                Jalrobex.Cross.Utilities.FileSerializer.SerializeObject(Default ?? new Settings(), dataPath + instanceDataFileName);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }
        }


        public static void Reset()
        {
            // Default is replaced in memory before the file steps, so it holds defaults even if
            // they fail.
            Default = new Settings();
            try
            {
                Jalrobex.Cross.Utilities.FileSerializer.SerializeObject(new Settings(), dataPath + instanceDataFileName);
            }
            catch
            {
                throw;
            }
            finally
            {
                try
                {
                    // Removing the file means the next start finds nothing to load and the static
                    // constructor uses defaults.
                    File.Delete(dataPath + instanceDataFileName);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
        }
    }

}
