/*
 * Blazor page for one device hub, picked by the HubID route value from the shared
 * DeviceInstanceManager.Hubs dictionary. On it the user chooses a serial, wired or WiFi
 * connection, connects or disconnects, sets LED brightness and opens the hub's sub-pages. The
 * form's choices are kept as strings in a locked per-instance settings dictionary, keyed by name
 * plus HubID, so the timer thread and the render can both reach them. SetParametersAsync seeds
 * those choices from the hub whenever parameters arrive, the render reads them back through
 * properties, and Connect copies them onto the hub before calling ConnectHub. A 100 ms timer
 * watches the hub's connection state and queues a redraw when it changes; Dispose unhooks it.
 */
using Blazored.Toast.Services;
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Jalrobex.FocusLynx;
using TorriTor;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/focuslynxhub")]
    [Route("/focuslynxhub/{HubID:int}")]
    public class FocusLynxHub : ComponentBase, IDisposable
    {
        /// <summary>
        /// Holds the connection method, the selected port and addresses, and the last seen
        /// connection state, all as strings. Keys end in HubID, e.g. "SelectedWiFi2" for hub 2, so
        /// values kept for one hub are not read back if this instance is given another HubID. Every
        /// read and write goes through GetSetting and SetSetting, which lock on this object.
        /// </summary>
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Filled from the numbered route. When the route has no number this is not set, and a
        /// fresh instance keeps 0. It picks the hub, the setting keys and the sub-page links.
        /// </summary>
        [Parameter]
        public int HubID { get; set; }

        /// <summary>
        /// Its Changed is called only after ConnectHub returns without throwing.
        /// </summary>
        [Inject] private MenuRefreshService menuRefresh {get; set;}    // menu refresh service

        [Inject] NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Every error and warning on this page is shown through this service, via DisplayError and
        /// DisplayWarning.
        /// </summary>
        [Inject] IToastService toastService { get; set; }

        /// <summary>
        /// Builds three fieldsets: connection controls, hub settings and focuser buttons. Each
        /// property used here is read on every render, so HubConnected and the port and address
        /// lists come fresh from the hub each time. The sequence numbers are fixed literals that
        /// Blazor's diff uses to match old and new frames, so edits to the markup should keep them
        /// rising through the method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // An unknown HubID renders nothing until OnAfterRender has redirected to hub 0.
            if (Hub == null)
                return;
            builder.OpenElement(0, "body");
            builder.AddMarkupContent(1, "\r\n    ");

            // Connection
            builder.OpenElement(2, "fieldset");
            builder.AddMarkupContent(3, "\r\n        ");
            builder.AddMarkupContent(4, "<legend>Connection</legend>\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "grid-container-two");
            builder.AddMarkupContent(7, "\r\n\r\n            ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "grid-item-left");
            builder.AddMarkupContent(10, "\r\n                ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "id", "circle");
            // Red while the hub reports connected, gray otherwise. The dot and the button beside
            // it both call ConnectOrDisconnect.
            builder.AddAttribute(13, "style", "background-color:" + ConnectionColor + ";  vertical-align:middle;");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(15, "class", "dot");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(19, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(20, "class", "button-100");
            builder.AddContent(21, ConnectText);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "grid-item-left");
            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "grid-container-one");
            builder.AddMarkupContent(29, "\r\n\r\n                    ");

            // Serial
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "grid-item-left");
            builder.AddMarkupContent(32, "\r\n                        ");
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "checkbox");
            // All three checkboxes share this name, e.g. "connection_method1" for hub 1. They
            // behave as one choice because each checked state is computed from the single stored
            // ConnectionMethod, so after the redraw that follows a change only the chosen box
            // stays ticked.
            builder.AddAttribute(35, "name", connection_method);
            // DisableConnection is true while connected, so the method and port choices stay
            // locked until the hub is disconnected.
            builder.AddAttribute(36, "disabled", DisableConnection);
            builder.AddAttribute(37, "checked", BindConverter.FormatValue(Serial));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => Serial = value, Serial));
            // Tells the renderer that onchange updates the checked attribute, so the box in the
            // browser and the rendered value stay in step.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                        ");
            builder.AddMarkupContent(40, "<label for=\"serial\">Serial Port:</label>\r\n                        ");
            builder.OpenElement(41, "select");
            builder.AddAttribute(42, "width", "200px");
            builder.AddAttribute(43, "disabled", DisableConnection);
            builder.AddAttribute(44, "value", BindConverter.FormatValue(SelectedComPorts));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedComPorts = value, SelectedComPorts));
            builder.SetUpdatesAttributeName("value");
            builder.AddMarkupContent(46, "\r\n");
            // The same sequence numbers, 47 to 51, repeat for every port. Blazor allows this
            // inside a loop and matches the frames in order, without keys.
            foreach (string port in ComPorts)
            {
                builder.AddContent(47, "                                    ");
                builder.OpenElement(48, "option");
                builder.AddAttribute(49, "value", port);
                builder.AddContent(50, port);
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n");
            }
            builder.AddContent(52, "                        ");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n\r\n                    ");

            // Ethernet
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "grid-item-left");
            builder.AddAttribute(57, "disabled", DisableConnection);
            builder.AddMarkupContent(58, "\r\n                        ");
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "type", "checkbox");
            builder.AddAttribute(61, "name", connection_method);
            builder.AddAttribute(62, "disabled", DisableConnection);
            builder.AddAttribute(63, "checked", BindConverter.FormatValue(Ethernet));
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => Ethernet = value, Ethernet));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                        ");
            builder.AddMarkupContent(66, "<label for=\"ethernet\">Wired IP:</label>\r\n                        ");
            builder.OpenElement(67, "select");
            builder.AddAttribute(68, "width", "200px");
            builder.AddAttribute(69, "disabled", DisableConnection);
            builder.AddAttribute(70, "value", BindConverter.FormatValue(SelectedEthernet));
            builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedEthernet = value, SelectedEthernet));
            builder.SetUpdatesAttributeName("value");
            builder.AddMarkupContent(72, "\r\n");
            // Fed from the hub's discovered wired addresses. Refresh redraws this list after a new
            // search.
            foreach (string ip in EthernetIPs)
            {
                builder.AddContent(73, "                                ");
                builder.OpenElement(74, "option");
                builder.AddAttribute(75, "value", ip);
                builder.AddContent(76, ip);
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n");
            }
            builder.AddContent(78, "                        ");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n\r\n                    ");

            // WiFi
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "grid-item-left");
            builder.AddMarkupContent(83, "\r\n                        ");
            builder.OpenElement(84, "input");
            builder.AddAttribute(85, "type", "checkbox");
            builder.AddAttribute(86, "name", connection_method);
            builder.AddAttribute(87, "disabled", DisableConnection);
            builder.AddAttribute(88, "checked", BindConverter.FormatValue(WiFi));
            builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, value => WiFi = value, WiFi));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                        ");
            builder.AddMarkupContent(91, "<label for=\"wifi\">WiFi IP:</label>\r\n                        ");
            builder.OpenElement(92, "select");
            builder.AddAttribute(93, "width", "200px");
            builder.AddAttribute(94, "disabled", DisableConnection);
            // SelectedWiFi is stored apart from SelectedEthernet, though both may be preset from
            // the same Hub.SavedIPAddress.
            builder.AddAttribute(95, "value", BindConverter.FormatValue(SelectedWiFi));
            builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, value => SelectedWiFi = value, SelectedWiFi));
            builder.SetUpdatesAttributeName("value");
            builder.AddMarkupContent(97, "\r\n");
            foreach (string ip in WiFiIPs)
            {
                builder.AddContent(98, "                                ");
                builder.OpenElement(99, "option");
                builder.AddAttribute(100, "value", ip);
                builder.AddContent(101, ip);
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n");
            }
            builder.AddContent(103, "                        ");
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n\r\n                    ");

            // Refresh
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "grid-item-left");
            builder.AddMarkupContent(108, "\r\n                        ");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "id", "refresh");
            builder.AddAttribute(111, "type", "button");
            // Like the other connection controls, Refresh is off while connected. Its handler is
            // async, and the redraw comes after its wait ends.
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddAttribute(113, "class", "button-100");
            builder.AddAttribute(114, "disabled", DisableConnection);
            builder.AddContent(115, "Refresh");
            builder.CloseElement();
            builder.AddMarkupContent(116, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(118, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n    ");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n\r\n    ");

            // Hub Settings
            builder.OpenElement(122, "fieldset");
            builder.AddMarkupContent(123, "\r\n        ");
            builder.AddMarkupContent(124, "<legend>Hub Settings</legend>\r\n        ");
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "grid-container-two");
            builder.AddMarkupContent(127, "\r\n            ");
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "grid-item-left");
            builder.AddMarkupContent(130, "\r\n                ");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "id", "wiredip");
            builder.AddAttribute(133, "type", "button");
            // NavWired does no check of its own; the disabled flag below is the only guard on this
            // button.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavWired));
            // True here means the button is disabled: it is true while the hub
            // is disconnected or has no Ethernet.
            builder.AddAttribute(135, "disabled", DisableWiredConfig);
            builder.AddAttribute(136, "class", "button-140");
            builder.AddContent(137, "Wired IP Config");
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(139, "\r\n            ");
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "grid-item-right");
            builder.AddMarkupContent(142, "\r\n                ");
            builder.AddMarkupContent(143, "<span>LED:</span>\r\n                ");
            builder.OpenElement(144, "input");
            builder.AddAttribute(145, "type", "range");
            builder.AddAttribute(146, "min", "0");
            builder.AddAttribute(147, "max", "99");
            builder.AddAttribute(148, "class", "slider");
            builder.AddAttribute(149, "id", "myRange");
            // The slider's 0 to 99 value goes to Hub.SetLEDBrightness unchanged. Binding on
            // onchange fires when the slider is released, not while dragging. A disconnected hub
            // shows 0 and ignores moves.
            builder.AddAttribute(150, "value", BindConverter.FormatValue(LEDSettings));
            builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, value => LEDSettings = value, LEDSettings));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(153, "\r\n\r\n            ");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "grid-item-left");
            builder.AddMarkupContent(156, "\r\n                ");
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "id", "wifiip");
            builder.AddAttribute(159, "type", "button");
            // NavWiFi checks WiFiModuleAttached at click time. Support, which enables this button,
            // and an attached module are therefore tested separately.
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavWiFi));
            builder.AddAttribute(161, "disabled", DisableWiFiConfig);
            builder.AddAttribute(162, "class", "button-140");
            builder.AddContent(163, "WiFi Config");
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(165, "\r\n            ");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "grid-item-right");
            builder.AddMarkupContent(168, "\r\n                ");
            builder.AddMarkupContent(169, "<span>Firmware Version:</span>\r\n                ");
            builder.OpenElement(170, "span");
            // Shows "?" until the hub is connected.
            builder.AddContent(171, FirmwareVersion);
            builder.CloseElement();
            builder.AddMarkupContent(172, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(173, "\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(174, "\r\n    ");
            builder.CloseElement();
            builder.AddMarkupContent(175, "\r\n\r\n    ");

            // Focuser Settings
            builder.OpenElement(176, "fieldset");
            builder.AddMarkupContent(177, "\r\n        ");
            builder.AddMarkupContent(178, "<legend>Focuser Settings</legend>\r\n        ");
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "grid-container-two");
            builder.AddMarkupContent(181, "\r\n            ");
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "grid-item-left");
            builder.AddMarkupContent(184, "\r\n                ");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "id", "focuser1settings");
            builder.AddAttribute(187, "type", "button");
            builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavFocuser1));
            // Focuser 1 needs only a live connection. Its settings page number is HubID*2; see
            // NavFocuser1.
            builder.AddAttribute(189, "disabled", DisableDisconnection);
            builder.AddAttribute(190, "class", "button-140");
            builder.AddContent(191, "Setup Focuser 1");
            builder.CloseElement();
            builder.AddMarkupContent(192, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(193, "\r\n            ");
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "grid-item-right");
            builder.AddMarkupContent(196, "\r\n                ");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "id", "focuser2settings");
            builder.AddAttribute(199, "type", "button");
            builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavFocuser2));
            // As with DisableWiredConfig, true disables the button: it is true when the hub is
            // disconnected or lacks a second focuser.
            builder.AddAttribute(201, "disabled", DisableFocuser2);
            builder.AddAttribute(202, "class", "button-140");
            builder.AddContent(203, "Setup Focuser 2");
            builder.CloseElement();
            builder.AddMarkupContent(204, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(205, "\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(206, "\r\n    ");
            builder.CloseElement();
            builder.AddMarkupContent(207, "\r\n");
            builder.CloseElement();
        }

        /// <summary>
        /// Built on each read, so it follows any change to HubID.
        /// </summary>
        public string connection_method
        {
            get { return "connection_method" + HubID.ToString(); }
        }

        /// <summary>
        /// A missing key gives string.Empty rather than an exception. ConnectionMethod and
        /// LastConnectionState treat that as "not set".
        /// </summary>
        public string GetSetting(string key)
        {
            // The timer thread and the renderer both use the dictionary, so each access is locked.
            lock (settings)
            {
                if (!settings.ContainsKey(key))
                {
                    return string.Empty;
                }

                return settings[key];
            }
        }

        /// <summary>
        /// Adds or overwrites the entry under the same lock; a null value is stored as it is.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            lock (settings)
            {
                if (settings.ContainsKey(key))
                {
                    settings[key] = value;
                }
                else
                {
                    settings.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Stored as the enum member's name. An unset or unparsable value makes TryParse fail and
        /// leaves the enum's zero value, so a fresh page reads as that member until
        /// SetParametersAsync copies Hub.ConnectionMethod in.
        /// </summary>
        private ConnectionMethods ConnectionMethod
        {
            get
            {
                Enum.TryParse(GetSetting("ConnectionMethod" + HubID.ToString()), out ConnectionMethods read);
                return read;
            }
            set
            {
                SetSetting("ConnectionMethod" + HubID.ToString(), value.ToString());
            }
        }

        public bool Serial
        {
            get
            {
                return ConnectionMethod == ConnectionMethods.Serial;
            }
            // Any change event sets this method, whatever value is bound, so unticking a box still
            // selects it. The serial port list is preset: the hub's COM port wins; otherwise the
            // first entry is used, and an empty list leaves the value as it was.
            set
            {
                ConnectionMethod = ConnectionMethods.Serial;
                if (ComPorts.Contains(Hub.COMPortName))
                    SelectedComPorts = Hub.COMPortName;
                else if (ComPorts.Length >= 1)
                    SelectedComPorts = ComPorts[0];
            }
        }

        public bool Ethernet
        {
            get
            {
                return ConnectionMethod == ConnectionMethods.WiredEthernet;
            }
            // Follows the same pattern as Serial: any change event picks wired Ethernet. The hub's
            // saved address is then preselected if the wired list holds it, otherwise the first
            // wired address; an empty list keeps the old selection.
            set
            {
                ConnectionMethod = ConnectionMethods.WiredEthernet;
                if (EthernetIPs.Contains(Hub.SavedIPAddress))
                    SelectedEthernet = Hub.SavedIPAddress;
                else if (EthernetIPs.Length >= 1)
                    SelectedEthernet = EthernetIPs[0];
            }
        }

        public bool WiFi
        {
            get
            {
                return ConnectionMethod == ConnectionMethods.WiFi;
            }

            // This presets the WiFi address: the saved address if it is listed, otherwise the
            // first address.
            set
            {
                // An empty WiFi list leaves SelectedWiFi as it was.
                ConnectionMethod = ConnectionMethods.WiFi;
                if (WiFiIPs.Contains(Hub.SavedIPAddress))
                    SelectedWiFi = Hub.SavedIPAddress;
                else if (WiFiIPs.Length >= 1)
                    SelectedWiFi = WiFiIPs[0];
            }
        }

        /// <summary>
        /// All three flags below are true when the button should be disabled. Hub.HubController is
        /// only read while the hub is connected.
        /// </summary>
        public bool DisableWiredConfig
        {
            get
            {
                if (DisableDisconnection == true)
                    return true;
                else
                    return !Hub.HubController.SupportsEthernet;
            }
        }

        public bool DisableWiFiConfig
        {
            get
            {
                if (DisableDisconnection == true)
                    return true;
                else
                    return !Hub.HubController.SupportsWiFi;
            }
        }

        public bool DisableFocuser2
        {
            get
            {
                if (DisableDisconnection == true)
                    return true;
                else
                    return !Hub.HubController.SupportsFocuser2;
            }
        }

        /// <summary>
        /// Holds one port name. Connect copies it to Hub.COMPortName when the method is serial.
        /// </summary>
        public string SelectedComPorts
        {
            get
            {
                return (GetSetting("SelectedComPorts" + HubID.ToString()));
            }
            set
            {
                SetSetting("SelectedComPorts" + HubID.ToString(), value);
            }

        }

        /// <summary>
        /// For wired connections Connect copies this to Hub.SavedIPAddress, unless it is empty or
        /// null.
        /// </summary>
        public string SelectedEthernet
        {
            get
            {
                return (GetSetting("SelectedEthernet" + HubID.ToString()));
            }
            set
            {
                SetSetting("SelectedEthernet" + HubID.ToString(), value);
            }

        }

        public string SelectedWiFi
        {
            get
            {
                return (GetSetting("SelectedWiFi" + HubID.ToString()));
            }
            set
            {
                SetSetting("SelectedWiFi" + HubID.ToString(), value);
            }

        }

        public string ConnectionColor
        {
            get
            {
                if (HubConnected)
                    return "red";
                else
                    return "gray";
            }
        }

        /// <summary>
        /// Reads the hub live on every call. With an unknown HubID, Hub is null and this throws,
        /// which is why the render and SetParametersAsync return early on a null hub.
        /// </summary>
        public bool HubConnected
        {
            get
            {
                return Hub.IsHubConnected;
            }
            set
            {
                return;
            }
        }

        public string ConnectText
        {
            get
            {
                if (HubConnected)
                {
                    return ("Disconnect");
                }
                else
                {
                    return ("Connect");
                }
            }
        }

        /// <summary>
        /// True while connected, so the serial, wired and WiFi choices and Refresh lock once a link
        /// is up.
        /// </summary>
        public bool DisableConnection
        {
            get
            {
                return HubConnected;
            }
        }

        /// <summary>
        /// The inverse: true while disconnected. That turns off the hub-settings and focuser
        /// buttons, which need a live hub.
        /// </summary>
        public bool DisableDisconnection
        {
            get
            {
                return !DisableConnection;
            }
        }

        /// <summary>
        /// The connection state seen at the last timer tick, stored as bool.ToString text. It reads
        /// false before the first tick, so a page opened on an already connected hub gets one
        /// redraw on that first tick: false differs from true.
        /// </summary>
        bool LastConnectionState
        {
            get
            {
                string value = GetSetting("LastConnectionState" + HubID.ToString());
                if (value == string.Empty)
                    return false;
                return bool.Parse(value);
            }
            set
            {
                SetSetting("LastConnectionState" + HubID.ToString(), value.ToString());
            }
        }

        /// <summary>
        /// Reading gives 0 when disconnected. A write reaches the hub only when connected and
        /// different from the current brightness, so binding the same value back makes no call. Hub
        /// errors are shown as an error toast rather than thrown out of the event.
        /// </summary>
        public int LEDSettings
        {
            get
            {
                if (HubConnected == false)
                    return 0;

                return Hub.LedBrightness;
            }
            set
            {
                try
                {
                    if (HubConnected)
                    {
                        if (Hub.LedBrightness != value)
                        {
                            Hub.SetLEDBrightness(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisplayError(ex.Message);
                }

            }
        }

        /// <summary>
        /// Gives "?" while disconnected; otherwise the hub's version as text.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                if (HubConnected == false)
                    return "?";

                return Hub.FirmwareVersion.ToString();
            }
        }

        private List<string> InstancedCOMPort = new List<string>();

        /// <summary>
        /// Unhooks and stops the timer so that later ticks no longer queue redraws for this page.
        /// System.Timers can still deliver a tick that was already under way; the catch in
        /// OnPageRefresh covers that case.
        /// </summary>
        public void Dispose()
        {
            timer.Elapsed -= OnPageRefresh;
            timer.Stop();
        }

        /// <summary>
        /// Fires every 100 ms on a thread-pool thread, not on the component's dispatcher. That is
        /// why the settings accessors lock and OnPageRefresh goes through InvokeAsync.
        /// </summary>
        Timer timer = new Timer(100);

        /// <summary>
        /// Starts the polling once for each instance; AutoReset keeps the timer repeating until
        /// Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            timer.Elapsed += OnPageRefresh;
            timer.AutoReset = true;
            timer.Enabled = true;
            base.OnInitialized();
        }

        /// <summary>
        /// An unknown HubID redirects to hub 0. This check runs after rendering, and the render
        /// of an unknown HubID is empty.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            // Runs after every render, not only the first. A HubID that changes to an unknown
            // value is therefore caught too.
            if (Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.ContainsKey(HubID) == false)
            {
                // Requested hub doesn't exist, redirect to a sane location.
                DisplayError("Unknown Hub Requested, redirecting to default");
                NavigationManager.NavigateTo("/focuslynxhub/0");
            }
            base.OnAfterRender(firstRender);
        }

        /// <summary>
        /// Queues a redraw only when the connection state differs from the last tick, e.g. false
        /// then true after the hub was connected without this page. Otherwise the 100 ms polling
        /// renders nothing. InvokeAsync moves StateHasChanged onto the component's dispatcher,
        /// since the timer thread is not that dispatcher.
        /// </summary>
        void OnPageRefresh(object source, ElapsedEventArgs e)
        {
            // This causes a refresh next time the web-ui is updated. If this somehow throws, the page has been destroyed.
            try
            {
                // With an unknown HubID, Hub is null and HubConnected throws; the empty catch
                // swallows that as well.
                if (LastConnectionState != HubConnected)
                {
                    LastConnectionState = HubConnected;
                    InvokeAsync(StateHasChanged);
                }
            }
            catch
            {
            }
        }

        public override async Task SetParametersAsync(ParameterView parameters)
        {
            // The base call assigns HubID first, and every step below depends on it.
            await base.SetParametersAsync(parameters);
            // After setting the HubID, go load the settings. An unknown HubID has none; OnAfterRender
            // redirects it.
            if (Hub == null)
                return;

            // The selections are seeded from the hub each time parameters are set, so choices made
            // on the page but not yet used to connect are replaced. Each list prefers the hub's
            // own port or address, then falls back to its first entry, and leaves the value alone
            // if the list is empty.
            if (ComPorts.Contains(Hub.COMPortName))
                SelectedComPorts = Hub.COMPortName;
            else if (ComPorts.Length >= 1)
                SelectedComPorts = ComPorts[0];

            if (EthernetIPs.Contains(Hub.SavedIPAddress))
                SelectedEthernet = Hub.SavedIPAddress;
            else if (EthernetIPs.Length >= 1)
                SelectedEthernet = EthernetIPs[0];

            if (WiFiIPs.Contains(Hub.SavedIPAddress))
                SelectedWiFi = Hub.SavedIPAddress;
            else if (WiFiIPs.Length >= 1)
                SelectedWiFi = WiFiIPs[0];

            // Set last and through the private property rather than the Serial, Ethernet or WiFi
            // setters, so the hub's method is copied without running their preselection again.
            ConnectionMethod = Hub.ConnectionMethod;
        }

        public string[] ComPorts
        {
            // Ports are sorted so that the dropdown order and the fallback to the first entry stay
            // the same from one render to the next. Ports whose name contains ttyAMA0 are left out,
            // so neither the dropdown nor a fallback offers one.
            get { return Hub.AvailibleSerialPorts.Select(p => p.Port).Where(p => !p.Contains("ttyAMA0")).OrderBy(o => o).ToArray(); }
        }

        /// <summary>
        /// A fresh array from the hub's list on every read. The render, the setters and
        /// SetParametersAsync each read it again, so they can see different contents if discovery
        /// adds addresses in between.
        /// </summary>
        public string[] EthernetIPs
        {
            get { return Hub.AvailibleEthernetIPs.ToArray(); }
        }

        public string[] WiFiIPs
        {
            get { return Hub.AvailibleWiFiIPs.ToArray(); }
        }

        /// <summary>
        /// Looked up again on each access. GetValueOrDefault gives null for an unknown HubID, which
        /// the render and SetParametersAsync check.
        /// </summary>
        private Jalrobex.Interfaces.IDeviceHub Hub
        {
            get
            {
                return Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.GetValueOrDefault(HubID);
            }
        }

        /// <summary>
        /// Both the status dot and the button call this. The branch follows the hub's live state,
        /// not the label that was last drawn.
        /// </summary>
        public void ConnectOrDisconnect()
        {
            if (HubConnected)
                Disconnect();
            else
                Connect();

        }

        /// <summary>
        /// Copies the stored form choices onto the hub before connecting, so the hub uses the
        /// method and endpoint shown on screen. Only the endpoint for the chosen method is copied.
        /// An empty or null WiFi or wired selection leaves Hub.SavedIPAddress as it was, while the
        /// serial port is copied even when empty.
        /// </summary>
        private void Connect()
        {
            Hub.ConnectionMethod = ConnectionMethod;
            if (ConnectionMethod == ConnectionMethods.Serial)
            {
                Hub.COMPortName = SelectedComPorts;
            }
            else if (ConnectionMethod == ConnectionMethods.WiFi)
            {
                if (SelectedWiFi != string.Empty && SelectedWiFi != null)
                {
                    Hub.SavedIPAddress = SelectedWiFi;
                }
            }
            else if (ConnectionMethod == ConnectionMethods.WiredEthernet)
            {
                if (SelectedEthernet != string.Empty && SelectedEthernet != null)
                {
                    Hub.SavedIPAddress = SelectedEthernet;
                }
            }

            try
            {
                // Checked again here, so a hub that became connected between the render and the
                // click is not connected twice, and menuRefresh is not told.
                if (Hub.IsHubConnected == false)
                {
                    Hub.ConnectHub();
                    // Skipped if ConnectHub throws, because control jumps to the catch.
                    menuRefresh.Changed();
                }
            }
            catch (Exception ex)
            {
                DisplayError("Error connecting. Message is: " + ex.Message);
            }
        }

        /// <summary>
        /// Any error from DisconnectHub is shown as a toast. The page redraws on the next timer
        /// tick that sees the connection state change.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                Hub.DisconnectHub();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        private async Task Refresh()
        {
            try
            {
                // A failed search is reported, but the wait and redraw below still run, so the
                // lists show whatever the hub already has.
                NetworkDiscovery.Search();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
            // Waits 2 s, without blocking the circuit, so the search can add addresses before the
            // lists are redrawn.
            await Task.Delay(2000);
            StateHasChanged();
        }

        private void NavFocuser1()
        {
            // Each hub owns two focuser pages: hub n gives 2n and 2n+1, e.g. hub 1 gives 2 and 3.
            // The path is relative to the app's base URI, and false keeps the navigation
            // client-side.
            NavigationManager.NavigateTo($"focuslynxfocusersettings/{HubID*2+0}", false);
        }

        private void NavFocuser2()
        {
            NavigationManager.NavigateTo($"focuslynxfocusersettings/{HubID * 2 + 1}", false);
        }

        private void NavWired()
        {
            // The hub index is passed on unchanged, unlike the doubled focuser numbers.
            NavigationManager.NavigateTo($"wiredip/{HubID}", false);
        }

        private void NavWiFi()
        {
            // The button is enabled by SupportsWiFi; this second check needs the module to be
            // attached, and it warns instead of navigating.
            if (Hub.WiFiModuleAttached)
            {
                NavigationManager.NavigateTo($"wifisetup/{HubID}", false);
            }
            else
            {
                DisplayWarning("The WiFi module must be attached in order for it to be configured.");
            }
        }

        private void DisplayError(string error)
        {
            toastService.ShowError(error);
        }

        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
        }

    }
}
