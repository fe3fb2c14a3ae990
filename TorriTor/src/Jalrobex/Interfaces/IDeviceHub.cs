using System;
using System.Collections.Generic;
using Jalrobex.FocusLynx;
using TorriTor;

namespace Jalrobex.Interfaces
{
    /// <summary>
    /// A hub of one or two focusers, as the pages, the Alpaca controllers and DeviceInstanceManager use it.
    /// </summary>
    public interface IDeviceHub
    {
        IFocuser Focuser1 { get; }
        IFocuser Focuser2 { get; }
        IHubFeatures HubController { get; }

        ConnectionMethods ConnectionMethod { get; set; }
        string COMPortName { get; set; }
        string SavedIPAddress { get; set; }
        List<PortData> AvailibleSerialPorts { get; }
        List<string> AvailibleEthernetIPs { get; }
        List<string> AvailibleWiFiIPs { get; }

        bool IsHubConnected { get; }
        bool ConnectHub();
        void DisconnectHub();
        void ClearSettings();

        Version FirmwareVersion { get; }
        bool WiFiModuleAttached { get; }
        int LedBrightness { get; }
        void SetLEDBrightness(int newVal);
    }
}
