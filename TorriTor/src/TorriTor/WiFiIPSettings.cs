/*
 * Builds Wi-Fi module IP settings the same way as HubIPSettings, with the same " = " split and the
 * same eight-character keys, plus a Config M flag. Any value that IPAddress.Parse or
 * Convert.ToInt32 rejects throws and stops construction.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TorriTor
{
    public class WiFiIPSettings : IPSettings
    {
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;

        internal WiFiIPSettings() { }

        /// <summary>
        /// Provides IPSettings from the WiFi module.
        /// </summary>
        /// <param name="data"></param>
        internal WiFiIPSettings(List<string> data)
        {
            DataParser parser = new(data, " = ");

            IP = IPAddress.Parse(parser.GetDataFromKey("Curr. IP"));
            Mask = IPAddress.Parse(parser.GetDataFromKey("Cur Mask"));
            Gateway = IPAddress.Parse(parser.GetDataFromKey("Gateway "));
            DNS1 = IPAddress.Parse(parser.GetDataFromKey("Pri. DNS"));
            DNS2 = IPAddress.Parse(parser.GetDataFromKey("Sec. DNS"));
            StaticIP = IPAddress.Parse(parser.GetDataFromKey("Def. IP "));
            StaticMask = IPAddress.Parse(parser.GetDataFromKey("Def.Mask"));
            DHCP = Convert.ToInt32(parser.GetDataFromKey("DHCP  On")) == 1;
            NetBIOS = parser.GetDataFromKey("NetBIOS ");
            MAC = parser.GetDataFromKey("MAC Addr");
            // Like DHCP, Config is true only for the integer 1, so 0 or 2 both give false.
            Config = Convert.ToInt32(parser.GetDataFromKey("Config M")) == 1;
            // Set again after parsing, so the stamp marks when parsing finished rather than when
            // the property initializer ran.
            DataRevievedTime = DateTime.Now;
        }
    }
}
