/*
 * Shows and edits the settings of one focuser, which it finds from the FocuserID route value by
 * asking Jalrobex.FocuserManager.DeviceInstanceManager again on every access. OnInitialized
 * connects the device if needed and copies its current settings into the page's own properties.
 * The form binds two-way to those copies, so edits stay on the page until Save. Save checks every
 * edited value first and then writes only the values that differ from the device, while Home, Sync
 * and Reset act on the device at once. OnAfterRender sends the user to hub 0 when the hub for this
 * ID is unknown, and all results and rejected input are reported as toast messages.
 */
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalrobex.FocusLynx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace FocusLynx.Alpaca.Pages
{
    /// <summary>
    /// The route without an ID leaves FocuserID at 0, which the page treats as the first focuser of
    /// hub 0.
    /// </summary>
    [Route("/focuslynxfocusersettings")]
    [Route("/focuslynxfocusersettings/{FocuserID:int}")]
    public class FocusLynxFocuserSettings : ComponentBase, IDisposable
    {
        #region Setup

        /// <summary>
        /// Backing field for DeviceType, so that its setter can also adjust MaximumPosition.
        /// </summary>
        private string deviceType;

        /// <summary>
        /// Looked up again on every read, never stored, so each use sees whatever the manager holds
        /// for FocuserID now. The as cast yields null when the stored object is not a
        /// TorriTor.Focuser, and members that then dereference it throw.
        /// </summary>
        private TorriTor.Focuser Focuser => Jalrobex.FocuserManager.DeviceInstanceManager.GetFocuserOrDefault(FocuserID) as TorriTor.Focuser;

        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IToastService toastService { get; set; }

        /// <summary>
        /// Each hub holds two focusers: FocuserID / 2 picks the hub and FocuserID % 2 the focuser
        /// within it, as FocuserNumber, OnAfterRender and Return compute.
        /// </summary>
        [Parameter] public int FocuserID { get; set; }

        #endregion Setup

        public void Dispose() { }

        #region Properities

        /// <summary>
        /// One-based position within the hub, shown in the legend: FocuserID 4 gives 0 + 1 = 1 and
        /// FocuserID 5 gives 1 + 1 = 2.
        /// </summary>
        public int FocuserNumber => (FocuserID % 2) + 1;
        public bool FocuserConnected => Focuser.Connected;

        public string Nickname { get; set; }
        /// <summary>
        /// Bound to an input with step 0.001 and a range of 0.001 to 65.5; Save writes it back only
        /// when it differs from Focuser.StepSize.
        /// </summary>
        public double StepSize { get; set; }

        public string DeviceType
        {
            get => deviceType;
            // When a type is chosen and no maximum is set yet, MaximumPosition falls back to
            // 65535. OnInitialized assigns DeviceType before MaximumPosition, so on load this
            // fallback is replaced at once by the device's MaxStep.
            set
            {
                deviceType = value;
                if (MaximumPosition == 0)
                    MaximumPosition = 65535;
            }
        }

        /// <summary>
        /// Save rejects values outside -10 to 10, with both ends allowed, which is also the input's
        /// min and max.
        /// </summary>
        public double TemperatureOffset { get; set; }
        public int MaximumPosition { get; set; }

        /// <summary>
        /// True exactly when CanHome is true; it disables the Max. Position and Reverse inputs for
        /// focusers that show the Home button.
        /// </summary>
        public bool CannotSetMax => CanHome;

        /// <summary>
        /// Value of the Sync input; OnInitialized starts it at half the maximum, so MaxStep 10000
        /// gives 5000, and integer division turns 10001 into 5000 too.
        /// </summary>
        public int SyncPosition { get; set; }

        public bool BacklashCompensationEnabled { get; set; }
        public uint BacklashSteps { get; set; }

        public bool Reverse { get; set; }

        /// <summary>
        /// Shown as read-only text together with TCModeDesc; Save never writes either of them back
        /// to the device.
        /// </summary>
        public char TCMode { get; set; }
        public string TCModeDesc { get; set; }
        public bool TCAtStart { get; set; }

        /// <summary>
        /// Homing is offered only for a connected focuser whose type designator starts with 'O'.
        /// The &amp;&amp; stops early, so DeviceType is not read while the device is disconnected.
        /// </summary>
        public bool CanHome => FocuserConnected && DeviceType.StartsWith('O');

        /// <summary>
        /// Bound to the checkbox beside Reset; the Reset button stays disabled until this box is
        /// ticked, so one click alone cannot reset the device.
        /// </summary>
        public bool ResetEnabled { get; set; }
        public bool ResetDisabled => !ResetEnabled;

        /// <summary>
        /// Rebuilt on every read, both for the option list and for the check in Save.
        /// </summary>
        public List<TorriTor.FocuserType> DeviceTypes
        {
            get
            {
                var displayList = new List<TorriTor.FocuserType>();
                // Each device entry adds its Default and then its SubTypes, and any designator
                // already in the list is skipped, so the first occurrence wins and order is kept.
                // For example, entries A with subtypes A and B, then C with subtype B, yield A, B,
                // C.
                foreach (var focuser in Focuser.DeviceTypes)
                {
                    if (!displayList.Any(t => t.Designator == focuser.Default.Designator))
                        displayList.Add(focuser.Default);

                    foreach (var sub in focuser.SubTypes)
                        if (!displayList.Any(t => t.Designator == sub.Designator))
                            displayList.Add(sub);
                }
                return displayList;
            }
        }

        #endregion Properities

        #region Layout

        /// <summary>
        /// Builds the form by hand. Every element and attribute carries a fixed sequence number
        /// that Blazor's diff uses to match frames between renders, so new fields need numbers that
        /// are unique and in source order. Each row is a right-aligned GridLabel cell followed by a
        /// left-aligned div holding the control, inside the grid-container-two div.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "body");
            builder.OpenElement(1, "fieldset");

            builder.OpenElement(2, "legend");
            builder.AddContent(3, "Focuser ");
            builder.AddContent(4, FocuserNumber);
            builder.AddContent(5, " Settings");
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "grid-container-two");

            builder.AddMarkupContent(8, GridLabel("Nickname:"));
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "grid-item-left");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "type", "text");
            builder.AddAttribute(13, "name", "fname");
            builder.AddAttribute(14, "maxlength", "16");
            builder.AddAttribute(15, "style", "width:21ch;");
            // Two-way binding, the same for every input below: the value attribute is formatted
            // from the property, onchange gets a binder that parses the new text back into the
            // property, and SetUpdatesAttributeName names the attribute that the browser changes
            // itself.
            builder.AddAttribute(16, "value", BindConverter.FormatValue(Nickname));
            builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Nickname = value, Nickname));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(18, GridLabel("Focuser Type:"));
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "grid-item-left");
            builder.OpenElement(21, "select");
            builder.AddAttribute(22, "id", "devicetype");
            builder.AddAttribute(23, "style", "width:100%;max-width:21ch;");
            builder.AddAttribute(24, "value", BindConverter.FormatValue(DeviceType));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => DeviceType = value, DeviceType));
            builder.SetUpdatesAttributeName("value");
            // The option elements reuse sequence numbers 26 to 28 on each pass, because sequence
            // numbers mark places in the source, not loop iterations.
            foreach (var d in DeviceTypes)
            {
                builder.OpenElement(26, "option");
                builder.AddAttribute(27, "value", d.Designator);
                builder.AddContent(28, d.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(29, GridLabel("Home or Sync:"));
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "grid-item-left");
            // The Home branch (32 to 36) and the Sync branch (37 to 51) use separate sequence
            // numbers, so a change in CanHome makes the diff replace one set of controls with the
            // other.
            if (CanHome)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Home));
                builder.AddAttribute(34, "style", "min-width:9ch; vertical-align:middle;");
                builder.AddAttribute(35, "class", "button-100");
                builder.AddContent(36, "Home");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "type", "number");
                builder.AddAttribute(39, "id", "sync");
                builder.AddAttribute(40, "name", "sync");
                builder.AddAttribute(41, "class", "number-narrow");
                builder.AddAttribute(42, "min", "0");
                // The browser's max follows MaximumPosition, and Sync checks the same range again
                // before calling the device.
                builder.AddAttribute(43, "max", MaximumPosition);
                builder.AddAttribute(44, "value", BindConverter.FormatValue(SyncPosition, CultureInfo.InvariantCulture));
                builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => SyncPosition = value, SyncPosition, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(46, " ");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sync));
                builder.AddAttribute(49, "style", "min-width:9ch; vertical-align:middle;");
                builder.AddAttribute(50, "class", "button-100");
                builder.AddContent(51, "Sync");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(52, GridLabel("Max. Position:"));
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "grid-item-left");
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "type", "number");
            builder.AddAttribute(57, "id", "maxposition");
            builder.AddAttribute(58, "name", "maxposition");
            builder.AddAttribute(59, "class", "number-narrow");
            builder.AddAttribute(60, "min", "0");
            builder.AddAttribute(61, "max", "999999");
            // Disabled while CanHome holds, so for homing focusers the maximum loaded from the
            // device cannot be edited here.
            builder.AddAttribute(62, "disabled", CannotSetMax);
            builder.AddAttribute(63, "value", BindConverter.FormatValue(MaximumPosition, CultureInfo.InvariantCulture));
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => MaximumPosition = value, MaximumPosition, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(65, GridLabel("Step Size:"));
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "grid-item-left");
            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "type", "number");
            builder.AddAttribute(70, "step", "0.001");
            builder.AddAttribute(71, "id", "stepsize");
            builder.AddAttribute(72, "name", "stepsize");
            builder.AddAttribute(73, "class", "number-narrow");
            builder.AddAttribute(74, "min", "0.001");
            builder.AddAttribute(75, "max", "65.5");
            builder.AddAttribute(76, "value", BindConverter.FormatValue(StepSize, CultureInfo.InvariantCulture));
            builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => StepSize = value, StepSize, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(78, GridLabel("Backlash Comp.:"));
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "grid-item-left");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "type", "checkbox");
            builder.AddAttribute(83, "id", "backlashcompenabled");
            builder.AddAttribute(84, "name", "backlashcompenabled");
            builder.AddAttribute(85, "checked", BindConverter.FormatValue(BacklashCompensationEnabled));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => BacklashCompensationEnabled = value, BacklashCompensationEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(87, GridLabel("Backlash Steps:"));
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "grid-item-left");
            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "type", "number");
            builder.AddAttribute(92, "id", "backlashsteps");
            builder.AddAttribute(93, "name", "backlashsteps");
            builder.AddAttribute(94, "class", "number-narrow");
            builder.AddAttribute(95, "min", "0");
            builder.AddAttribute(96, "max", "255");
            // BacklashSteps is a uint, so the explicit type arguments select the unsigned
            // formatter and binder.
            builder.AddAttribute(97, "value", BindConverter.FormatValue<uint>(BacklashSteps, CultureInfo.InvariantCulture));
            builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder<uint>(this, (uint value) => BacklashSteps = value, BacklashSteps, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(99, GridLabel("Reverse:"));
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "grid-item-left");
            builder.OpenElement(102, "input");
            builder.AddAttribute(103, "type", "checkbox");
            builder.AddAttribute(104, "id", "reverse");
            builder.AddAttribute(105, "name", "reverse");
            builder.AddAttribute(106, "disabled", CannotSetMax);
            builder.AddAttribute(107, "checked", BindConverter.FormatValue(Reverse));
            builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Reverse = value, Reverse));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(109, GridLabel("Temp. Offset:"));
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "grid-item-left");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "type", "number");
            builder.AddAttribute(114, "step", "0.1");
            builder.AddAttribute(115, "id", "temperatureoffset");
            builder.AddAttribute(116, "name", "temperatureoffset");
            builder.AddAttribute(117, "class", "number-narrow");
            builder.AddAttribute(118, "min", "-10.0");
            builder.AddAttribute(119, "max", "10.0");
            builder.AddAttribute(120, "value", BindConverter.FormatValue(TemperatureOffset, CultureInfo.InvariantCulture));
            builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => TemperatureOffset = value, TemperatureOffset, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(122, GridLabel("TC Mode:"));
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "grid-item-left");
            builder.OpenElement(125, "span");
            // TCMode is a char and appears as its single character.
            builder.AddContent(126, TCMode);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(127, GridLabel("Description:"));
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "grid-item-left");
            builder.OpenElement(130, "span");
            builder.AddContent(131, TCModeDesc);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(132, GridLabel("TC At Start:"));
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "grid-item-left");
            builder.OpenElement(135, "input");
            builder.AddAttribute(136, "type", "checkbox");
            builder.AddAttribute(137, "id", "tcatstart");
            builder.AddAttribute(138, "name", "tcatstart");
            builder.AddAttribute(139, "checked", BindConverter.FormatValue(TCAtStart));
            builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => TCAtStart = value, TCAtStart));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(141, GridLabel("TC Setup:"));
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "grid-item-left");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetupTempComp));
            builder.AddAttribute(146, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(147, "class", "button-140");
            builder.AddContent(148, "Temp. Comp.");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(149, GridLabel("Reset focuser:"));
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "grid-item-left");
            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddAttribute(154, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(155, "class", "button-140");
            builder.AddAttribute(156, "disabled", ResetDisabled);
            builder.AddContent(157, "Reset");
            builder.CloseElement();
            builder.AddMarkupContent(158, " ");
            builder.OpenElement(159, "input");
            builder.AddAttribute(160, "type", "checkbox");
            builder.AddAttribute(161, "id", "reset");
            builder.AddAttribute(162, "name", "reset");
            builder.AddAttribute(163, "checked", BindConverter.FormatValue(ResetEnabled));
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => ResetEnabled = value, ResetEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            // Cancel returns to the hub page without writing anything to the device.
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "grid-item-left");
            builder.OpenElement(167, "button");
            builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Return));
            builder.AddAttribute(169, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(170, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "grid-item-right");
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(175, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(176, "Save");
            builder.CloseElement();
            builder.CloseElement();

            // Closes the grid div, the fieldset and the body opened at the top, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        #endregion Layout

        #region Initialization

        /// <summary>
        /// Runs once, before the first render.
        /// </summary>
        protected override void OnInitialized()
        {
            try
            {
                // Reading the settings needs a connection, so one is opened here. If the device
                // still reports disconnected, the properties keep their defaults, with null
                // strings and zeros.
                if (!FocuserConnected)
                    Focuser.Connected = true;

                if (FocuserConnected)
                {
                    Nickname = Focuser.Nickname;
                    // Must stay before MaximumPosition: the setter may put 65535 into a
                    // MaximumPosition that is still zero, and the next line then overwrites it
                    // with MaxStep.
                    DeviceType = Focuser.DeviceType;
                    TemperatureOffset = Focuser.TemperatureOffset;
                    MaximumPosition = Focuser.MaxStep;
                    SyncPosition = MaximumPosition / 2;
                    BacklashCompensationEnabled = Focuser.BacklashCompEnabled;
                    BacklashSteps = Focuser.BacklashCompSteps;
                    StepSize = Focuser.StepSize;
                    Reverse = Focuser.Reverse;

                    TCMode = Focuser.TempCompMode;
                    // The description is looked up from the mode just read, so the two shown
                    // values always belong together.
                    TCModeDesc = Focuser.GetTempCoeffName(TCMode);
                    TCAtStart = Focuser.TempCompAtStart;
                }

                // Asks for a render with the loaded values.
                StateHasChanged();
                base.OnInitialized();
            }
            catch (Exception ex)
            {
                // Any failure, including a failed lookup of Focuser, shows the message and leaves
                // for the hub page instead of showing a half-filled form.
                DisplayError(ex.Message);
                Return();
            }
        }

        /// <summary>
        /// Runs after every render, not only the first. When no hub exists at FocuserID / 2
        /// (FocuserID 7 needs hub 3), the user gets an error toast and is sent to hub 0.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (!Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.ContainsKey(FocuserID / 2))
            {
                DisplayError("Unknown focuser requested, redirecting to default");
                NavigationManager.NavigateTo("/focuslynxhub/0");
            }

            base.OnAfterRender(firstRender);
        }

        #endregion Initialization

        #region Actions

        public void SetupTempComp()
        {
            // A relative URI, resolved against the app's base address, which carries the full
            // FocuserID rather than the hub index.
            NavigationManager.NavigateTo($"tempcomp/{FocuserID}");
        }

        public void Sync()
        {
            try
            {
                // Accepts 0 through MaximumPosition, both ends included: with MaximumPosition
                // 65535, a value of 65535 is synced, while 65536 or -1 only shows a warning.
                if (SyncPosition > MaximumPosition || SyncPosition < 0)
                    DisplayWarning($"The Sync position must be between 0 and {MaximumPosition}");
                else
                    Focuser.Sync(SyncPosition);
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        public void Home()
        {
            try
            {
                // Does nothing while the device is disconnected; the Home button is rendered only
                // when CanHome holds, and CanHome already requires a connection.
                if (FocuserConnected)
                    Focuser.Home();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        public void Reset()
        {
            try
            {
                // After a reset the page's copies no longer match the device, so on success the
                // page leaves for the hub instead of showing them; on failure it stays and shows
                // the error.
                Focuser.ResetDefaults();
                DisplaySuccess("Focuser has been reset to defaults.");
                Return();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// All checks run first and stop at the first failure with a warning, so a rejected form
        /// sends nothing to the device. Then only the values that differ from the device are
        /// written, each as its own device call. If one call throws, the writes before it stay in
        /// place and the error is shown.
        /// </summary>
        public void Save()
        {
            try
            {
                if (!FocuserConnected)
                    Focuser.Connected = true;

                if (!ValidateNickname())
                    return;

                if (!DeviceTypes.Any(t => t.Designator == DeviceType))
                {
                    DisplayWarning("Selected device type is not availible for this device.");
                    return;
                }

                if (TemperatureOffset < -10 || TemperatureOffset > 10)
                {
                    DisplayWarning("Temperature offset should be between -10 and 10");
                    return;
                }

                // Accepts 1 through 999999.
                if (MaximumPosition < 1 || MaximumPosition > 999999)
                {
                    DisplayWarning("The Max Position should be between 0 and 999999");
                    return;
                }

                if (BacklashSteps < 0 || BacklashSteps > 255)
                {
                    DisplayWarning("Backlash Steps should be between 0 and 255");
                    return;
                }

                // Comparing with the device before each write skips the calls for unchanged
                // values; each comparison reads Focuser again.
                if (Nickname != Focuser.Nickname)
                    Focuser.Nickname = Nickname;

                if (DeviceType != Focuser.DeviceType)
                    Focuser.DeviceType = DeviceType;

                if (TemperatureOffset != Focuser.TemperatureOffset)
                    Focuser.TemperatureOffset = TemperatureOffset;

                // The maximum is written through SetMaxStep rather than through a property setter.
                if (MaximumPosition != Focuser.MaxStep)
                    Focuser.SetMaxStep(MaximumPosition);

                if (BacklashCompensationEnabled != Focuser.BacklashCompEnabled)
                    Focuser.BacklashCompEnabled = BacklashCompensationEnabled;

                if (BacklashSteps != Focuser.BacklashCompSteps)
                    Focuser.BacklashCompSteps = BacklashSteps;

                if (Reverse != Focuser.Reverse)
                    Focuser.Reverse = Reverse;

                if (TCAtStart != Focuser.TempCompAtStart)
                    Focuser.TempCompAtStart = TCAtStart;

                if (StepSize != Focuser.StepSize)
                    Focuser.StepSize = StepSize;

                // Blocks the handling thread for one second before the success toast is shown.
                Thread.Sleep(1000);

                DisplaySuccess("Settings saved!");
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        #endregion Actions

        #region Private

        /// <summary>
        /// Returns the right-hand label cell as a markup string; every caller passes a fixed label.
        /// </summary>
        private static string GridLabel(string text)
        {
            return $"<div class=\"grid-item-right\"><span>{text}</span></div>";
        }

        private bool ValidateNickname()
        {
            // The length must be 3 to 16 characters, both ends included: "Ab" fails and "Scope1"
            // passes. A null Nickname throws here, and Save catches that and shows it as an error.
            if (Nickname.Length > 16)
            {
                DisplayWarning("The nickname must be less then 16 characters");
                return false;
            }
            if (Nickname.Length < 3)
            {
                DisplayWarning("The nickname must be at least 3 characters");
                return false;
            }
            if (Nickname.Contains('<') || Nickname.Contains('>'))
            {
                DisplayWarning("The nickname must not contain < or >");
                return false;
            }
            // Any char above 127 fails, so a letter such as é (233) is rejected.
            foreach (var c in Nickname)
            {
                if (c > 127)
                {
                    DisplayWarning("The nickname may only contian ASCII characters");
                    return false;
                }
            }

            return true;
        }

        private void Return()
        {
            // Goes back to the hub page that owns this focuser: FocuserID 5 gives Math.Floor(2.5)
            // = 2, and so the URI focuslynxhub/2.
            NavigationManager.NavigateTo($"focuslynxhub/{Math.Floor((double)FocuserID / 2)}");
        }

        /// <summary>
        /// The toasts show the message alone, with no heading.
        /// </summary>
        private void DisplayError(string message)
        {
            toastService.ShowError(message);
        }

        /// <summary>
        /// Used for rejected input, where nothing has been sent to the device.
        /// </summary>
        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
        }

        /// <summary>
        /// Shown after a completed reset or save.
        /// </summary>
        private void DisplaySuccess(string message)
        {
            toastService.ShowSuccess(message);
        }

        #endregion Private
    }
}
