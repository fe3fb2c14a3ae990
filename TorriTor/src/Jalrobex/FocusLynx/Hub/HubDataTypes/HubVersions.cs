/*
 * Builds a record of the hub's board name and firmware versions from the lines of a hub reply. The
 * list constructor hands the lines to DataParser and reads six version fields plus the board name
 * by exact key. It stamps the time the record was built. The parameterless constructor gives
 * "FocusLynx" and 0.0.0 for every version as placeholders.
 */
using System;
using System.Collections.Generic;
using TorriTor;

namespace Jalrobex.FocusLynx.Hub.HubDataTypes
{
    internal class HubVersions
    {
        /// <summary>
        /// Keeps "FocusLynx" only when the parameterless constructor is used; the list constructor
        /// sets it to null if the reply has no "Board ID" line.
        /// </summary>
        internal string BoardID { get; private set; } = "FocusLynx";
        internal Version HubFirmwareVersion { get; set; } = new Version("0.0.0");
        internal Version OneLynxVersion { get; set; } = new Version("0.0.0");
        internal Version WiFiVersion { get; set; } = new Version("0.0.0");
        internal Version HandVersion { get; set; } = new Version("0.0.0");
        internal Version WebVersion { get; set; } = new Version("0.0.0");
        internal Version AlpacaVersion { get; set; } = new Version("0.0.0");
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;

        internal HubVersions() { }

        /// <summary>
        /// Each version key is matched exactly and must be present, because new Version throws on a
        /// null string and on text that is not dotted numbers.
        /// </summary>
        internal HubVersions(List<string> data)
        {
            DataParser dataParser = new DataParser(data);
            BoardID = dataParser.GetDataFromKey("Board ID");
            HubFirmwareVersion = new Version(dataParser.GetDataFromKey("Main FWV"));
            // The trailing space is part of the key: keys are matched as whole eight-character
            // names, so "OneLynx" alone would not be found.
            OneLynxVersion = new Version(dataParser.GetDataFromKey("OneLynx "));
            WiFiVersion = new Version(dataParser.GetDataFromKey("WiFi FWV"));
            HandVersion = new Version(dataParser.GetDataFromKey("Hand FWV"));
            WebVersion = new Version(dataParser.GetDataFromKey("Web FWV "));
            AlpacaVersion = new Version(dataParser.GetDataFromKey("Alpaca V"));
            DataRevievedTime = DateTime.Now;
        }
    }
}
