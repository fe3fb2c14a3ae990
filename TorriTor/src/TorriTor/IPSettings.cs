/*
 * Holds a hub's network configuration as mutable properties. Every address property starts with
 * the same parsed default, DHCP starts true, and the string properties start empty rather than
 * null.
 */
using System.Net;

namespace TorriTor
{
    public class IPSettings
    {
		public IPAddress IP { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress Mask { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress Gateway { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress DNS1 { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress DNS2 { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress StaticIP { get; set; } = IPAddress.Parse("254.169.1.1");
		public IPAddress StaticMask { get; set; } = IPAddress.Parse("254.169.1.1");
		public bool DHCP { get; set; } = true;
		public string NetBIOS { get; set; } = string.Empty;
		public string MAC { get; set; } = string.Empty;

		public IPSettings()
		{

		}

		public bool Config { get; set; }
	}
}
