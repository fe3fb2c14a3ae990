/*
 * Holds one entry from a hub WiFi scan. The firmware versions default to "0.0.0", the SSID
 * defaults to empty, and DataRevievedTime takes the local time when the object is created.
 */
using System;

namespace TorriTor
{
	public class WiFiScanResult
	{
		public int CurrentNetworkIndex { get; set; }
		public int ScanID { get; set; }
		public int FoundNetworkCount { get; set; }
		public int IndexedNetworkSecurityMode { get; set; }
		public int IndexedNetworkType { get; set; }
		public int IndexedNetworkSignalStrengh { get; set; }
		public string HubFirmwareVersion { get; set; } = "0.0.0";
		public string WiFiFirmwareVersion { get; set; } = "0.0.0";
		public string IndexedNetworkSSID { get; set; } = string.Empty;
		public DateTime DataRevievedTime { get; set; } = DateTime.Now;

		public WiFiScanResult()
		{

		}
	}
}
