/*
 * Blazor page for the /wiredip routes that shows and edits a hub's wired network settings. On init
 * it connects the hub if needed and copies LastHubIPSettings into bindable properties. After every
 * render it redirects to hub 0's settings if HubID is not registered. Save parses the address
 * strings, sends them with the DHCP flag and navigates back, while Restore asks the hub to reset
 * wired Ethernet; failures in init, Save and Restore are shown as toasts.
 */
using System;

using Blazored.Toast.Services;

using Microsoft.AspNetCore.Components;

using Jalrobex;
using Jalrobex.FocuserManager;

namespace FocusLynx.Alpaca.Pages;

[Route("/wiredip")]
[Route("/wiredip/{HubID:int}")]
public partial class WiredIP
{
    /// <summary>
    /// Comes from the route; on plain /wiredip it stays 0.
    /// </summary>
    [Parameter]
    public int HubID { get; set; }

    /// <summary>
    /// Any exception, for example from the hub lookup or from connecting, shows an error toast and
    /// navigates back to instance settings.
    /// </summary>
    protected override void OnInitialized()
    {
        try
        {
            if (!HubConnected)
            {
                Hub.ConnectHub();
            }

            IPAddress = Hub.LastHubIPSettings.IP.ToString();
            Mask = Hub.LastHubIPSettings.Mask.ToString();
            Gateway = Hub.LastHubIPSettings.Gateway.ToString();
            DHCP = Hub.LastHubIPSettings.DHCP;
            StaticIPAddress = Hub.LastHubIPSettings.StaticIP.ToString();
            StaticMask = Hub.LastHubIPSettings.StaticMask.ToString();
            MacAddress = Hub.LastHubIPSettings.MAC.ToString();
            NetBios = Hub.LastHubIPSettings.NetBIOS.ToString();

            base.OnInitialized();
        }
        catch (Exception e)
        {
            DisplayError(e.Message);
            Cancel(null);
        }
    }

    /// <summary>
    /// The check runs after every render, not only the first, and an unknown HubID navigates to
    /// instancesettings/0.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (DeviceInstanceManager.Hubs.ContainsKey(HubID) == false)
        {
            DisplayError("Unknown hub requested, redirecting to default");
            NavigationManager.NavigateTo("/instancesettings/0");
        }

        base.OnAfterRender(firstRender);
    }

    #region Service
    [Inject]
    NavigationManager NavigationManager { get; set; }

    [Inject]
    IToastService toastService { get; set; }

    #endregion

    /// <summary>
    /// Looked up by HubID on each access; the ! only silences nullability, so a hub of another type
    /// gives null and the next member access throws.
    /// </summary>
    private TorriTor.FocusLynxHubV3 Hub
    {
        get => (DeviceInstanceManager.Hubs[HubID] as TorriTor.FocusLynxHubV3)!;
    }

    #region Properties
    /// <summary>
    /// Reads the hub's live state on each get; assignments are ignored.
    /// </summary>
    public bool HubConnected
    {
        get { return Hub.IsHubConnected; }
        set { }
    }

    bool dhcp;
    public bool DHCP
    {
        get { return dhcp; }
        set
        {
            dhcp = value;
        }
    }

    public string StaticIPAddress { get; set; }
    public string StaticMask { get; set; }
    public string MacAddress { get; set; }
    public string NetBios { get; set; }

    public string IPAddress { get; set; }

    public string Mask { get; set; }

    public string Gateway { get; set; }

    #endregion

    #region EventHandling
    public void Restore()
    {
        try
        {
            Hub.ResetWiredEthernet();

            DisplaySuccess("Wired IP rest to default");
        }
        catch (Exception e)
        {
            DisplayError(e.Message);
        }
    }

    /// <summary>
    /// Validates IP, then mask, then gateway; the first one that fails to parse shows a warning and
    /// returns, so nothing is sent to the hub.
    /// </summary>
    public void Save(IPSettings settings)
    {
        try
        {
            if (!HubConnected)
                Hub.ConnectHub();

            if (System.Net.IPAddress.TryParse(settings.IPAddress, out System.Net.IPAddress ip) == false)
            {
                DisplayWarning("Error processing the IP Address, it may be invalid");
                return;
            }
            if (System.Net.IPAddress.TryParse(settings.Mask, out System.Net.IPAddress mask) == false)
            {
                DisplayWarning("Error processing the Mask, it may be invalid");
                return;
            }
            if (System.Net.IPAddress.TryParse(settings.Gateway, out System.Net.IPAddress gateway) == false)
            {
                DisplayWarning("Error processing the Gateway, it may be invalid");
                return;
            }

            // Navigation back happens only after the send succeeds; an exception leaves the user
            // on the page with an error toast.
            Hub.ConfigureHubIPSettings(ip, mask, gateway, settings.DHCP);

            DisplaySuccess("Updated IP settings sent!");

            Cancel(null);
        }
        catch(Exception e)
        {
            DisplayError($"Error storing settings: {e.Message}");
        }
    }

    /// <summary>
    /// The argument is not used; the relative path resolves against the app's base URI.
    /// </summary>
    public void Cancel(object? obj)
    {
        NavigationManager.NavigateTo($"instancesettings/{HubID}");
    }
    #endregion

    #region Toast
    void DisplayError(string message)
    {
        toastService.ShowError(message);
    }
    void DisplayWarning(string message)
    {
        toastService.ShowWarning(message);
    }
    void DisplaySuccess(string message)
    {
        toastService.ShowSuccess(message);
    }
    #endregion
}
