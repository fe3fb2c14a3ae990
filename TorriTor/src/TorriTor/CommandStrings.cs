/*
 * Holds the fixed command texts as internal compile-time constants, grouped by name prefix into
 * reads (GET…), settings (SC…, SW…, SET…), motion, and hub or Wi-Fi maintenance commands. Because
 * they are const, each value is copied into every referencing call site at compile time, so a
 * changed value takes effect only once that code is rebuilt. Entries marked Obsolete still compile
 * but give a warning wherever they are used, and their message names the newer entry to use. The
 * System import is needed only for that attribute.
 */
using System;

namespace TorriTor
{
    /// <summary>
    /// Static and internal, so no instance exists and the texts are reachable only inside this
    /// assembly, as CommandStrings.Name.
    /// </summary>
    internal static class CommandStrings
    {
        /// <summary>
        /// Each value is bare uppercase text with no separator, terminator or focuser number inside
        /// it.
        /// </summary>
        internal const string GetHello                              = "HELLO";

        internal const string GetConfiguration                      = "GETCONFIG";
        internal const string GetStatus                             = "GETSTATUS";
        internal const string GetHubInfo                            = "GETHUBINFO";

        internal const string GetDiagnostic                         = "DIAG";
        /// <summary>
        /// Obsolete without the error flag only warns, so code that still uses GIPH, GMVH or GAIP
        /// builds; all three messages name GetHubIPReport (GETHIP) as the replacement.
        /// </summary>
        [Obsolete("This has been replaced by the GetHubIPReport command")]
        internal const string GetIPBlock                            = "GIPH";
        [Obsolete("This has been replaced by the GetHubIPReport command")]
        internal const string GetMaskBlock                          = "GMVH";
        [Obsolete("This has been replaced by the GetHubIPReport command")]
        internal const string GetDHCPState                          = "GAIP";
        internal const string GetTemperatureCompensationReport      = "GETTCI";
        internal const string GetFoundWiFiNetwork                   = "GETNET";
        internal const string GetHubIPReport                        = "GETHIP";
        /// <summary>
        /// GETWIP here and SETWIP (SetWiFiIPAddress) differ only in their first letter, so a
        /// one-letter slip turns a read into a write.
        /// </summary>
        internal const string GetWiFiIPReport                       = "GETWIP";
        internal const string GetPendingIPReport                    = "GETPIP";
        internal const string GetHandControlSettings                = "GETHCS";


        /// <summary>
        /// Four-letter set codes: by their names, the SC… entries hold focuser settings and the SW…
        /// entries hold Wi-Fi network settings.
        /// </summary>
        internal const string SetDeviceType                         = "SCDT";
        internal const string SetTemperatureCoefficient             = "SCTC";
        internal const string SetTemperatureCompensationMode        = "SCTM";
        internal const string SetTemperatureCompensationEnabled     = "SCTE";
        internal const string SetTemperatureCompensationAtStart     = "SCTS";
        internal const string SetDeviceNickname                     = "SCNN";
        internal const string SetBacklashCompensationSteps          = "SCBS";
        internal const string SetBacklashCompensationEnabled        = "SCBE";
        internal const string SetLEDBrightness                      = "SCLB";
        internal const string SetCurrentPosition                    = "SCCP";
        internal const string SetHomeOnStart                        = "SCHS";
        internal const string SetWiFiSSID                           = "SWSS";
        internal const string SetWiFiSecurityMode                   = "SWSM";
        internal const string SetWiFiSecurityKey                    = "SWSK";
        internal const string SetWiFiSecurityKeyIndex               = "SWWI";

        /// <summary>
        /// SIPH and SMVH are superseded by SetHubIPAddress (SETSIP) and SetHubMask (SETHSM).
        /// </summary>
        [Obsolete("This has been replaced by the Set Hub IP command")]
        internal const string SetHubIPBlock                         = "SIPH";
        /// <summary>
        /// SAIPSOFF and SAIPSON carry the on or off state inside the command text, and both are
        /// replaced by the single SetHubDHCP (SETHSD) entry.
        /// </summary>
        [Obsolete("This has been replaced by the Set Hub DHCP command")]
        internal const string SetHubDHCPOff                         = "SAIPSOFF";
        [Obsolete("This has been replaced by the Set Hub DHCP command")]
        internal const string SetHubDHCPOn                          = "SAIPSON";
        [Obsolete("This has been replaced by the Set Hub Mask command")]
        internal const string SetHubMaskBlock                       = "SMVH";
        
