using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;


namespace TorriTor
{
    /// <summary>
    /// Built from the hub's info reply, one entry per line in a fixed order; each field is read
    /// positionally, so adding or removing a line on the hub side shifts every later field.
    /// </summary>
    internal class HubInfo
    {
        internal Version HubFirmwareVersion { get; set; } = new(0, 0, 0);
        internal bool IsInSleepMode { get; set; } = true;
        internal IPAddress WiredIPAddress { get; set; } = IPAddress.Parse("254.169.1.1");
        internal IPAddress WiFiIPAddress { get; set; } = IPAddress.Parse("254.169.1.1");
        internal bool IsDHCPOn { get; set; } = true;
        internal Version WiFiFirmwareVersion { get; set; } = new(0, 0, 0, 0);
        internal string WiFiNetworkSSID { get; set; } = string.Empty;
        internal string WiFiNetworkSecurityMode { get; set; } = string.Empty;
        internal string WiFiNetworkSecurityKey { get; set; } = string.Empty;
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;

        internal HubInfo() { }

        internal HubInfo(List<string> data)
        {
            // Every line carries an 11-character label before its value, so Substring(11) keeps
            // only the value; a line shorter than 11 characters throws.
            int startAt = 11;
            int i = 0; //indexer counter

            //create a number format info that uses a US style . seperator. The FocusLynx's firmwware is hard coded 
            //to use this format for all floating point values.
            NumberFormatInfo nfiInput = new NumberFormatInfo
            {
                NegativeSign = "-",
                PositiveSign = "+",
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ","
            };

            string temp;

            // The first three lines are always firmware version, sleep flag and wired IP, in that
            // order.
            temp = data[i++].Substring(startAt);
            HubFirmwareVersion = new Version(temp);
            this.IsInSleepMode = data[i++].Substring(startAt) == "1";
            this.WiredIPAddress = IPAddress.Parse(data[i++].Substring(startAt));

            Version ipChangesIntroduced = new("1.0.8");

            //This was a parameter that was introduced in the 1.0.8 FocusLynx Hub firmware. Since we fail very gracefully
            //when the response string is shorted than expected we should be able to just ignore the parameter on these no,
            //while still working on new firmwares. Note that we could mark the MAC address as optional here, but since it
            //supports DHCP we want to keep the parameter ordering consistently
            if (this.HubFirmwareVersion >= ipChangesIntroduced)
            {
                // The hub reports the inverse of DHCP here, so "0" means DHCP is on.
                this.IsDHCPOn = data[i++].Substring(startAt) == "0"; //Labboard returns ToSightNow, but actual parameter is "to DHCP" which is opposite
            }

            this.WiFiModuleAttached = data[i++].Substring(startAt) == "1";
            this.WiFiModuleConnected = data[i++].Substring(startAt) == "1";

            // When the WiFi module is not connected, no WiFi lines follow, so the fields are reset
            // to defaults instead of being read.
            if (this.WiFiModuleConnected == false)
            {
                this.WiFiFirmwareVersion = new Version(0, 0, 0, 0);
                this.WifiModFirmwareVersionOk = false;
                this.WiFiNetworkSSID = string.Empty;
                this.WiFiNetworkSecurityMode = string.Empty;
                this.WiFiNetworkSecurityKey = string.Empty;
                this.WiFiNetworkWepKeyIndex = 0;
            }
            else
            {
                temp = data[i++].Substring(startAt);
                this.WiFiFirmwareVersion = new Version(temp);

                this.WifiModFirmwareVersionOk = data[i++].Substring(startAt) == "1";
                this.WiFiNetworkSSID = data[i++].Substring(startAt);
                this.WiFiIPAddress = IPAddress.Parse(data[i++].Substring(startAt));
                this.WiFiNetworkSecurityMode = data[i++].Substring(startAt);
                this.WiFiNetworkSecurityKey = data[i++].Substring(startAt);

                // Last line read; i is not advanced because nothing follows it. Parsed with the
                // fixed US-style format so the local culture cannot change the result.
                this.WiFiNetworkWepKeyIndex = int.Parse(data[i].Substring(startAt), nfiInput);
            }

            this.DataRevievedTime = DateTime.Now;
        }

        internal bool WiFiModuleAttached { get; set; }
        internal bool WiFiModuleConnected { get; set; }
        internal bool WifiModFirmwareVersionOk { get; set; }
        internal int WiFiNetworkWepKeyIndex { get; set; }
    }
}
