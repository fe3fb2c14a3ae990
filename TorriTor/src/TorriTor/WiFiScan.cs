/*
 * Turns one Wi-Fi scan response into a WiFiScanResult. Lines are split on " = ", the index, count
 * and code fields go through Convert.ToInt32, and the network name is filtered through
 * RemoveTroublesomeCharacters before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace TorriTor
{
    public class WiFiScan : WiFiScanResult
    {
        internal WiFiScan() { }
        internal WiFiScan(List<string> data)
        {
            DataParser parser = new(data, " = ");

            CurrentNetworkIndex = Convert.ToInt32(parser.GetDataFromKey("SC Index"));
            ScanID = Convert.ToInt32(parser.GetDataFromKey("Scan  ID"));
            FoundNetworkCount = Convert.ToInt32(parser.GetDataFromKey("NetCount"));
            // The filter means the stored SSID holds only characters that XML allows.
            IndexedNetworkSSID = RemoveTroublesomeCharacters(parser.GetDataFromKey("ScanSSID"));
            IndexedNetworkSecurityMode = Convert.ToInt32(parser.GetDataFromKey("Sec Mode"));
            IndexedNetworkType = Convert.ToInt32(parser.GetDataFromKey("Net Type"));
            IndexedNetworkSignalStrengh = Convert.ToInt32(parser.GetDataFromKey("Sig  Str"));
            DataRevievedTime = DateTime.Now;
        }

        private static string RemoveTroublesomeCharacters(string? inString)
        {
            // Check for null string
            if (inString == null)
            {
                // Null input gives null; the ! only silences the nullable warning.
                return null!;
            }

            StringBuilder newString = new();
            char ch;

            for (int i = 0; i < inString.Length; i++)
            {
                ch = inString[i];

                if (XmlConvert.IsXmlChar(ch))
                {
                    newString.Append(ch);
                }
            }
            return newString.ToString();
        }
    }
}
