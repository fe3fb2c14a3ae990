/*
 * A Blazor page that edits the settings of one focuser on a hub. On initialization it copies the
 * device's current values into its own properties, renders a form bound to those properties, and
 * on Save writes back only the values that differ from the device. FocuserID carries two things:
 * FocuserID / 2 selects the hub and FocuserID % 2 selects the focuser on that hub. The Focuser
 * property looks the device up again on every access, so the page keeps no reference of its own.
 * Validation failures and caught exceptions are reported as toasts, and Cancel, Reset and load
 * errors navigate back to the hub's settings page.
 */
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalrobex;
using Jalrobex.FocuserManager;
using TorriTor;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using System.Threading;

namespace FocusLynx.Alpaca.Pages {
    /// <summary>
    /// With the bare route, FocuserID keeps its default of 0, which is the first focuser on hub 0.
    /// </summary>
    [Route("/focusersettings")]
    [Route("/focusersettings/{FocuserID:int}")]
    public class FocuserSettings : ComponentBase, IDisposable {
        /// <summary>
        /// Backing field for DeviceType, whose setter also fills in MaximumPosition when that is
        /// still zero.
        /// </summary>
        private string deviceType;

        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IToastService toastService { get; set; }

        /// <summary>
        /// The route value encodes hub and port. For example, ID 5 gives hub 5 / 2 = 2 and focuser
        /// number 5 % 2 + 1 = 2.
        /// </summary>
        [Parameter] public int FocuserID { get; set; }

        /// <summary>
        /// The "as" cast yields null both when no device is registered under this ID and when the
        /// device is not a Focuser. OnInitialized and OnAfterRender check for that null before the
        /// handlers below use "!".
        /// </summary>
        private Focuser? Focuser => DeviceInstanceManager.GetFocuserOrDefault(this.FocuserID) as Focuser;

        /// <summary>
        /// The render tree is built by hand, and each Open/Add call takes a literal sequence number
        /// so the renderer's diff can match elements across renders. Every OpenElement is paired
        /// with a CloseElement, and the option loop reuses 28–30 for each entry it emits.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            var factory = EventCallback.Factory;
            // Numbers are formatted and parsed with the invariant culture, so decimals always use
            // '.', which is what HTML number inputs send and expect.
            var invariant = CultureInfo.InvariantCulture;

            builder.OpenElement(0, "body");
            builder.OpenElement(1, "fieldset");
            builder.OpenElement(2, "legend");
            builder.AddContent(3, "Focuser ");
            // Shows 1 or 2, derived from FocuserID as in FocuserNumber, rather than the raw ID.
            builder.AddContent(4, this.FocuserNumber);
            builder.AddContent(5, " Settings");
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n        ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "grid-container-two");