        /// <summary>
        /// The six-letter SET… codes follow; SETWIP, SETWSM, SETWSG and SETWSD name Wi-Fi module
        /// settings, and SETSIP, SETHSM, SETHSG and SETHSD name hub settings.
        /// </summary>
        internal const string SetReverse                            = "REVERSE";
        internal const string SetMaximumPosition                    = "SETMAX";
        internal const string SetTempCompIntercept                  = "SETINT";
        internal const string SetFocuserStepSize                    = "SETFSS";
        internal const string SetWiFiIPAddress                      = "SETWIP";
        internal const string SetWiFiMask                           = "SETWSM";
        internal const string SetWiFiGateway                        = "SETWSG";
        internal const string SetWiFiDHCP                           = "SETWSD";
        internal const string SetHubIPAddress                       = "SETSIP";
        internal const string SetHubMask                            = "SETHSM";
        internal const string SetHubGateway                         = "SETHSG";
        internal const string SetHubDHCP                            = "SETHSD";
        internal const string SetHandControlScreen                  = "SETHSS";
        
        
        /// <summary>
        /// HALT, HOME and CENTER hold no argument in their text.
        /// </summary>
        internal const string Halt                                  = "HALT";
        
        internal const string Home                                  = "HOME";
        
        internal const string Center                                = "CENTER";
       
        /// <summary>
        /// M1I and M1O differ from MIR and MOR only in their middle character, so use these
        /// literals as they stand rather than building them from pieces.
        /// </summary>
        internal const string MoveIn1                               = "M1I";
       
        internal const string MoveOut1                              = "M1O";
        
        internal const string MoveOut                               = "MOR";
        
        internal const string MoveIn                                = "MIR";
        
        /// <summary>
        /// Neither MA nor ERM contains a position value in its text.
        /// </summary>
        internal const string MoveAbsolute                          = "MA";
        
        internal const string EndRelativeMove                       = "ERM";

        /// <summary>
        /// SLEEP and WAKE carry an Obsolete message saying they currently do nothing, and any
        /// reference to them produces a compiler warning.
        /// </summary>
        [Obsolete("This currently does nothing")]
        internal const string Sleep                                 = "SLEEP";
        [Obsolete("This currently does nothing")]
        internal const string Wake                                  = "WAKE";
        
        /// <summary>
        /// RESET, WIFIRESET and WIFIDEFAULTS are three separate codes; RebootWiFiBoard uses
        /// WIFIRESET, not RESET.
        /// </summary>
        internal const string ResetSettings                         = "RESET";
        internal const string PushPendingWiFiSettings               = "SWPS";
        internal const string RebootWiFiBoard                       = "WIFIRESET";
        internal const string ResetWiFiBoardSettings                = "WIFIDEFAULTS";

        /// <summary>
        /// Its message names the Save Hub IP command, which is SaveHubIPSettings (SAVEIP) below.
        /// </summary>
        [Obsolete("This has been replaced by the Save Hub IP command")]
        internal const string SavePendingHubIPSettingsOld           = "SIPS";

        internal const string PerformWiFiScan                       = "WIFISCAN";
        internal const string LoadTheNextNetworkIntoBuffer          = "LOADNET";
        internal const string RebootHub                             = "REBOOT";
        internal const string SaveWiFiIPSettings                    = "SAVEWF";
        /// <summary>
        /// SAVEIP and SIPRST act on hub IP settings, and SAVEWF is the Wi-Fi counterpart.
        /// </summary>
        internal const string SaveHubIPSettings                     = "SAVEIP";
        internal const string ResetHubIPSettings                    = "SIPRST";
    }
}
