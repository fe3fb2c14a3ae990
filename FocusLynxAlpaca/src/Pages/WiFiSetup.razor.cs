/*
 * Lets the user view and change a focuser hub's Wi-Fi settings, with the hub looked up in
 * DeviceInstanceManager.Hubs by HubID on every access. Initialization connects the hub if needed
 * and copies its current Wi-Fi values into display properties. Scan asks the hub for a network
 * scan and starts a one-second timer that re-renders the page until the hub reports the scan
 * complete. Picking a scanned network fills the new SSID and security mode. Save and Reset write
 * to the hub, disconnect it, and navigate back to the hub's instance settings.
 */
using Blazored.Toast.Services;

using FocusLynx.Alpaca.Pages;

using Microsoft.AspNetCore.Components;

using Jalrobex.FocuserManager;

using TorriTor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;

using Timer = System.Timers.Timer;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/wifisetup")]
    [Route("/wifisetup/{HubID:int}")]
    public partial class WiFiSetup : ComponentBase, IDisposable
    {
        [Parameter]
        public int HubID { get; set; }
        /// <summary>
        /// The interval is 1000 ms. The timer is subscribed in OnInitialized but only started by
        /// Scan.
        /// </summary>
        private Timer timer = new Timer(1000);
        /// <summary>
        /// Unsubscribing before stopping means an Elapsed event that is already queued no longer
        /// reaches OnPageRefresh once the page is gone.
        /// </summary>
        public void Dispose()
        {
            this.timer.Elapsed -= OnPageRefresh;
            this.timer.Stop();
        }

        /// <summary>
        /// Any failure here, including a HubID with no FocusLynxHubV3 (where Hub is null and the
        /// first member access throws), shows the message and navigates back.
        /// </summary>
        protected override void OnInitialized()
        {
            try
            {
                if (!(this.HubConnected))
                    Hub.ConnectHub();

                this.FirmwareVersion = Hub.WiFiFirmwareVersion.ToString();
                this.WiFiStatus = Hub.WiFiStatus;
                this.IPAddress = Hub.WiFiIPAddress.ToString();
                this.Network = Hub.WiFiNetworkSSID;
                try
                {
                    // Only the first character of the mode string is used. An empty string makes
                    // [0] throw, and a null one throws too, so either case falls back to mode 'A'.
                    this.Security = Hub.GetWiFiMode(Hub.WiFiNetworkSecurityMode[0]);
                }
                catch
                {
                    this.Security = Hub.GetWiFiMode('A');
                }

                this.WepKey = Hub.WiFiNetworkWepKeyIndex;

                // Seeding the new mode with the current one lets DisableWep and Save work before
                // the user picks a network.
                this.NewSecurityMode = Hub.WiFiNetworkSecurityMode;

                // AutoReset keeps the timer firing every second until OnPageRefresh stops it.
                this.timer.Elapsed += OnPageRefresh;
                this.timer.AutoReset = true;

                base.OnInitialized();
            }
            catch (Exception e)
            {
                this.DisplayError(e.Message);
                Return();
            }
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // This runs after every render, not just the first, so an unknown HubID always
            // redirects to hub 0.
            if (!DeviceInstanceManager.Hubs.ContainsKey(this.HubID))
            {
                DisplayError("Unknown hub requested, redirecting to default");
                this.NavigationManager.NavigateTo("/instancesettings/0");
            }
            base.OnAfterRender(firstRender);
        }


        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private IToastService toastService { get; set; }


        private FocusLynxHubV3 Hub
        {
            // This is null when HubID is missing or the stored hub is not a FocusLynxHubV3.
            get { return DeviceInstanceManager.Hubs.GetValueOrDefault(this.HubID) as FocusLynxHubV3; }
        }

        /// <summary>
        /// The value always comes from the hub, and assignments have no effect.
        /// </summary>
        public bool HubConnected
        {
            get => this.Hub.IsHubConnected;
            set
            {
            }
        }


        public string FirmwareVersion { get; set; }


        public string WiFiStatus { get; set; }


        public string IPAddress { get; set; }


        public string Network { get; set; }



        public string Security { get; set; }


        public int WepKey { get; set; }


        public string NewSSID { get; set; }
        public string NewSecurityMode { get; set; }
        public string NewPassword { get; set; }
        public int WepKeyIndex { get; set; }

        /// <summary>
        /// This is read from the hub each time, so the list updates as the scan progresses.
        /// </summary>
        public List<WiFiScan> Scans
        { get { return this.Hub.FoundNetworks; } }

        private string selectedNetwork = string.Empty;
        public string SelectedNetwork
        {
            get { return selectedNetwork; }
            set
            {
                // Choosing the placeholder entry leaves the previous selection, NewSSID and
                // NewSecurityMode unchanged.
                if (value != "--Not A Network--")
                {
                    selectedNetwork = value;
                    this.SelectNetwork();
                }
            }
        }

        public bool DisableScan
        {
            get => !this.Hub.WiFiScanComplete;

        }
        public bool DisableWep
        {
            // The WEP index is enabled only for mode "D" or "E". For example, "A" yields true, so
            // the index is disabled and Save skips it.
            get => !(NewSecurityMode == "D" || NewSecurityMode == "E");

        }

        public string ScanText
        {
            get => this.Hub.WiFiScanComplete ? "Scan" : "Scanning";
        }

        /// <summary>
        /// This runs on a timer thread. InvokeAsync moves the re-render onto the component's
        /// dispatcher, and polling stops once the hub reports the scan complete.
        /// </summary>
        private void OnPageRefresh(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                InvokeAsync(() => {
                    try
                    {
                        StateHasChanged();

                        if (this.Hub.WiFiScanComplete)
                        {
                            this.timer.Stop();
                        }
                    }
                    catch
                    {
                        // in some cases, calling InvokeAsync with StateHasChanged will repeat after the component has
                        // been disposed which throws an exception.  Background: https://github.com/dotnet/aspnetcore/issues/12078

                        // We don't care about the exception here since it only means we're off the page and not refresing.
                    }
                });
            }
            catch
            {
                // in some cases, calling InvokeAsync with StateHasChanged will repeat after the component has
                // been disposed which throws an exception.  Background: https://github.com/dotnet/aspnetcore/issues/12078

                // We don't care about the exception here since it only means we're off the page and not refresing.
            }
        }

        public void SetWiFiIP()
        {
            // Both conditions must hold. For example, an attached module on firmware 2.1.9 gets
            // the warning instead of navigation.
            if (this.Hub.WiFiModuleAttached && this.Hub.WiFiFirmwareVersion >= new Version("2.2.0"))
            {
                this.NavigationManager.NavigateTo($"wifiip/{this.HubID}", false, false);
            }
            else
            {
                this.DisplayWarning("The WiFi module must be installed and be a Generation 2 board in order to change the IP settings.");
            }
        }

        public void SelectNetwork()
        {
            // If several scans share an SSID, the first one wins. If none match, the fields stay
            // as they were.
            WiFiScan net = Scans.FirstOrDefault(s => s.IndexedNetworkSSID == SelectedNetwork);
            if (net != null)
            {
                this.NewSSID = net.IndexedNetworkSSID;
                // The scan's security value is converted by the hub into the same letter form that
                // Save reads with NewSecurityMode[0].
                this.NewSecurityMode = Hub.GetScanSecurityMode(net.IndexedNetworkSecurityMode).ToString();
            }
        }

        public void Reset()
        {
            try
            {
                this.Hub.WiFiResetDefaults();
                // The success toast follows only a reset that did not throw.
                this.DisplaySuccess("Wi-Fi network information reset. If you wish to connect to the default Wi-Fi network, wait approximately 30 seconds for the focuser hub to reconfigure itself, then use the change the connection settings to reconnect to the hub.");
            }
            catch (Exception e) { this.DisplayError(e.Message); }
            // The disconnect runs even if the reset failed. The finally still navigates back
            // before a wrapped disconnect error propagates to the caller.
            try { this.Hub.DisconnectHub(); }
            catch (Exception e) { throw new ApplicationException("Error Disconnecting While Resetting", e); }
            finally { Return(); }
        }

        public void Scan()
        {
            try
            {
                // Each guard shows its own warning, so the user learns which precondition failed.
                if (this.Hub.IsHubConnected)
                {
                    if (this.Hub.WiFiModuleAttached)
                    {
                        // Perform a new scan only when no new scan is in progress.
                        if (this.Hub.WiFiScanComplete)
                        {
                            this.Hub.PerformWiFiScan();
                            // The timer starts only after the scan request succeeds. It then
                            // re-renders until the scan completes.
                            this.timer.Start();
                        }
                        else
                        {
                            this.DisplayWarning("A network scan is in progress.");
                        }
                    }
                    else
                        this.DisplayWarning("The WiFi module must be attached in order to use this tool.");
                }
                else
                    this.DisplayWarning("The Focuser must be connected in order to use this tool. Please close this form and reconnect to your focuser.");
            }
            catch (Exception e)
            {
                this.DisplayError(e.Message);
            }

        }

        private void Return()
        {
            // The path is relative, so it resolves against the app's base URI.
            this.NavigationManager.NavigateTo($"instancesettings/{this.HubID}", false, false);
        }

        /// <summary>
        /// The checks run before anything is written to the hub. A null or empty NewSecurityMode
        /// makes [0] throw, which the outer catch shows as an error.
        /// </summary>
        private void Save()
        {
            try
            {
                if (this.NewSSID == string.Empty || this.NewSSID==null)
                {
                    this.DisplayWarning("You need to set the network name (SSID)");
                    return;
                }

                // Mode 'A' is the only one that may be saved without a security key.
                if (this.NewSecurityMode[0] != 'A')
                    if (this.NewPassword == string.Empty || this.NewPassword == null)
                    {
                        this.DisplayWarning("If your wireless network has WPA or WEP security, you must input a Security Key before applying your changes.");
                        return;
                    }

                // If the SSID write fails, Save stops before the mode, key or WEP index are sent.
                try
                {
                    Hub.SetWiFiNetworkSSID(this.NewSSID);
                }
                catch (Exception e)
                {
                    DisplayError(e.Message); return;
                }

                char securityMode = this.NewSecurityMode[0];
                Hub.SetWiFiNetworkSecurityMode(securityMode.ToString());

                if (securityMode != 'A')
                {
                    try
                    {
                        // A rethrown ApplicationException reaches the outer catch and appears as
                        // an error toast, so no success message or navigation follows.
                        Hub.SetWiFiNetworkSecurityKey(this.NewPassword);
                    }
                    //this exception correctly handled with a dialog
                    catch (ApplicationException) { throw; }
                }

                // The WEP index is sent only for modes "D" and "E", using the same test that
                // disables the input.
                if (!(this.DisableWep))
                {
                    Hub.SetWiFiNetworkWepKeyIndex(this.WepKeyIndex);
                }

                // Changes are pushed before disconnecting. If the disconnect fails, the wrapped
                // exception skips the success toast and Return, and its message is shown instead.
                Hub.WiFiPushChanges();
                try { Hub.DisconnectHub(); }
                catch (Exception e) { throw new ApplicationException("Error Disconnecting While Applying Changes", e); }
                this.DisplaySuccess("Wi-Fi network information updated. Wait approximately 30 seconds for the focuser hub to reconfigure itself, then use the change the connection settings to reconnect to the hub.");
                Return();
            }
            catch (Exception e)
            {
                this.DisplayError(e.Message);
            }
        }


        /// <summary>
        /// These three helpers route all user feedback through the injected toast service at the
        /// matching severity.
        /// </summary>
        private void DisplayError(string message)
        {
            this.toastService.ShowError(message);
        }

        private void DisplayWarning(string message)
        {
            this.toastService.ShowWarning(message);
        }

        private void DisplaySuccess(string message)
        {
            this.toastService.ShowSuccess(message);
        }
    }
}
