/*
 * Builds hub IP settings from response lines. It splits each line on " = " and reads fixed keys
 * into the inherited IPSettings properties, and the parameterless constructor leaves every value
 * at its default.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TorriTor
{
    public class HubIPSettings : IPSettings
    {
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;

        internal HubIPSettings() { }

        /// <summary>
        /// Stores the provided setting data.
        /// </summary>
        /// <param name="data"></param>
        internal HubIPSettings(List<string> data)
        {
            DataParser parser = new(data, " = ");

            // Each key is exactly eight characters long with its spaces kept ("Gateway ", "DHCP
            // On"), so trimming a key changes the text looked up. IPAddress.Parse throws on
            // malformed text.
            IP = IPAddress.Parse(parser.GetDataFromKey("Curr. IP"));
            Mask = IPAddress.Parse(parser.GetDataFromKey("Cur Mask"));
            Gateway = IPAddress.Parse(parser.GetDataFromKey("Gateway "));
            DNS1 = IPAddress.Parse(parser.GetDataFromKey("Pri. DNS"));
            DNS2 = IPAddress.Parse(parser.GetDataFromKey("Sec. DNS"));
            StaticIP = IPAddress.Parse(parser.GetDataFromKey("Def. IP "));
            StaticMask = IPAddress.Parse(parser.GetDataFromKey("Def.Mask"));
            // Only the integer 1 gives true; text that isn't an integer makes Convert.ToInt32
            // throw a FormatException.
            DHCP = Convert.ToInt32(parser.GetDataFromKey("DHCP  On")) == 1;
            NetBIOS = parser.GetDataFromKey("NetBIOS ");
            MAC = parser.GetDataFromKey("MAC Addr");
            DataRevievedTime = DateTime.Now;
        }
    }
}
