/*
 * Provides a page for viewing and editing one focuser's temperature compensation settings: five
 * modes A to E, each with a description, a coefficient and an intercept, plus the active mode. On
 * initialization it looks up the focuser by the route ID, connects it if needed and copies every
 * value into private properties. The hand-built render tree binds inputs to those properties
 * through setter delegates. Save range-checks every value and the mode letter before writing
 * anything back to the device, while Cancel or a failed load navigates to the focuser settings
 * page. After each render the page redirects away if the hub or focuser can't be found, and
 * problems are shown as toast notifications.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TorriTor;
using Jalrobex;
using Blazored.Toast.Services;

namespace FocusLynx.Alpaca.Pages
{
    /// <summary>
    /// Two routes reach this page; with plain "/tempcomp" the ID stays at its default of 0, and the
    /// int constraint keeps non-numeric segments from matching.
    /// </summary>
    [Route("/tempcomp")]
    [Route("/tempcomp/{FocuserID:int}")]  // Passing parameters in the URL: https://docs.microsoft.com/en-us/aspnet/core/blazor/fundamentals/routing?view=aspnetcore-3.1#route-parameters
    public class TempComp : ComponentBase
    {
        [Parameter]
        public int FocuserID { get; set; } = 0;

        /// <summary>
        /// Evaluated on every access, so each use repeats the lookup; the "as" cast yields null
        /// when the device is missing or isn't a Focuser, which the null checks below depend on.
        /// </summary>
        private Focuser Focuser => Jalrobex.FocuserManager.DeviceInstanceManager.GetFocuserOrDefault(FocuserID) as Focuser;
        public bool FocuserConnected => Focuser?.Connected ?? false;

        /// <summary>
        /// Each mode's three values are held here between load and save; the inputs edit these
        /// copies, and nothing reaches the device until Save.
        /// </summary>
        private string DescModeA { get; set; }
        private int CoeffModeA { get; set; }
        private int InterModeA { get; set; }

        private string DescModeB { get; set; }
        private int CoeffModeB { get; set; }
        private int InterModeB { get; set; }

        private string DescModeC { get; set; }
        private int CoeffModeC { get; set; }
        private int InterModeC { get; set; }

        private string DescModeD { get; set; }
        private int CoeffModeD { get; set; }
        private int InterModeD { get; set; }

        private string DescModeE { get; set; }
        private int CoeffModeE { get; set; }
        private int InterModeE { get; set; }

        /// <summary>
        /// Holds the selected mode as a one-letter string so it can bind to the select element;
        /// Save passes its first character to the device.
        /// </summary>
        private string TCMode { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private IToastService toastService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each region gives the helper its own sequence-number space, so the five calls can
            // reuse the same hardcoded numbers 0 to 21 without clashing in the render diff.
            builder.OpenRegion(0);
            // Properties can't be passed by reference, so each mode gets lambdas that write the
            // edited value back into its own properties.
            RenderModeFieldset(builder, "A", DescModeA, value => DescModeA = value, CoeffModeA, value => CoeffModeA = value, InterModeA, value => InterModeA = value);
            builder.CloseRegion();

            builder.OpenRegion(1);
            RenderModeFieldset(builder, "B", DescModeB, value => DescModeB = value, CoeffModeB, value => CoeffModeB = value, InterModeB, value => InterModeB = value);
            builder.CloseRegion();

            builder.OpenRegion(2);
            RenderModeFieldset(builder, "C", DescModeC, value => DescModeC = value, CoeffModeC, value => CoeffModeC = value, InterModeC, value => InterModeC = value);
            builder.CloseRegion();

            builder.OpenRegion(3);
            RenderModeFieldset(builder, "D", DescModeD, value => DescModeD = value, CoeffModeD, value => CoeffModeD = value, InterModeD, value => InterModeD = value);
            builder.CloseRegion();

            builder.OpenRegion(4);
            RenderModeFieldset(builder, "E", DescModeE, value => DescModeE = value, CoeffModeE, value => CoeffModeE = value, InterModeE, value => InterModeE = value);
            builder.CloseRegion();

            builder.OpenElement(5, "fieldset");
            builder.AddMarkupContent(6, "<legend>Temp. Comp. Settings</legend>");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "grid-container-two");
            builder.AddMarkupContent(9, "<div class=\"grid-item-right\"><span>Mode:</span></div>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "grid-item-left");
            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "style", "width:100%;max-width:21ch;");
            builder.AddAttribute(14, "value", BindConverter.FormatValue(TCMode));
            // The binder calls the lambda with the chosen option's string when the selection
            // changes, and SetUpdatesAttributeName tells the renderer that this event updates
            // "value".
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => TCMode = value, TCMode));
            builder.SetUpdatesAttributeName("value");
            // Every option reuses sequence numbers 16 to 18; the list is fixed, so the diff sees
            // the same five siblings on each render.
            foreach (string mode in new[] { "A", "B", "C", "D", "E" })
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", mode);
                builder.AddContent(18, mode);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "grid-item-left");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(23, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(24, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "grid-item-right");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(29, "style", "min-width:12ch; vertical-align:middle;");
            builder.AddContent(30, "Save");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one mode's fieldset as a two-column grid of labels and inputs; the current
        /// values come in as plain arguments and edits leave through the setter delegates.
        /// </summary>
        private void RenderModeFieldset(RenderTreeBuilder builder, string mode,
            string description, Action<string> setDescription,
            int coefficient, Action<int> setCoefficient,
            int intercept, Action<int> setIntercept)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddMarkupContent(1, $"<legend>Mode {mode}:</legend>");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "grid-container-two");

            builder.AddMarkupContent(4, "<div class=\"grid-item-right\"><span>Description:</span></div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "grid-item-left");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "text");
            builder.AddAttribute(9, "style", "width:21ch;");
            builder.AddAttribute(10, "value", BindConverter.FormatValue(description));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setDescription, description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(12, "<div class=\"grid-item-right\"><span>Coefficient:</span></div>");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "grid-item-left");
            builder.OpenRegion(15);
            // The min and max attributes only limit the browser's number spinner; Save repeats the
            // same range checks on the bound values.
            RenderNumberInput(builder, "-9999", "9999", coefficient, setCoefficient);
            builder.CloseRegion();
            builder.AddMarkupContent(16, " ");
            builder.AddMarkupContent(17, "<span>steps/&#176;C</span>");
            builder.CloseElement();

            builder.AddMarkupContent(18, "<div class=\"grid-item-right\"><span>Intercept:</span></div>");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "grid-item-left");
            builder.OpenRegion(21);
            RenderNumberInput(builder, "-32766", "32766", intercept, setIntercept);
            builder.CloseRegion();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The value is formatted and parsed with the invariant culture, so the number round-trips
        /// the same way whatever the server or browser culture; a changed input string is parsed to
        /// int before setValue is called.
        /// </summary>
        private void RenderNumberInput(RenderTreeBuilder builder, string min, string max, int value, Action<int> setValue)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "number");
            builder.AddAttribute(2, "min", min);
            builder.AddAttribute(3, "max", max);
            builder.AddAttribute(4, "style", "width:21ch;");
            builder.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            try
            {
                // With no matching focuser the properties keep their defaults (null descriptions,
                // zero numbers) and OnAfterRender then redirects away.
                if (Focuser == null)
                    return;

                // The device is connected before any read, since every getter below talks to the
                // focuser.
                if (!FocuserConnected)
                    Focuser.Connected = true;

                DescModeA = Focuser.GetTempCoeffName('A');
                CoeffModeA = Focuser.GetTempCoeffValue('A');
                InterModeA = Focuser.GetTempCompIntercept('A');
                DescModeB = Focuser.GetTempCoeffName('B');
                CoeffModeB = Focuser.GetTempCoeffValue('B');
                InterModeB = Focuser.GetTempCompIntercept('B');
                DescModeC = Focuser.GetTempCoeffName('C');
                CoeffModeC = Focuser.GetTempCoeffValue('C');
                InterModeC = Focuser.GetTempCompIntercept('C');
                DescModeD = Focuser.GetTempCoeffName('D');
                CoeffModeD = Focuser.GetTempCoeffValue('D');
                InterModeD = Focuser.GetTempCompIntercept('D');
                DescModeE = Focuser.GetTempCoeffName('E');
                CoeffModeE = Focuser.GetTempCoeffValue('E');
                InterModeE = Focuser.GetTempCompIntercept('E');
                TCMode = Focuser.TempCompMode.ToString();
            }
            catch (Exception ex)
            {
                // Any failure while connecting or reading shows the exception message and leaves
                // the page through Cancel.
                DisplayError(ex.Message);
                Cancel();
            }
            base.OnInitialized();
        }

        /// <summary>
        /// Used for redirecting to another page after the first render
        /// </summary>
        /// <param name="firstRender"></param>
        protected override void OnAfterRender(bool firstRender)
        {
            // Integer division maps two focuser IDs onto one hub key, for example IDs 4 and 5 both
            // check key 2; this runs after every render, not just the first.
            if (!Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.ContainsKey(FocuserID / 2))
            {
                DisplayError("Unknown hub requested, redirecting to default");
                NavigationManager.NavigateTo("/instancesettings/0");
                return;
            }
            if (Focuser == null)
            {
                DisplayError("Not a FocusLynx, redirecting to home");
                NavigationManager.NavigateTo("/");
                return;
            }
            base.OnAfterRender(firstRender);
        }

        public void Save()
        {
            try
            {
                // Short-circuit evaluation stops at the first out-of-range coefficient; one
                // warning covers all five modes and nothing has been written yet.
                if (!ValidateCoeff(CoeffModeA) ||
                    !ValidateCoeff(CoeffModeB) ||
                    !ValidateCoeff(CoeffModeC) ||
                    !ValidateCoeff(CoeffModeD) ||
                    !ValidateCoeff(CoeffModeE))
                {
                    DisplayWarning("Coefficient must be between -9999 and 9999");
                    return;
                }

                if (!ValidateIntercept(InterModeA) ||
                    !ValidateIntercept(InterModeB) ||
                    !ValidateIntercept(InterModeC) ||
                    !ValidateIntercept(InterModeD) ||
                    !ValidateIntercept(InterModeE))
                {
                    DisplayWarning("Intercept must be between -32766 and 32766");
                    return;
                }

                // Also rejects null or multi-letter values, which makes the TCMode[0] below the
                // whole mode letter.
                if (!ValidateMode(TCMode))
                {
                    DisplayWarning("Invalid mode");
                    return;
                }


                // Writes go mode by mode in order A to E; if one throws, the writes before it have
                // already reached the device, the rest are skipped and the error toast shows the
                // message.
                Focuser.SetTempCoeffName('A', DescModeA);
                Focuser.SetTempCoeff('A', CoeffModeA);
                Focuser.SetTempCompIntercept('A', InterModeA);
                Focuser.SetTempCoeffName('B', DescModeB);
                Focuser.SetTempCoeff('B', CoeffModeB);
                Focuser.SetTempCompIntercept('B', InterModeB);
                Focuser.SetTempCoeffName('C', DescModeC);
                Focuser.SetTempCoeff('C', CoeffModeC);
                Focuser.SetTempCompIntercept('C', InterModeC);
                Focuser.SetTempCoeffName('D', DescModeD);
                Focuser.SetTempCoeff('D', CoeffModeD);
                Focuser.SetTempCompIntercept('D', InterModeD);
                Focuser.SetTempCoeffName('E', DescModeE);
                Focuser.SetTempCoeff('E', CoeffModeE);
                Focuser.SetTempCompIntercept('E', InterModeE);
                Focuser.SetTempCompMode(TCMode[0]);
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        private bool ValidateCoeff(int value)
        {
            // Strict comparisons give an inclusive range of -9999 to 9999: for example 9999 passes
            // while 10000 fails.
            return ((value > -10000) && (value < 10000));
        }

        private bool ValidateIntercept(int value)
        {
            // Inclusive range -32766 to 32766; 32767 and -32767 both fail.
            return ((value > -32767) && (value < 32767));
        }

        private bool ValidateMode(string value)
        {
            // Case-sensitive, so a lowercase "a" is rejected.
            return ((value == "A") || (value == "B") || (value == "C") || (value == "D") || (value == "E"));
        }

        public void Cancel()
        {
            // The path has no leading slash, so NavigationManager resolves it against the app's
            // base URI; for example FocuserID 3 goes to focusersettings/3.
            NavigationManager.NavigateTo($"focusersettings/{FocuserID}");
        }

        private void DisplayError(string message)
        {
            // Thin wrappers over the injected toast service, so every message on this page goes
            // through one place.
            toastService.ShowError(message);
            return;
        }
        private void DisplayWarning(string message)
        {
            toastService.ShowWarning(message);
            return;
        }
        private void DisplaySuccess(string message)
        {
            toastService.ShowSuccess(message);
            return;
        }
    }
}
