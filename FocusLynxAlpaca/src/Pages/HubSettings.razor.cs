/*
 * Provides a Blazor settings page for one focuser hub, chosen by the HubID route value. On it the
 * user picks a serial port, wired IP or WiFi IP, connects or disconnects, sets LED brightness,
 * reads the firmware version and moves on to the wired, WiFi or focuser setup pages. The page's
 * choices are stored as strings in a locked dictionary whose keys end in the HubID, and the bound
 * properties read and write them through GetSetting and SetSetting. SetParametersAsync seeds those
 * choices from the hub's saved port, address and connection method. A 100 ms timer then polls the
 * hub's live connection state and asks for a re-render when it flips. Connect copies the chosen
 * method and address into the hub before calling ConnectHub, and Dispose detaches and stops the
 * timer.
 */
using Blazored.Toast.Services;
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Timers;
using Microsoft.JSInterop;
using Jalrobex.FocuserManager;
using System;
using Microsoft.Extensions.Configuration;
using Jalrobex.Interfaces;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading;
using Jalrobex.FocusLynx;
using TorriTor;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/instancesettings")]
    [Route("/instancesettings/{HubID:int}")]    
    public class HubSettings : ComponentBase, IDisposable
    {
        // Page layout: connection, hub and focuser sections
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed per call site and are not counters. The renderer uses
            // them to match elements between renders, so the options emitted inside the loops
            // reuse the same numbers for every item.
            builder.OpenElement(0, "body");

            // Connection section
            builder.OpenElement(1, "fieldset");
            builder.AddMarkupContent(2, "<legend>Connection</legend>\r\n        ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "grid-container-two");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "grid-item-left");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "id", "circle");
            // ConnectionColor paints the dot red while the hub is connected and gray otherwise, so
            // the dot shows state and also acts as a second connect button.
            builder.AddAttribute(9, "style", $"background-color:{ConnectionColor};  vertical-align:middle;");
            // The dot and the button next to it both call ConnectOrDisconnect, which decides the
            // direction from the hub's live state at the moment of the click.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(11, "class", "dot");
            builder.AddAttribute(12, "disabled", DuringConnect);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n                ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(16, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(17, "class", "button-100");
            builder.AddAttribute(18, "disabled", DuringConnect);
            // ConnectText shows "Disconnect", "Connecting" or "Connect", depending on HubConnected
            // and DuringConnect.
            builder.AddContent(19, ConnectText);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(20, "\r\n            ");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "grid-item-left");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "grid-container-one");

            // Serial port choice
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "grid-item-left");
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "type", "checkbox");
            // The name carries the HubID, so for HubID 2 all three checkboxes get
            // "connection_method2".
            builder.AddAttribute(29, "name", connection_method);
            builder.AddAttribute(30, "disabled", DisableConnection);
            builder.AddAttribute(31, "checked", BindConverter.FormatValue(Serial));
            // The binder hands the new checkbox value to the Serial setter. The next render
            // recomputes every checked state from the getters, so the other two boxes clear.
            builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => Serial = value, Serial));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                        ");
            builder.AddMarkupContent(34, "<label for=\"serial\">Serial Port:</label>\r\n                        ");
            builder.OpenElement(35, "select");
            builder.AddAttribute(36, "width", "200px");
            builder.AddAttribute(37, "disabled", DisableConnection);
            // The select's value is the stored port, and each option's value is PortData.Port
            // while its text is PortData.Name.
            builder.AddAttribute(38, "value", BindConverter.FormatValue(SelectedComPorts));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedComPorts = value, SelectedComPorts));
            builder.SetUpdatesAttributeName("value");
            foreach (PortData port in ComPorts)
            {
                builder.OpenElement(40, "option");
                builder.AddAttribute(41, "value", port.Port);
                builder.AddContent(42, port.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Wired IP choice
            builder.AddMarkupContent(43, "\r\n\r\n                    ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "grid-item-left");
            builder.AddAttribute(46, "disabled", DisableConnection);
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "checkbox");
            builder.AddAttribute(49, "name", connection_method);
            builder.AddAttribute(50, "disabled", DisableConnection);
            builder.AddAttribute(51, "checked", BindConverter.FormatValue(Ethernet));
            // Ticking this box runs the Ethernet setter, which also picks a default wired address
            // when the saved one is not listed.
            builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => Ethernet = value, Ethernet));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                        ");
            builder.AddMarkupContent(54, "<label for=\"ethernet\">Wired IP:</label>\r\n                        ");
            builder.OpenElement(55, "select");
            builder.AddAttribute(56, "width", "200px");
            builder.AddAttribute(57, "disabled", DisableConnection);
            builder.AddAttribute(58, "value", BindConverter.FormatValue(SelectedEthernet));
            // Picking an option stores its address under the per-hub SelectedEthernet key, which
            // Connect later copies into the hub.
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedEthernet = value, SelectedEthernet));
            builder.SetUpdatesAttributeName("value");
            foreach (string ip in EthernetIPs)
            {
                builder.OpenElement(60, "option");
                builder.AddAttribute(61, "value", ip);
                builder.AddContent(62, ip);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // WiFi IP choice
            builder.AddMarkupContent(63, "\r\n\r\n                    ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "grid-item-left");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "checkbox");
            builder.AddAttribute(68, "name", connection_method);
            builder.AddAttribute(69, "disabled", DisableConnection);
            builder.AddAttribute(70, "checked", BindConverter.FormatValue(WiFi));
            // Ticking this box runs the WiFi setter, which selects the WiFi method and a default
            // WiFi address.
            builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => WiFi = value, WiFi));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                        ");
            builder.AddMarkupContent(73, "<label for=\"wifi\">WiFi IP:</label>\r\n                        ");
            builder.OpenElement(74, "select");
            builder.AddAttribute(75, "width", "200px");
            builder.AddAttribute(76, "disabled", DisableConnection);
            builder.AddAttribute(77, "value", BindConverter.FormatValue(SelectedWiFi));
            builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedWiFi = value, SelectedWiFi));
            builder.SetUpdatesAttributeName("value");
            foreach (string ip in WiFiIPs)
            {
                builder.OpenElement(79, "option");
                builder.AddAttribute(80, "value", ip);
                builder.AddContent(81, ip);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Refresh button
            builder.AddMarkupContent(82, "\r\n\r\n                    ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "grid-item-left");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "id", "refresh");
            builder.AddAttribute(87, "type", "button");
            // Refresh shares DisableConnection with the pickers, so discovery can only be started
            // while the hub is neither connected nor connecting.
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddAttribute(89, "class", "button-100");
            builder.AddAttribute(90, "disabled", DisableConnection);
            builder.AddContent(91, "Refresh");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Hub settings section
            builder.AddMarkupContent(92, "\r\n\r\n    ");
            builder.OpenElement(93, "fieldset");
            builder.AddMarkupContent(94, "<legend>Hub Settings</legend>\r\n        ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "grid-container-two");

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "grid-item-left");
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "id", "wiredip");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavWired));
            // The Wired IP Config button is enabled only when the hub is connected and its
            // controller reports Ethernet support.
            builder.AddAttribute(103, "disabled", DisableWiredConfig);
            builder.AddAttribute(104, "class", "button-140");
            builder.AddContent(105, "Wired IP Config");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(106, "\r\n            ");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "grid-item-right");
            builder.AddMarkupContent(109, "<span>LED:</span>\r\n                ");
            builder.OpenElement(110, "input");
            builder.AddAttribute(111, "type", "range");
            builder.AddAttribute(112, "min", "0");
            // The slider spans 0 to 99. When the hub is disconnected, LEDSettings reads 0, so the
            // slider rests at the left end.
            builder.AddAttribute(113, "max", "99");
            builder.AddAttribute(114, "class", "slider");
            builder.AddAttribute(115, "id", "myRange");
            builder.AddAttribute(116, "value", BindConverter.FormatValue(LEDSettings));
            // The binder fires on the range input's change event, which comes when the user
            // commits a value, not on every step of a drag. The setter only writes to the hub when
            // the value differs.
            builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => LEDSettings = value, LEDSettings));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(118, "\r\n\r\n            ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "grid-item-left");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "id", "wifiip");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavWiFi));
            // WiFi Config is enabled only when the hub is connected and reports WiFi support.
            // NavWiFi still checks that the module is attached.
            builder.AddAttribute(125, "disabled", DisableWiFiConfig);
            builder.AddAttribute(126, "class", "button-140");
            builder.AddContent(127, "WiFi Config");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(128, "\r\n            ");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "grid-item-right");
            builder.AddMarkupContent(131, "<span>Firmware Version:</span>\r\n                ");
            builder.OpenElement(132, "span");
            // FirmwareVersion shows "?" while the hub is disconnected.
            builder.AddContent(133, FirmwareVersion);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Focuser settings section
            builder.AddMarkupContent(134, "\r\n\r\n    ");
            builder.OpenElement(135, "fieldset");
            builder.AddMarkupContent(136, "<legend>Focuser Settings</legend>\r\n        ");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "grid-container-two");

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "grid-item-left");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "id", "focuser1settings");
            builder.AddAttribute(143, "type", "button");
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavFocuser1));
            // Focuser 1 needs only a connected hub, while Focuser 2 also needs the controller to
            // report a second focuser.
            builder.AddAttribute(145, "disabled", DisableDisconnection);
            builder.AddAttribute(146, "class", "button-140");
            builder.AddContent(147, "Setup Focuser 1");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(148, "\r\n            ");
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "grid-item-right");
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "id", "focuser2settings");
            builder.AddAttribute(153, "type", "button");
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavFocuser2));
            builder.AddAttribute(155, "disabled", DisableFocuser2);
            builder.AddAttribute(156, "class", "button-140");
            builder.AddContent(157, "Setup Focuser 2");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Filled from the route. The bare "/instancesettings" route sets no value, so HubID keeps
        /// 0.
        /// </summary>
        [Parameter]
        public int HubID { get; set; }

        /// <summary>
        /// Notified after a successful ConnectHub so that the menu can re-render with the new
        /// state.
        /// </summary>
        [Inject]
        MenuRefreshService menuRefresh { get; set; } = default!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        [Inject]
        private IToastService toastService { get; set; } = default!;

        /// <summary>
        /// Holds every page choice as a string. Keys end with the HubID, so HubID 1 stores its port
        /// under "SelectedComPorts1". The dictionary itself is the lock object.
        /// </summary>
        private Dictionary<string, string> settings = new();

        /// <summary>
        /// Gives the per-hub name shared by the three connection checkboxes, for example
        /// "connection_method0" for hub 0.
        /// </summary>
        public string connection_method
        {
            get { return $"connection_method{HubID}"; }
        }

        /// <summary>
        /// Returns String.Empty for a key that was never set. Callers such as LastConnectionState
        /// treat that empty value as "no value yet".
        /// </summary>
        public string GetSetting(string key)
        {
            // The timer thread and the renderer both use the dictionary, so each access is locked.
            lock (settings)
            {
                if (!settings.ContainsKey(key))
                    return String.Empty;

                return settings[key];
            }
        }

        /// <summary>
        /// Adds the key on first use and overwrites it afterwards, so a repeated write just
        /// replaces the value.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            lock (settings)
            {
                if (!settings.ContainsKey(key))
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key] = value;
                }
            }
        }

        // Connection method selected on this page
        private ConnectionMethods ConnectionMethod
        {
            get
            {
                ConnectionMethods method;
                // The stored text is parsed back into the enum. If the key is missing or the text
                // does not parse, TryParse leaves the enum's default value, so the getter never
                // throws.
                Enum.TryParse(GetSetting($"ConnectionMethod{HubID}"), out method);

                return method;
            }
            set
            {
                // The value is stored by name through ToString, which is the form TryParse reads
                // back in the getter.
                SetSetting($"ConnectionMethod{HubID}", value.ToString());
            }
        }
        // Settings related to connecting using the Serial Communications
        public bool Serial
        {
            get { return ConnectionMethod == ConnectionMethods.Serial; }
            // The value written by the checkbox is ignored: any change, even unticking, selects
            // this method. Only one of the three getters is ever true, which makes the checkboxes
            // act like radio buttons. The serial setter re-selects the hub's COM port, or the
            // first port listed.
            set {
                ConnectionMethod = ConnectionMethods.Serial;
                // The hub's own port is preferred. With no ports listed at all, the previous
                // selection stays unchanged.
                if (ComPorts.Any(p => p.Port == Hub.COMPortName))
                {
                    SelectedComPorts = Hub.COMPortName;
                }
                else if (ComPorts.Any())
                {
                    SelectedComPorts = ComPorts[0].Port;
                }
            }
        }
        // Settings related to connecting using the Ethernet IP method
        public bool Ethernet
        {
            get { return ConnectionMethod == ConnectionMethods.WiredEthernet; }
            set {
                ConnectionMethod = ConnectionMethods.WiredEthernet;
                // The same pattern as Serial: prefer the hub's saved address if it is one of the
                // wired addresses, else take the first one, and with none listed leave the
                // selection unchanged.
                if (EthernetIPs.Contains(Hub.SavedIPAddress))
                {
                    SelectedEthernet = (Hub.SavedIPAddress);
                }
                else if (EthernetIPs.Length > 0)
                {
                    SelectedEthernet = EthernetIPs[0];
                }
            }
        }
        // Settings related to connecting using the WiFi method
        public bool WiFi
        {
            get { return ConnectionMethod == ConnectionMethods.WiFi; }
            set {
                ConnectionMethod = ConnectionMethods.WiFi;
                // Prefers the hub's saved address if it appears among the WiFi addresses.
                // Otherwise it takes the first listed one, and with an empty list the selection
                // stays as it was.
                if (WiFiIPs.Contains(Hub.SavedIPAddress))
                {
                    SelectedWiFi = (Hub.SavedIPAddress);
                }
                else if (WiFiIPs.Length > 0)
                {
                    SelectedWiFi = WiFiIPs[0];
                }
            }
        }

        /// <summary>
        /// True disables the Wired IP Config button. It is true when the hub is disconnected or
        /// has no Ethernet support.
        /// </summary>
        public bool DisableWiredConfig
        {
            get
            {
                // When the hub is disconnected the result is true at once, and HubController is
                // only read while the hub is connected.
                if (this.DisableDisconnection)
                {
                    return this.DisableDisconnection;
                }
                else
                {
                    return Hub.HubController.SupportsEthernet == false;
                }
            }
        }

        /// <summary>
        /// True disables the WiFi Config button. It is true when the hub is disconnected or its
        /// controller reports no WiFi support.
        /// </summary>
        public bool DisableWiFiConfig
        {
            get
            {
                if (this.DisableDisconnection)
                {
                    return this.DisableDisconnection;
                }
                else
                {
                    return Hub.HubController.SupportsWiFi == false;
                }
            }
        }

        /// <summary>
        /// True disables the Focuser 2 button. It is true when the hub is disconnected or the
        /// controller reports no second focuser.
        /// </summary>
        public bool DisableFocuser2
        {
            get
            {
                if (this.DisableDisconnection)
                {
                    return this.DisableDisconnection;
                }
                else
                {
                    return Hub.HubController.SupportsFocuser2 == false;
                }
            }
        }

        // Com Port selected to use
        public string SelectedComPorts
        {
            // Empty until SetParametersAsync or a user choice stores a port for this HubID.
            get { return GetSetting($"SelectedComPorts{HubID}"); }
            set {
                SetSetting($"SelectedComPorts{HubID}", value);
            }
        }

        // Ethernet IP address selected to use
        public string SelectedEthernet
        {
            get { return GetSetting($"SelectedEthernet{HubID}"); }
            set { SetSetting($"SelectedEthernet{HubID}", value);  }
        }

        // WiFi IP address selected to use
        public string SelectedWiFi
        {
            get { return GetSetting($"SelectedWiFi{HubID}"); }
            set { SetSetting($"SelectedWiFi{HubID}", value);  }
        }

        // Color the connection button depending on state
        public string ConnectionColor
        {
            get
            {
                // Red marks a live connection. The in-progress state does not change the color.
                if (HubConnected)
                {
                    return "red";
                }
                return "gray";
            }
        }

        // Is the hub connected?
        public bool HubConnected
        {
            // Read from the hub on every access, so the page always reflects the hub's current
            // state and not a cached copy.
            get { return Hub.IsHubConnected; }
            set { }
        }

        // Describe the meaning of the connect button
        public string ConnectText
        {
            get 
            {
                // The connected check comes first, so while a disconnect is running the button
                // still reads "Disconnect" and not "Connecting".
                if (HubConnected)
                {
                    return "Disconnect";
                }
                else if (DuringConnect)
                {
                    return "Connecting";
                }
                else
                {
                    return "Connect";
                }
            }
        }

        // What is disabled if we are connected?
        public bool DisableConnection
        {
            // Locks the connection pickers and Refresh while a link exists or a connect/disconnect
            // is in progress, so the method and address cannot change under an active connection.
            get { return HubConnected || DuringConnect; }
        }
        /// <summary>
        /// True whenever the hub is not connected. It disables the focuser buttons and, through the
        /// Disable*Config properties, the hub config buttons.
        /// </summary>
        public bool DisableDisconnection
        {
            get { return HubConnected == false; }
        }

        // Last saved state of the connection. Used to refresh the page if toggled.
        private bool LastConnectionState
        {
            get
            {
                // The value is stored as bool.ToString text ("True" or "False"). An empty string
                // means the timer has not recorded a state yet and counts as false.
                string value = GetSetting($"LastConnectionState{HubID}");
                if (value == string.Empty)
                {
                    return false;
                }
                else
                {
                    return bool.Parse(value);
                }
            }
            set { SetSetting($"LastConnectionState{HubID}", value.ToString()); }
        }

        public int LEDSettings
        {
            // Reads the brightness live from the hub. When the hub is disconnected it reports 0
            // and does not query the hub.
            get { return HubConnected ? Hub.LedBrightness : 0; }
            set
            {
                try
                {
                    // Writes only when connected and only when the value changed, so re-posting
                    // the current brightness sends nothing to the hub. Any hub error turns into an
                    // error toast.
                    if (HubConnected && Hub.LedBrightness != value)
                    {
                        Hub.SetLEDBrightness(value);
                    }
                }
                catch (Exception e)
                {
                    DisplayError(e.Message);
                }
            }
        }

        public string FirmwareVersion
        {
            // Formats the hub's live firmware version, and while disconnected shows "?".
            get { return HubConnected ? Hub.FirmwareVersion.ToString() : "?"; }
        }

        // Timer used to update this page when the connection changes.
        private System.Timers.Timer timer = new System.Timers.Timer(100);

        // When this page is deleted off the stack, end the timer and stop refreshing the page.
        public void Dispose()
        {
            // The handler is unsubscribed before the timer stops, so a tick that is already queued
            // finds no handler and cannot ask a disposed component to render.
            timer.Elapsed -= OnPageRefresh;
            timer.Stop();
        }

        protected override async Task OnInitializedAsync()
        {
            // An ID with no registered hub shows an error toast and redirects to hub 0's page.
            if (!DeviceInstanceManager.Hubs.ContainsKey(HubID))
            {
                DisplayError("Unknown Hub Requested, redirecting to default");
                NavigationManager.NavigateTo("/instancesettings/0");
            }
        }

        // Start the timer that checks the connection state and refreshes the page when it changes
        protected override void OnInitialized()
        {
            // In the Blazor lifecycle, OnInitialized runs before OnInitializedAsync, so polling
            // starts even for an unknown HubID that is about to be redirected.
            timer.Elapsed += OnPageRefresh;
            timer.AutoReset = true;
            // With AutoReset true and Enabled set, the timer keeps firing every interval until
            // Dispose stops it.
            timer.Enabled = true;

            base.OnInitialized();            
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // The hub check is repeated after every render, so an ID that is or becomes
            // unregistered also sends the page back to hub 0.
            if (!DeviceInstanceManager.Hubs.ContainsKey(HubID))
            {
                DisplayError("Unknown Hub Requested, redirecting to default");
                NavigationManager.NavigateTo("/instancesettings/0");
            }

            base.OnAfterRender(firstRender);
        }

        // timer function that refreshes the page when the connection state changes
        private void OnPageRefresh(Object source, ElapsedEventArgs e)
        {
            try
            {
                // Only a change triggers a render. For example, if the stored value is False and
                // the hub is now connected, True is stored and one render is requested, and later
                // ticks stay quiet until the state flips again.
                if (LastConnectionState != this.HubConnected)
                {
                    LastConnectionState = this.HubConnected;
                    // StateHasChanged must run on the renderer's dispatcher, so it is marshalled
                    // with InvokeAsync from the timer thread. The returned task is not awaited.
                    InvokeAsync(() => { StateHasChanged(); });
                }
            }
            catch { }
        }

        // On reload, check to see if the Valid COM ports and IP addresses have changed, and update the saved selections
        public override async Task SetParametersAsync(ParameterView parameters)
        {
            // The base call assigns HubID first, so the Hub lookups below use the new route value.
            await base.SetParametersAsync(parameters);

            // For an unknown HubID, Hub is the first hub (Jalrobex.FocuserManager's
            // GetValueOrDefault), until the redirect in OnInitializedAsync takes effect.
            if (this.ComPorts.Any(p => p.Port == Hub.COMPortName))
            {
                SelectedComPorts = Hub.COMPortName;
            }
            else if (this.ComPorts.Any())
            {
                SelectedComPorts = ComPorts[0].Port;
            }

            // Wired address: the hub's saved address if it is listed, else the first listed
            // address, else unchanged.
            if (EthernetIPs.Contains(Hub.SavedIPAddress))
            {
                SelectedEthernet = (Hub.SavedIPAddress);
            }
            else if (EthernetIPs.Length > 0)
            {
                SelectedEthernet = EthernetIPs[0];
            }

            // The WiFi choice uses the same saved address. Only the list that contains it selects
            // it, and the other list falls back to its first entry.
            if (WiFiIPs.Contains(Hub.SavedIPAddress))
            {
                SelectedWiFi = (Hub.SavedIPAddress);
            }
            else if (WiFiIPs.Length > 0)
            {
                SelectedWiFi = WiFiIPs[0];
            }
            // Save the selected connection method from the hub.
            ConnectionMethod = Hub.ConnectionMethod;
        }

        /// <summary>
        /// Builds a new list on every read from the hub's current ports, so any reader sees the
        /// latest set and indexes such as ComPorts[0] refer to this fresh, sorted copy.
        /// </summary>
        public List<PortData> ComPorts
        {
            // The ports are sorted by name so the list order stays stable across refreshes. Ports
            // whose name contains "ttyAMA0" are left out, so neither the list nor a fallback
            // offers one.
            get { return Hub.AvailibleSerialPorts.Where(p => !p.Port.Contains("ttyAMA0")).OrderBy(o => o.Port).ToList(); }
        }

        // Ethernet IP addressses that are valid
        public string[] EthernetIPs { get { return Hub.AvailibleEthernetIPs.ToArray(); } }

        // WiFi IP addressses that are valid
        public string[] WiFiIPs { get { return Hub.AvailibleWiFiIPs.ToArray(); } }

        // Returns the Device Hub that we want to control based on HubID
        private IDeviceHub Hub
        {
            // The hub is looked up again on every access and never cached, so a change of HubID
            // takes effect immediately for every property.
            get { return Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.GetValueOrDefault(HubID); }
        }

        /// <summary>
        /// Set while ConnectOrDisconnect is working. It disables the connect controls and changes
        /// the button text to "Connecting".
        /// </summary>
        public bool DuringConnect { get; set; }

        public async Task ConnectOrDisconnect()
        {
            try
            {
                // The blocking connect or disconnect runs on a thread-pool thread. An async event
                // handler is rendered once when it first awaits and again when it completes, so
                // the in-progress state can show in between.
                await Task.Run(() =>
                {
                    DuringConnect = true;

                    if (HubConnected)
                    {
                        Disconnect();
                    }
                    else
                    {
                        Connect();
                    }
                });
            }
            catch (Exception e)
            {
                // Connect and Disconnect handle their own hub errors, so this catch sees
                // exceptions raised outside those, such as while Connect copies settings into the
                // hub.
                DisplayError(e.Message);
            }
            finally
            {
                // Cleared whether the work succeeded or failed, so the controls unlock when the
                // final render after the handler runs.
                DuringConnect = false;
            }
        }
            

        private void Connect()
        {
            // The page's method is copied into the hub first, then only the address for that
            // method. The serial port is always copied, even if it is empty, but a WiFi or wired
            // address is copied only when it is non-empty, so an empty choice keeps the hub's
            // earlier saved address.
            Hub.ConnectionMethod = this.ConnectionMethod;
            if (ConnectionMethod == ConnectionMethods.Serial)
            {
                Hub.COMPortName = SelectedComPorts;
            }
            else if (ConnectionMethod == ConnectionMethods.WiFi)
            {
                if (SelectedWiFi != String.Empty && SelectedWiFi != null )
                { 
                    Hub.SavedIPAddress = SelectedWiFi;
                }
            }
            else if (ConnectionMethod == ConnectionMethods.WiredEthernet)
            {
                if (SelectedEthernet != String.Empty && SelectedEthernet != null)
                {
                    Hub.SavedIPAddress = SelectedEthernet;
                }
            }

            try
            {
                // ConnectHub is skipped if the hub is already connected. The menu is told to
                // refresh only after a connect that did not throw.
                if (Hub.IsHubConnected == false)
                {
                    Hub.ConnectHub();
                    menuRefresh.Changed();
                }
                    
            }
            catch(Exception e)
            {
                DisplayError($"Error connecting. Message is: {e.Message}");
            }
        }

        private void Disconnect()
        {
            try
            {
                // Errors from the hub are shown as a toast and not rethrown, so
                // ConnectOrDisconnect still completes normally.
                Hub.DisconnectHub();
            }
            catch(Exception e)
            {
                DisplayError(e.Message);
            }
        }

        private async Task Refresh()
        {
            try
            {
                // Network discovery is started and then given a fixed 2 s, without blocking the
                // page, before the lists of addresses are rebuilt by the render.
                NetworkDiscovery.Search();
            }
            catch(Exception e)
            {
                DisplayError(e.Message);
            }
            // The wait and the re-render also happen when Search throws, so the page still redraws
            // with whatever lists the hub reports.
            await Task.Delay(2000);
            StateHasChanged();
        }

        private void NavFocuser1()
        {
            // Each hub owns two focuser pages numbered HubID*2 and HubID*2+1, so hub 1 opens
            // focusersettings/2 here and focusersettings/3 for its second focuser.
            NavigationManager.NavigateTo($"focusersettings/{HubID * 2}");
        }

        private void NavFocuser2()
        {
            NavigationManager.NavigateTo($"focusersettings/{HubID * 2 +1}");
        }

        private void NavWired()
        {
            NavigationManager.NavigateTo($"wiredip/{this.HubID}");
        }

        private void NavWiFi()
        {
            // Even with the button enabled, the setup page opens only when the hub reports an
            // attached WiFi module. Otherwise a warning toast is shown and the page stays put.
            if (Hub.WiFiModuleAttached)
            {
                NavigationManager.NavigateTo($"wifisetup/{this.HubID}");
            }
            else
            {
                this.DisplayWarning("The WiFi module must be attached in order for it to be configured.");
            }
        }

        private void DisplayError(string error)
        {
            // All of the page's error paths end here as an error toast, not as an exception.
            toastService.ShowError(error);
        }

        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
        }

        List<string> InstancedCOMPort = new List<string>();
    }
}