            //Nickname
            builder.AddMarkupContent(9, "<div class=\"grid-item-right\"><span>Nickname:</span></div>\r\n            ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "grid-item-left");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "type", "text");
            builder.AddAttribute(14, "name", "fname");
            // maxlength only limits typing in the browser. ValidateNickname checks the length
            // again on Save.
            builder.AddAttribute(15, "maxlength", "16");
            builder.AddAttribute(16, "style", "width:21ch;");
            // Two-way binding pattern used for every input here: "value" or "checked" is rendered
            // from the property, the onchange binder parses the browser value into the property,
            // and SetUpdatesAttributeName tells the renderer which attribute that event changes.
            builder.AddAttribute(17, "value", BindConverter.FormatValue(this.Nickname));
            builder.AddAttribute(18, "onchange", factory.CreateBinder(this, value => this.Nickname = value, this.Nickname));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n\r\n            ");

            //Focuser type
            builder.AddMarkupContent(20, "<div class=\"grid-item-right\"><span>Focuser Type:</span></div>\r\n            ");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "grid-item-left");
            builder.OpenElement(23, "select");
            builder.AddAttribute(24, "id", "devicetype");
            builder.AddAttribute(25, "style", "width:100%;max-width:21ch;");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(this.DeviceType));
            builder.AddAttribute(27, "onchange", factory.CreateBinder(this, value => this.DeviceType = value, this.DeviceType));
            builder.SetUpdatesAttributeName("value");
            // DeviceTypes rebuilds its list on each access, so the options always reflect the
            // device's current list.
            foreach (var type in this.DeviceTypes) {
                builder.OpenElement(28, "option");
                // The option value is the Designator, so DeviceType holds a designator string.
                // Save and CanHome both work on that string, not on the description.
                builder.AddAttribute(29, "value", type.Designator);
                builder.AddContent(30, type.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n\r\n            ");

            //Home or sync
            builder.AddMarkupContent(32, "<div class=\"grid-item-right\"><span>Home or Sync:</span></div>\r\n            ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "grid-item-left");
            // Focuser types that can home get a Home button. All others get a sync position input
            // and a Sync button instead.
            if (this.CanHome) {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "onclick", factory.Create<MouseEventArgs>(this, this.Home));
                builder.AddAttribute(37, "style", "min-width:9ch; vertical-align:middle;");
                builder.AddAttribute(38, "class", "button-100");
                builder.AddContent(39, "Home");
                builder.CloseElement();
            } else {
                builder.OpenElement(40, "input");
                builder.AddAttribute(41, "type", "number");
                builder.AddAttribute(42, "id", "sync");
                builder.AddAttribute(43, "name", "sync");
                builder.AddAttribute(44, "class", "number-narrow");
                builder.AddAttribute(45, "min", "0");
                // The upper limit of the sync input follows the Max. Position field as currently
                // edited, not the value stored on the device.
                builder.AddAttribute(46, "max", this.MaximumPosition);
                builder.AddAttribute(47, "value", BindConverter.FormatValue(this.SyncPosition, invariant));
                builder.AddAttribute(48, "onchange", factory.CreateBinder(this, value => this.SyncPosition = value, this.SyncPosition, invariant));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(49, "\r\n                    ");
                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "onclick", factory.Create<MouseEventArgs>(this, this.Sync));
                builder.AddAttribute(52, "style", "min-width:9ch; vertical-align:middle;");
                builder.AddAttribute(53, "class", "button-100");
                builder.AddContent(54, "Sync");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n\r\n            ");

            //Maximum position
            builder.AddMarkupContent(56, "<div class=\"grid-item-right\"><span>Max. Position:</span></div>\r\n            ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "grid-item-left");
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "type", "number");
            builder.AddAttribute(61, "id", "maxposition");
            builder.AddAttribute(62, "name", "maxposition");
            builder.AddAttribute(63, "class", "number-narrow");
            builder.AddAttribute(64, "min", "0");
            builder.AddAttribute(65, "max", "999999");
            // The max position is read-only for homing types, and Save also skips SetMaxStep when
            // CanHome is true, so editing it cannot take effect for them.
            builder.AddAttribute(66, "disabled", this.CannotSetMax);
            builder.AddAttribute(67, "value", BindConverter.FormatValue(this.MaximumPosition, invariant));
            builder.AddAttribute(68, "onchange", factory.CreateBinder(this, value => this.MaximumPosition = value, this.MaximumPosition, invariant));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n\r\n            ");

            //Step size
            builder.AddMarkupContent(70, "<div class=\"grid-item-right\"><span>Step Size:</span></div>\r\n            ");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "grid-item-left");
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "type", "number");
            // step, min and max here only guide the browser. Save applies no range check to
            // StepSize.
            builder.AddAttribute(75, "step", "0.001");
            builder.AddAttribute(76, "id", "stepsize");
            builder.AddAttribute(77, "name", "stepsize");
            builder.AddAttribute(78, "class", "number-narrow");
            builder.AddAttribute(79, "min", "0.001");
            builder.AddAttribute(80, "max", "65.5");
            builder.AddAttribute(81, "value", BindConverter.FormatValue(this.StepSize, invariant));
            builder.AddAttribute(82, "onchange", factory.CreateBinder(this, value => this.StepSize = value, this.StepSize, invariant));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n\r\n            ");

            //Backlash compensation
            builder.AddMarkupContent(84, "<div class=\"grid-item-right\"><span>Backlash Comp.:</span></div>\r\n            ");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "grid-item-left");
            builder.OpenElement(87, "input");
            builder.AddAttribute(88, "type", "checkbox");
            builder.AddAttribute(89, "id", "backlashcompenabled");
            builder.AddAttribute(90, "name", "backlashcompenabled");
            // Checkbox binding uses "checked" instead of "value", so SetUpdatesAttributeName below
            // names "checked".
            builder.AddAttribute(91, "checked", BindConverter.FormatValue(this.BacklashCompensationEnabled));
            builder.AddAttribute(92, "onchange", factory.CreateBinder(this, value => this.BacklashCompensationEnabled = value, this.BacklashCompensationEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n\r\n            ");

            //Backlash steps
            builder.AddMarkupContent(94, "<div class=\"grid-item-right\"><span>Backlash Steps:</span></div>\r\n            ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "grid-item-left");
            builder.OpenElement(97, "input");
            builder.AddAttribute(98, "type", "number");
            builder.AddAttribute(99, "id", "backlashsteps");
            builder.AddAttribute(100, "name", "backlashsteps");
            builder.AddAttribute(101, "class", "number-narrow");
            builder.AddAttribute(102, "min", "0");
            builder.AddAttribute(103, "max", "255");
            // The type argument uint is written out so the value is formatted and parsed as an
            // unsigned integer, matching BacklashSteps.
            builder.AddAttribute(104, "value", BindConverter.FormatValue<uint>(this.BacklashSteps, invariant));
            builder.AddAttribute(105, "onchange", factory.CreateBinder<uint>(this, value => this.BacklashSteps = value, this.BacklashSteps, invariant));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n\r\n            ");

            //Reverse
            builder.AddMarkupContent(107, "<div class=\"grid-item-right\"><span>Reverse:</span></div>\r\n            ");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "grid-item-left");
            builder.OpenElement(110, "input");
            builder.AddAttribute(111, "type", "checkbox");
            builder.AddAttribute(112, "id", "reverse");
            builder.AddAttribute(113, "name", "reverse");
            // Reverse is locked for homing types, but Save still writes it if the stored page
            // value differs from the device.
            builder.AddAttribute(114, "disabled", this.CanHome);
            builder.AddAttribute(115, "checked", BindConverter.FormatValue(this.Reverse));
            builder.AddAttribute(116, "onchange", factory.CreateBinder(this, value => this.Reverse = value, this.Reverse));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n\r\n            ");

            //Temperature offset
            builder.AddMarkupContent(118, "<div class=\"grid-item-right\"><span>Temp. Offset:</span></div>\r\n            ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "grid-item-left");
            builder.OpenElement(121, "input");
            builder.AddAttribute(122, "type", "number");
            builder.AddAttribute(123, "step", "0.1");
            builder.AddAttribute(124, "id", "temperatureoffset");
            builder.AddAttribute(125, "name", "temperatureoffset");
            builder.AddAttribute(126, "class", "number-narrow");
            builder.AddAttribute(127, "min", "-10.0");
            builder.AddAttribute(128, "max", "10.0");
            builder.AddAttribute(129, "value", BindConverter.FormatValue(this.TemperatureOffset, invariant));
            builder.AddAttribute(130, "onchange", factory.CreateBinder(this, value => this.TemperatureOffset = value, this.TemperatureOffset, invariant));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n\r\n            ");

            //Temperature compensation mode
            builder.AddMarkupContent(132, "<div class=\"grid-item-right\"><span>TC Mode:</span></div>\r\n            ");
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "grid-item-left");
            builder.OpenElement(135, "span");
            // TCMode and its description are shown read-only. They are edited on the temperature
            // compensation page that SetupTempComp opens.
            builder.AddContent(136, this.TCMode);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n\r\n            ");

            builder.AddMarkupContent(138, "<div class=\"grid-item-right\"><span>Description:</span></div>\r\n            ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "grid-item-left");
            builder.OpenElement(141, "span");
            builder.AddContent(142, this.TCModeDesc);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n\r\n            ");

            //Temperature compensation at start
            builder.AddMarkupContent(144, "<div class=\"grid-item-right\"><span>TC At Start:</span></div>\r\n            ");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "grid-item-left");
            builder.OpenElement(147, "input");
            builder.AddAttribute(148, "type", "checkbox");
            builder.AddAttribute(149, "id", "tcatstart");
            builder.AddAttribute(150, "name", "tcatstart");
            builder.AddAttribute(151, "checked", BindConverter.FormatValue(this.TCAtStart));
            builder.AddAttribute(152, "onchange", factory.CreateBinder(this, value => this.TCAtStart = value, this.TCAtStart));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(153, "\r\n\r\n            ");

            //Temperature compensation setup
            builder.AddMarkupContent(154, "<div class=\"grid-item-right\"><span>TC Setup:</span></div>\r\n            ");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "grid-item-left");
            builder.OpenElement(157, "button");
            // Leaves this page without saving. Any unsaved edits in this form are lost.
            builder.AddAttribute(158, "onclick", factory.Create<MouseEventArgs>(this, this.SetupTempComp));
            builder.AddAttribute(159, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(160, "class", "button-140");
            builder.AddContent(161, "Temp. Comp.");
            builder.CloseElement();
            builder.CloseElement();

            //Home on start
            if (this.CanHomeOnStart) {
                builder.AddMarkupContent(162, "<div class=\"grid-item-right\"><span>Home on Start:</span></div>\r\n            ");
                builder.OpenElement(163, "div");
                builder.AddAttribute(164, "class", "grid-item-left");
                builder.OpenElement(165, "input");
                builder.AddAttribute(166, "type", "checkbox");
                builder.AddAttribute(167, "id", "homeonstart");
                builder.AddAttribute(168, "name", "homeonstart");
                // The click handler runs alongside the onchange binder. HomeOnStartWarning shows
                // its warning only if HomeOnStart is true at the moment it runs.
                builder.AddAttribute(169, "onclick", factory.Create<MouseEventArgs>(this, this.HomeOnStartWarning));
                builder.AddAttribute(170, "checked", BindConverter.FormatValue(this.HomeOnStart));
                builder.AddAttribute(171, "onchange", factory.CreateBinder(this, value => this.HomeOnStart = value, this.HomeOnStart));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
            }

            //Reset
            builder.AddMarkupContent(172, "<div class=\"grid-item-right\"><span>Reset focuser:</span></div>\r\n            ");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "grid-item-left");
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "onclick", factory.Create<MouseEventArgs>(this, this.Reset));
            builder.AddAttribute(177, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(178, "class", "button-140");
            // Reset needs two steps: the checkbox next to it must be ticked first, because
            // ResetDisabled is simply the inverse of ResetEnabled.
            builder.AddAttribute(179, "disabled", this.ResetDisabled);
            builder.AddContent(180, "Reset");
            builder.CloseElement();
            builder.AddMarkupContent(181, "\r\n                ");
            builder.OpenElement(182, "input");
            builder.AddAttribute(183, "type", "checkbox");
            builder.AddAttribute(184, "id", "reset");
            builder.AddAttribute(185, "name", "reset");
            builder.AddAttribute(186, "checked", BindConverter.FormatValue(this.ResetEnabled));
            builder.AddAttribute(187, "onchange", factory.CreateBinder(this, value => this.ResetEnabled = value, this.ResetEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(188, "\r\n\r\n            ");

            //Cancel and save
            builder.OpenElement(189, "div");
            // Cancel calls Return, which only navigates away. The page's edited properties are
            // discarded and nothing is written to the device.
            builder.AddAttribute(190, "class", "grid-item-left");
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "onclick", factory.Create<MouseEventArgs>(this, this.Return));
            builder.AddAttribute(193, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(194, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, "\r\n            ");
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "grid-item-right");
            builder.OpenElement(198, "button");
            // Save validates and writes the edited values to the device. It stays on this page and
            // shows a toast for the result.
            builder.AddAttribute(199, "onclick", factory.Create<MouseEventArgs>(this, this.Save));
            builder.AddAttribute(200, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(201, "Save");
            builder.CloseElement();
            builder.CloseElement();

            // These close, in order, the grid div, the fieldset and the body element opened at the
            // top.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads the device state once, when the page is created. If no Focuser is found it returns
        /// and leaves every property at its default, and OnAfterRender then redirects. If the
        /// device is not connected, it first tries to connect. Any exception shows an error toast
        /// and sends the user back to the hub page.
        /// </summary>
        protected override void OnInitialized() {
            try {
                if (this.Focuser == null)
                    return;
                if (!this.FocuserConnected)
                    this.Focuser!.Connected = true;

                // This is checked again because the connect attempt above may not have succeeded.
                // If it did not, the form keeps its default values.
                if (this.FocuserConnected) {
                    this.Nickname = this.Focuser!.Nickname;
                    // At this point MaximumPosition is still 0, so the DeviceType setter sets it
                    // to 65535. The next assignment then replaces that with the device's MaxStep.
                    this.DeviceType = this.Focuser.DeviceType;
                    this.TemperatureOffset = this.Focuser!.TemperatureOffset;
                    this.MaximumPosition = this.Focuser!.MaxStep;
                    // Starts the sync field at the middle of the travel, using integer division.
                    // For example, MaxStep 65535 gives 32767.
                    this.SyncPosition = this.MaximumPosition / 2;
                    this.BacklashCompensationEnabled = this.Focuser!.BacklashCompEnabled;
                    this.BacklashSteps = this.Focuser!.BacklashCompSteps;
                    this.StepSize = this.Focuser!.StepSize;
                    this.Reverse = this.Focuser!.Reverse;
                    this.TCMode = this.Focuser!.TempCompMode;
                    // Turns the mode character into readable text by asking the device for the
                    // coefficient name.
                    this.TCModeDesc = this.Focuser.GetTempCoeffName(this.TCMode);
                    this.TCAtStart = this.Focuser!.TempCompAtStart;
                    this.HomeOnStart = this.Focuser!.HomeOnStart;
                }

                // Requests a re-render so the values loaded above appear in the form.
                StateHasChanged();
                base.OnInitialized();

            } catch (Exception ex) {
                this.DisplayError(ex.Message);
                this.Return();
            }
        }

        /// <summary>
        /// Runs after every render, not only the first one. An ID whose hub (FocuserID / 2) is not
        /// registered is sent to hub 0's settings page. A registered hub whose device is not a
        /// Focuser is sent to the root page.
        /// </summary>
        protected override void OnAfterRender(bool firstRender) {
            if (!DeviceInstanceManager.Hubs.ContainsKey(this.FocuserID / 2)) {
                this.DisplayError("Unknown focuser requested, redirecting to default");
                this.NavigationManager.NavigateTo("/instancesettings/0");
                return;
            }

            if (this.Focuser == null) {
                this.DisplayError("Not a FocusLynx, redirecting to default");
                this.NavigationManager.NavigateTo("/");
                return;
            }

            base.OnAfterRender(firstRender);
        }

        public void Dispose() {
        }

        /// <summary>
        /// Position of the focuser on its hub, 1 or 2. For example, ID 4 gives 1 and ID 5 gives 2.
        /// </summary>
        public int FocuserNumber => (this.FocuserID % 2) + 1;

        /// <summary>
        /// Reports false when there is no Focuser, so the properties that depend on it are all
        /// false in that case.
        /// </summary>
        public bool FocuserConnected => this.Focuser?.Connected ?? false;

        public string Nickname { get; set; }

        public double StepSize {get; set;}

        /// <summary>
        /// Besides storing the designator, the setter gives MaximumPosition a default of 65535
        /// whenever it is still zero. This applies both on load and when a type is picked from the
        /// dropdown.
        /// </summary>
        public string DeviceType {
            get {
                return this.deviceType;
            }
            set {
                this.deviceType = value;
                if (this.MaximumPosition == 0)
                    this.MaximumPosition = 65535;
            }
        }

        public double TemperatureOffset { get; set; }

        /// <summary>
        /// Bound to the Max. Position input and used as the upper bound when Sync checks the sync
        /// position.
        /// </summary>
        public int MaximumPosition { get; set; }

        public int SyncPosition { get; set; }

        public bool BacklashCompensationEnabled {
            get;
            set;
        }

        /// <summary>
        /// Unsigned, so negative values cannot be stored here. The form limits it to 0–255.
        /// </summary>
        public uint BacklashSteps {
            get;
            set;
        }

        public bool Reverse {
            get;
            set;
        }

        /// <summary>
        /// A single-character mode code read from the device. Only its description is looked up,
        /// and this page never writes it back.
        /// </summary>
        public char TCMode { get; set; }

        public string TCModeDesc { get; set; }

        public bool TCAtStart { get; set; }

        public bool HomeOnStart { get; set; }

        /// <summary>
        /// All three conditions must hold. This property is false whenever CanHome is false,
        /// whatever the device reports.
        /// </summary>
        public bool CanHomeOnStart => this.FocuserConnected && this.CanHome && (this.Focuser?.CanHomeOnStart ?? false);

        /// <summary>
        /// A device counts as homing-capable when its designator starts with 'O'. This one flag
        /// chooses between Home and Sync, locks Reverse and the max position, and gates Home on
        /// Start.
        /// </summary>
        public bool CanHome => this.FocuserConnected && this.DeviceType.StartsWith('O');

        /// <summary>
        /// Has the same value as CanHome, since CanHome already requires FocuserConnected.
        /// </summary>
        public bool CannotSetMax => this.FocuserConnected && this.CanHome;

        public bool ResetEnabled { get; set; }

        public bool ResetDisabled => !this.ResetEnabled;

        /// <summary>
        /// Merges, in order, each selectable focuser's default type and then its subtypes into one
        /// flat list. It keeps only the first entry for each Designator. For example, two entries
        /// sharing the same default designator produce a single option. With no Focuser the list is
        /// empty. An exception partway through is swallowed, and the entries collected so far are
        /// still returned.
        /// </summary>
        public List<FocuserType> DeviceTypes { 
            get {
                var deviceTypes = new List<FocuserType>();
                try {
                    foreach (var focuser in (this.Focuser?.DeviceTypes) ?? new List<SelectableFocuser>()) {
                        //Add default device type if not already included
                        if (!deviceTypes.Any(t => t.Designator == focuser.Default.Designator))
                            deviceTypes.Add(focuser.Default);

                        //Add sub types if not already included
                        foreach (var sub in focuser.SubTypes) {
                            if (!deviceTypes.Any(t => t.Designator == sub.Designator))
                                deviceTypes.Add(sub);
                        }
                    }
                } catch { }
                return deviceTypes;
            }
        }

        /// <summary>
        /// The relative URL resolves against the app's base URI and carries the same FocuserID to
        /// the temperature compensation page.
        /// </summary>
        public void SetupTempComp() => this.NavigationManager.NavigateTo($"tempcomp/{this.FocuserID}");

        /// <summary>
        /// Accepts positions from 0 to MaximumPosition inclusive. For example, with a maximum of
        /// 1000, a value of 1200 only shows a warning and nothing is sent to the device. Device
        /// errors appear as an error toast.
        /// </summary>
        public void Sync() {
            try {
                if (this.SyncPosition > this.MaximumPosition || this.SyncPosition < 0)
                    this.DisplayWarning($"The Sync position must be between 0 and {this.MaximumPosition}");
                else
                    this.Focuser!.Sync(this.SyncPosition);

            } catch (Exception ex) {
                this.DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when disconnected. Errors from the device are shown as an error toast
        /// instead of propagating.
        /// </summary>
        public void Home() {
            try {
                if (this.FocuserConnected)
                    this.Focuser!.Home();

            } catch (Exception ex) {
                this.DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// Restores the device defaults, then returns to the hub page. If ResetDefaults throws, the
        /// user stays on this page with an error toast.
        /// </summary>
        public void Reset() {
            try {
                this.Focuser!.ResetDefaults();
                this.DisplaySuccess("Focuser has been reset to defaults.");
                this.Return();
            } catch (Exception ex) {
                this.DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// Shows a warning only; it does not change the checkbox or the stored value.
        /// </summary>
        public void HomeOnStartWarning() {
            if (this.HomeOnStart)
                this.DisplayWarning("For most focusers it is recommended to keep Home on Start On.");
        }

        /// <summary>
        /// First ensures a connection, then runs every validation before writing anything. The
        /// first check that fails shows a warning and returns, so an invalid form never leaves the
        /// device partly updated. After that, each setting is written only if it differs from the
        /// value the device currently reports.
        /// </summary>
        public void Save() {
            try {
                //Connect to the focuser if not connected
                if (!this.FocuserConnected)
                    this.Focuser!.Connected = true;

                //Validate settings
                if (!ValidateNickname()) 
                    return;
                // The selected designator must still be among the options DeviceTypes builds for
                // this device.
                if (!this.DeviceTypes.Any(t => t.Designator == this.DeviceType)) {
                    this.DisplayWarning("Selected device type is not availible for this device.");
                    return;
                }
                if (this.TemperatureOffset < -10 || this.TemperatureOffset > 10) {
                    this.DisplayWarning("Temperature offset should be between -10 and 10");
                    return;
                }
                // The accepted range is 1 to 999999, so a maximum of 0 is rejected here.
                if (this.MaximumPosition < 1 || this.MaximumPosition > 999999) {
                    this.DisplayWarning("The Max Position should be between 0 and 999999");
                    return;
                }
                if (this.BacklashSteps < 0 || this.BacklashSteps > 255) {
                    this.DisplayWarning("Backlash Steps should be between 0 and 255");
                    return;
                }

                //Save settings
                if (this.Nickname != this.Focuser!.Nickname)
                    this.Focuser.Nickname = this.Nickname;
                if (this.DeviceType != this.Focuser.DeviceType)
                    this.Focuser.DeviceType = this.DeviceType;
                if (this.TemperatureOffset != this.Focuser.TemperatureOffset)
                    this.Focuser.TemperatureOffset = this.TemperatureOffset;
                // The maximum is written only for types that cannot home, matching the disabled
                // input in the form.
                if (this.MaximumPosition != this.Focuser.MaxStep && !this.CanHome)
                    this.Focuser.SetMaxStep(this.MaximumPosition);
                if (this.BacklashCompensationEnabled != this.Focuser.BacklashCompEnabled)
                    this.Focuser.BacklashCompEnabled = this.BacklashCompensationEnabled;
                if (this.BacklashSteps != this.Focuser.BacklashCompSteps)
                    this.Focuser.BacklashCompSteps = this.BacklashSteps;
                if (this.Reverse != this.Focuser.Reverse)
                    this.Focuser.Reverse = this.Reverse;
                if (this.TCAtStart != this.Focuser.TempCompAtStart)
                    this.Focuser.TempCompAtStart = this.TCAtStart;
                if (this.StepSize != this.Focuser.StepSize)
                    this.Focuser.StepSize = this.StepSize;
                if (this.HomeOnStart != this.Focuser.HomeOnStart)
                    this.Focuser.HomeOnStart = this.HomeOnStart;

                // Blocks the calling thread for one second before the success toast is shown.
                Thread.Sleep(1000);
                this.DisplaySuccess("Settings saved!");

            } catch (Exception ex) {
                this.DisplayError(ex.Message);
            }
        }
        /// <summary>
        /// Accepts nicknames of 3 to 16 characters inclusive that contain no '&lt;' or '&gt;' and
        /// only characters with codes 0–127. For example, "ab" fails the length check, while "Main
        /// Scope" passes. Each failure shows its own warning, and the checks run in the order
        /// written.
        /// </summary>
        private bool ValidateNickname() {
            if (this.Nickname.Length > 16) {
                this.DisplayWarning("The nickname must be less then 16 characters");
                return false;
            }
            if (this.Nickname.Length < 3) {
                this.DisplayWarning("The nickname must be at least 3 characters");
                return false;
            }
            if (this.Nickname.Contains('<') || this.Nickname.Contains('>')) {
                this.DisplayWarning("The nickname must not contain < or >");
                return false;
            }
            foreach(char c in this.Nickname) {
                if (c > 127) {
                    this.DisplayWarning("The nickname may only contian ASCII characters");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Navigates to the hub's settings page. Flooring ID / 2 gives the hub index, so ID 5 goes
        /// to instancesettings/2.
        /// </summary>
        private void Return() => this.NavigationManager.NavigateTo($"instancesettings/{Math.Floor((double)this.FocuserID / 2)}");

        /// <summary>
        /// These three helpers route messages to the injected toast service at error, warning or
        /// success level.
        /// </summary>
        private void DisplayError(string message) => this.toastService.ShowError(message);
        private void DisplayWarning(string message) => this.toastService.ShowWarning(message);
        private void DisplaySuccess(string message) => this.toastService.ShowSuccess(message);
    }
}
