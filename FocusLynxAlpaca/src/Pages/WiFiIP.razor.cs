/*
 * Backs a routed Blazor page that shows and edits the Wi-Fi IP settings of one hub, chosen by its
 * numeric ID. On initialization it connects the hub if needed and copies the hub's last reported
 * settings into properties the page binds to. Save checks the edited address, mask and gateway,
 * sends them with the DHCP flag, and then returns to the Wi-Fi setup page, as Cancel does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Jalrobex;
using Jalrobex.FocuserManager;
using TorriTor;
using System;
using System.Net;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/wifiip")]
    [Route("/wifiip/{HubID:int}")]
    public partial class WiFiIP : ComponentBase
    {
        /// <summary>
        /// Filled from the route; with the bare /wifiip route it stays 0.
        /// </summary>
        [Parameter]
        public int HubID { get; set; }

        protected override void OnInitialized()
        {
            // Any failure here, such as an unknown ID or a hub that is not a FocusLynxHubV3, shows
            // the message and leaves for the Wi-Fi setup page.
            try
            {
                if (!HubConnected)
                {
                    Hub.ConnectHub();
                }
                IPAddress = Hub.LastWiFiIPSettings.IP.ToString();
                Mask = Hub.LastWiFiIPSettings.Mask.ToString();
                Gateway = Hub.LastWiFiIPSettings.Gateway.ToString();
                DHCP = Hub.LastWiFiIPSettings.DHCP;
                StaticIPAddress = Hub.LastWiFiIPSettings.StaticIP.ToString();
                StaticMask = Hub.LastWiFiIPSettings.StaticMask.ToString();
                MacAddress = Hub.LastWiFiIPSettings.MAC.ToString();
                NetBios = Hub.LastWiFiIPSettings.NetBIOS.ToString();

                base.OnInitialized();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
                Cancel(null);
            }
        }

        /// <summary>
        /// Runs after every render, so an ID missing from the hub table redirects to hub 0's
        /// settings each time the page renders.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (!DeviceInstanceManager.Hubs.ContainsKey(HubID))
            {
                DisplayError("Unknown hub requested, redirecting to default");
                NavigationManager.NavigateTo("/instancesettings/0");
            }
            base.OnAfterRender(firstRender);
        }

        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private Blazored.Toast.Services.IToastService toastService { get; set; }

        /// <summary>
        /// Looked up on each access; the as cast yields null for a hub of another type, so using
        /// its members then throws.
        /// </summary>
        private FocusLynxHubV3 Hub { get { return DeviceInstanceManager.Hubs[HubID] as FocusLynxHubV3; } }

        /// <summary>
        /// The setter discards values, so the value always comes from the hub.
        /// </summary>
        public bool HubConnected { get { return Hub.IsHubConnected; } set { } }
        public string StaticIPAddress { get; set; }
        public string StaticMask { get; set; }
        public string MacAddress { get; set; }
        public string NetBios { get; set; }
        public string IPAddress { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
        public bool DHCP { get; set; }

        public void Save(IPSettings settings)
        {
            try
            {
                if (!HubConnected)
                {
                    Hub.ConnectHub();
                }
                // The fields are checked in order, and the first that fails to parse stops the
                // save with a warning. For example, a gateway of "abc" means nothing is sent.
                if (!System.Net.IPAddress.TryParse(settings.IPAddress, out var ip))
                {
                    DisplayWarning("Error processing the IP Address, it may be invalid");
                    return;
                }
                if (!System.Net.IPAddress.TryParse(settings.Mask, out var mask))
                {
                    DisplayWarning("Error processing the Mask, it may be invalid");
                    return;
                }
                if (!System.Net.IPAddress.TryParse(settings.Gateway, out var gate))
                {
                    DisplayWarning("Error processing the Gateway, it may be invalid");
                    return;
                }

                // Navigation away happens only if this call doesn't throw.
                Hub.ConfigureWiFiIPSettings(ip, mask, gate, settings.DHCP);

                DisplaySuccess($"Updated IP settings sent!");
                Cancel(null);
            }
            catch (Exception ex)
            {
                // On failure the page stays open with the edits kept.
                DisplayError($"Error storing settings: {ex.Message}");
            }
        }

        public void Cancel(object obj)
        {
            NavigationManager.NavigateTo($"wifisetup/{HubID}");
        }


        private void DisplayError(string message)
        {
            toastService.ShowError(message);
        }

        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
        }

        private void DisplaySuccess(string message)
        {
            toastService.ShowSuccess(message);
        }
    }
}
