/*
 * Renders a Blazor page for one focuser, picked by the route's FocuserID, and sends its button,
 * checkbox and number-input events to the focuser object looked up through DeviceInstanceManager.
 * BuildRenderTree lays out a three-column grid with small helper methods, and every value shown is
 * read live through properties that fall back to placeholder text or defaults while the focuser is
 * disconnected. A 100 ms timer started in OnInitialized re-renders the page through InvokeAsync so
 * position and temperature stay current until Dispose unhooks it. Move amounts and the sync
 * position live in a per-instance dictionary and are reset on each connect. Errors from device
 * calls are caught and shown as toasts.
 */
using Blazored.Toast.Services;
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;

namespace FocusLynx.Alpaca.Pages
{
    /// <summary>
    /// Without an ID segment FocuserID keeps its default of 0, and the int constraint means a
    /// non-numeric segment matches neither route.
    /// </summary>
    [Route("/focuslynxfocuser")]
    [Route("/focuslynxfocuser/{FocuserID:int}")]
    public class FocusLynxFocuser : ComponentBase, IDisposable
    {
        [Parameter]
        public int FocuserID { get; set; }

        [Inject]
        private MenuRefreshService menuRefresh { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IToastService toastService { get; set; }

        /// <summary>
        /// Holds the values typed into the number inputs, keyed by setting name followed by
        /// FocuserID, for example "MoveAmount3" for focuser ID 3. The suffix keeps values for
        /// different IDs apart within one component instance.
        /// </summary>
        Dictionary<string,int> settings = new Dictionary<string,int>();

        public int GetSetting(string key)
        {
            // A key never set reads as 100, so a fresh page shows 100 in each input until a value
            // is stored.
            if( !settings.ContainsKey( key+FocuserID) ) return 100; // default to 100
            return settings[key+FocuserID];
        }

        public void SetSetting(string key, int value)
        {
            // Adds the key on first write and overwrites it afterwards, so repeated writes never
            // throw on a duplicate key.
            if( !settings.ContainsKey( key+FocuserID) ) settings.Add( key + FocuserID, value); 
            else settings[key + FocuserID] = value;
        }

        public int FocuserNumber
        {
            // FocuserID packs a hub index and a slot: FocuserID / 2 is the hub key checked in
            // OnAfterRender and FocuserID % 2 picks the slot, shown 1-based. For example, ID 3 is
            // hub 1, focuser 2.
            get { return (FocuserID % 2) + 1; }
        }

        /// <summary>
        /// Raises Elapsed every 100 ms on a thread-pool thread once OnInitialized enables it and
        /// sets AutoReset.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(100);

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position so the renderer can
        /// diff one render against the next. Each helper receives one number and opens a region, so
        /// its inner numbers can restart at 0 without clashing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The indicator dot and the Connect button share this toggle, so clicking either one
            // connects or disconnects.
            Action toggleConnection = ConnectOrDisconnect;
            Action<bool> setTempComp = value => TemperatureComp = value;

            builder.OpenElement(0, "body");
            builder.OpenElement(1, "fieldset");

            builder.OpenElement(2, "h3");
            builder.AddAttribute(3, "style", "text-align:Center");
            builder.AddContent(4, "FocusLynx Focuser ");
            builder.AddContent(5, FocuserNumber);
            builder.CloseElement();
            builder.AddMarkupContent(6, "<br>");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "grid-container-three");

            // connection indicator, nickname and connect button
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "grid-item-center");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "id", "circle");
            builder.AddAttribute(13, "style", "background-color:" + ConnectionColor + ";  vertical-align:middle;");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggleConnection));
            builder.AddAttribute(15, "class", "dot");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "grid-item-center");
            builder.OpenElement(18, "span");
            // Blazor leaves a boolean attribute out when its value is false and writes it when
            // true.
            builder.AddAttribute(19, "disabled", Connected);
            builder.AddContent(20, Nickname);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "grid-item-left");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggleConnection));
            builder.AddAttribute(25, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(26, "class", "button-100");
            builder.AddContent(27, ConnectText);
            builder.CloseElement();
            builder.CloseElement();

            // Each caption row adds three cells, one full row of the three-column grid, so the
            // cells that follow start on a fresh row.
            AddCaptionRow(builder, 28, "<br>");

            // halt, position and center
            AddButton(builder, 29, "grid-item-right", "halt", "button", Halt, "Halt");
            AddReadout(builder, 30, Position);
            AddButton(builder, 31, "grid-item-left", "center", "button", Center, "Center");

            AddCaptionRow(builder, 32, "<p>Position</p>");

            // temperature
            builder.AddMarkupContent(33, "<div class=\"grid-item-right\"></div>");
            AddReadout(builder, 34, Temperature);
            builder.AddMarkupContent(35, "<div class=\"grid-item-center\"></div>");

            AddCaptionRow(builder, 36, "<p>Temperature</p>");

            // temperature compensation
            builder.AddMarkupContent(37, "<div class=\"grid-item-center\"></div>");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "grid-item-center");
            builder.AddMarkupContent(40, "<label for=\"tempcomp\">Temp. Comp.</label>");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "checkbox");
            builder.AddAttribute(43, "name", "tempcomp");
            builder.AddAttribute(44, "id", "tempcomp");
            builder.AddAttribute(45, "disabled", Disconnected);
            // The checked state is bound both ways: the binder passes the browser's new value to
            // setTempComp, which runs the TemperatureComp setter. SetUpdatesAttributeName tells
            // the renderer that the browser changes "checked" itself.
            builder.AddAttribute(46, "checked", BindConverter.FormatValue(TemperatureComp));
            builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, setTempComp, TemperatureComp));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "<div class=\"grid-item-center\"></div>");

            // relative move
            AddCaptionRow(builder, 49, "<span>Relative Move</span>");
            AddButton(builder, 50, "grid-item-right", "move_in", null, Move_In, "In");
            // The relative-move input is always shown. It is disabled and limited to max 0 while
            // disconnected, because FocuserRange is 0 then.
            AddNumberCell(builder, 51, null, RelMoveAmount, value => RelMoveAmount = value, true);
            AddButton(builder, 52, "grid-item-left", "move_out", null, Move_Out, "Out");

            AddCaptionRow(builder, 53, "<br>");

            // absolute move
            AddCaptionRow(builder, 54, "<span>Absolute Move</span>");
            AddButton(builder, 55, "grid-item-right", "move", null, Move, "Move To:");
            AddNumberCell(builder, 56, "absmove", MoveAmount, value => MoveAmount = value, true);
            builder.AddMarkupContent(57, "<div class=\"grid-item-left\"></div>");

            AddCaptionRow(builder, 58, "<br>");

            // home or sync
            AddButton(builder, 59, "grid-item-right", "homeorsync", null, HomeOrSync, SyncHomeText);
            // The sync input is shown only when CanSync holds. For a focuser that can home, the
            // middle cell stays empty and the button reads "Home".
            AddNumberCell(builder, 60, null, SyncPosition, value => SyncPosition = value, CanSync);
            builder.AddMarkupContent(61, "<div class=\"grid-item-left\"></div>");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Adds an empty cell, a centered caption cell and another empty cell
        /// </summary>
        private static void AddCaptionRow(RenderTreeBuilder builder, int sequence, string caption)
        {
            // The caption is inserted as raw markup rather than encoded text, so callers pass HTML
            // fragments such as "<br>" or "<p>Position</p>".
            builder.AddMarkupContent(sequence,
                "<div class=\"grid-item-center\"></div><div class=\"grid-item-center\">" + caption + "</div><div class=\"grid-item-center\"></div>");
        }

        /// <summary>
        /// Adds a cell showing a red on black value
        /// </summary>
        private static void AddReadout(RenderTreeBuilder builder, int sequence, string text)
        {
            // The region gives the inner elements their own sequence space, so they can start at 0
            // for every call site.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-item-center");
            builder.AddAttribute(2, "style", "background-color:black");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "style", "background-color:black;color:red;");
            builder.AddContent(5, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Adds a cell holding a button that is disabled while disconnected
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, string cellClass, string id, string type, Action onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cellClass);
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "id", id);
            // The type attribute is written only when a type is given. Calls that pass null leave
            // it to the browser's default.
            if (type != null) builder.AddAttribute(4, "type", type);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(6, "class", "button-100");
            // Every button made here is disabled while disconnected, because Disconnected is
            // re-read on every render.
            builder.AddAttribute(7, "disabled", Disconnected);
            builder.AddContent(8, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Adds a cell holding a number input limited to the focuser range
        /// </summary>
        private void AddNumberCell(RenderTreeBuilder builder, int sequence, string id, int value, Action<int> setter, bool showInput)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-item-center");
            if (showInput)
            {
                builder.OpenElement(2, "input");
                builder.AddAttribute(3, "type", "number");
                if (id != null)
                {
                    builder.AddAttribute(4, "id", id);
                    builder.AddAttribute(5, "name", id);
                }
                builder.AddAttribute(6, "min", "0");
                // The input's max follows the connected focuser's MaxStep. Browsers enforce min
                // and max only on spin controls and validation, so typed values outside the range
                // can still reach the setter.
                builder.AddAttribute(7, "max", FocuserRange);
                builder.AddAttribute(8, "style", "text-align:center");
                builder.AddAttribute(9, "disabled", Disconnected);
                builder.AddAttribute(10, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
                // The binder parses the entered text with the invariant culture and passes the
                // integer to the setter, which stores it under this focuser's key.
                builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            // Hooking Elapsed before enabling the timer ensures the first tick already has a
            // handler.
            timer.Elapsed += OnPageRefresh;
            timer.AutoReset = true;
            timer.Enabled = true;

            base.OnInitialized();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // Runs after every render, including each timer-driven one, so a hub that disappears
            // later also triggers the redirect. For example, FocuserID 5 checks hub key 2, and a
            // missing key shows a toast and navigates to focuser 0.
            if (!Jalrobex.FocuserManager.DeviceInstanceManager.Hubs.ContainsKey(FocuserID/2))
            {
                DisplayError("Unknown focuser requested, redirecting to default");
                NavigationManager.NavigateTo("/focuslynxfocuser/0");
            }

            base.OnAfterRender(firstRender);
        }

        public void Dispose()
        {
            // Unhooks before stopping so later ticks no longer try to re-render a component the
            // framework has disposed.
            timer.Elapsed -= OnPageRefresh;
            timer.Stop();
        }

        private void OnPageRefresh(Object source, ElapsedEventArgs e)
        {
            try
            {
                // Elapsed fires outside the renderer's synchronization context, so StateHasChanged
                // is marshalled through InvokeAsync. The returned task is discarded, and failures
                // are swallowed both when scheduling and inside the callback.
                _ = InvokeAsync(() =>
                {
                    try
                    {
                        StateHasChanged();
                    }
                    catch
                    { // catch all here in case the screen object has gone away
                    }
                });
            }
            catch
            { // catch all here in case the screen object has gone away
            }
        }

        private TorriTor.Focuser Focuser
        {
            get
            {
                // Looked up fresh on each access, so every property reads through to the current
                // device object. The `as` cast yields null when the found object is not a
                // TorriTor.Focuser.
                return Jalrobex.FocuserManager.DeviceInstanceManager.GetFocuserOrDefault(FocuserID) as TorriTor.Focuser;
            }
        }

        /// <summary>
        /// The color of the connection indicator
        /// </summary>
        public string ConnectionColor
        {
            get
            {
                if (Connected) return "red";
                return "gray";
            }
        }

        /// <summary>
        /// Whether the connected device supports homing, judged by its device type
        /// </summary>
        public bool CanHome
        {
            get
            {
                // Homing is offered only when connected and the device type string begins with
                // 'O'. The && stops before DeviceType is read while disconnected.
                return Connected && Focuser.DeviceType.StartsWith('O');
            }
        }

        /// <summary>
        /// CanSync is also true while disconnected, so the sync input cell renders then, but
        /// disabled.
        /// </summary>
        public bool CanSync { get { return !CanHome; } }

        private int SyncPosition
        {
            get { return GetSetting("SyncPosition"); }
            set
            {
                SetSetting("SyncPosition", value);
            }
        }

        /// <summary>
        /// the Nickname of the currently connected hub's focuser
        /// </summary>
        public string Nickname
        {
            get
            {
                if (Connected)
                    return Focuser.Nickname;
                return "--------";
            }
        }

        /// <summary>
        /// the position of the currently connected hub's focuser, or ------ if not connected.
        /// </summary>
        public string Position
        {
            get
            {
                if (Connected)
                {
                    // Checks run in order: a homed focuser shows its numeric position, one still
                    // homing shows "Homing", and any other state shows "Not Homed".
                    if (Focuser.IsHomed) return Focuser.Position.ToString();
                    if (Focuser.IsHoming) return "Homing";
                    return "Not Homed";
                }
                return "------";
            }
        }

        /// <summary>
        /// the temp comp status of the currently connected focuser
        /// </summary>
        public bool TemperatureComp
        {
            get
            {
                return Connected && Focuser.TempComp;
            }
            set
            {
                try
                {
                    // Skips the write when the device already holds the requested value. Any
                    // exception from reading or writing becomes a toast instead of escaping into
                    // the checkbox binder.
                    if (Connected && Focuser.TempComp != value)
                    {
                        Focuser.TempComp = value;
                    }
                }
                catch (Exception e)
                {
                    DisplayError(e.Message);
                }

            }
        }

        /// <summary>
        /// the temperature of the currently connected focuser
        /// </summary>
        public string Temperature
        {
            get
            {
                if (Connected)
                {
                    string tempString;
                    try
                    {
                        // Formats with two decimals in the current culture, for example 21.456
                        // becomes "21.46°". Any exception while reading the temperature shows "No
                        // Probe" in its place.
                        tempString = Focuser.Temperature.ToString("0.00") + "°";
                    }
                    catch
                    {
                        tempString = "No Probe";
                    }
                    return tempString;
                }
                return "------";
            }
        }

        /// <summary>
        /// the maximum position supported by the current focuser
        /// </summary>
        public int FocuserRange
        {
            get
            {
                // Serves as the max attribute of every number input and falls back to 0 while
                // disconnected.
                if (Connected)
                    return Focuser.MaxStep;
                return 0;
            }
        }

        /// <summary>
        /// how far to move the focuser when the relative move buttons are pressed
        /// </summary>
        public int RelMoveAmount
        {
            get { return GetSetting("RelMoveAmount"); }
            set
            {
                SetSetting("RelMoveAmount", value);
            }
        }

        /// <summary>
        /// how far to move the focuser when the move button is pressed
        /// </summary>
        public int MoveAmount
        {
            get { return GetSetting("MoveAmount"); }
            set
            {
                SetSetting("MoveAmount", value);
            }
        }

        /// <summary>
        /// Text for the connect button
        /// </summary>
        public string ConnectText
        {
            get
            {
                if (Connected) return "Disconnect";
                return "Connect";
            }
        }

        /// <summary>
        /// whether the focuser is connected or not
        /// </summary>
        public bool Connected
        {
            get
            {
                // Read from the device on every access. Nearly every other property goes through
                // it, so one render queries it many times.
                return Focuser.Connected;
            }
        }

        public void ConnectOrDisconnect()
        {
            // The choice is made from the live connection state at the moment of the click, not
            // from the button text shown earlier.
            if (Connected)
                Disconnect();
            else
                Connect();
        }

        /// <summary>
        /// Connects to the focuser and resets the move and sync settings to their defaults.
        /// </summary>
        private void Connect()
        {
            try
            {
                // Does nothing when already connected, so the stored settings are reset only on a
                // real transition to connected.
                if ( !Focuser.Connected )
                {
                    Focuser.Connected = true;
                    TemperatureComp = Focuser.TempComp;
                    // Each connect resets the relative and absolute move amounts to 100 and the
                    // sync position to mid-travel, for example MaxStep 60000 gives 30000.
                    RelMoveAmount = 100;
                    MoveAmount = 100;
                    SyncPosition = Focuser.MaxStep / 2;
                    // Notifies the injected MenuRefreshService, but only after a successful
                    // connect; Disconnect does not call it.
                    menuRefresh.Changed();
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error connecting. Message is: " + ex.Message);
            }
        }

        /// <summary>
        /// Disconnects from the hub
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // Disconnecting leaves the stored move amounts and sync position alone; they stay
                // in place until the next connect overwrites them.
                Focuser.Connected = false;
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error connecting. Message is: " + ex.Message);
            }
        }

        private bool LastConnectionState { get; set; }

        /// <summary>
        /// Helper just to reduce the eye clutter
        /// </summary>
        public bool Disconnected
        {
            get
            {
                return !Connected;
            }
        }

        private void Move()
        {
            try
            {
                if (Connected)
                {
                    // Clamps the stored target into 0 to MaxStep before moving. For example, with
                    // MaxStep 60000, a target of 70000 moves to 60000 and -5 moves to 0.
                    int moveAmt = MoveAmount;
                    if (moveAmt < 0) moveAmt = 0;
                    if (moveAmt > Focuser.MaxStep) moveAmt = Focuser.MaxStep;
                    Focuser.Move(moveAmt);
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error moving. Message is: " + ex.Message);
            }
        }
        private void Move_In()
        {
            try
            {
                if (Connected)
                {
                    // Moving in stops at 0; for example position 50 minus 100 moves to 0. A negative
                    // step stops at MaxStep.
                    int moveTo = Focuser.Position - RelMoveAmount;
                    if (moveTo < 0) moveTo = 0;
                    if (moveTo > Focuser.MaxStep) moveTo = Focuser.MaxStep;
                    Focuser.Move(moveTo);
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error moving. Message is: " + ex.Message);
            }
        }
        private void Move_Out()
        {
            try
            {
                if (Connected)
                {
                    int moveTo = Focuser.Position + RelMoveAmount;
                    // Moving out stops at MaxStep, mirroring the lower clamp in Move_In, and a
                    // negative step stops at 0.
                    if (moveTo > Focuser.MaxStep) moveTo = Focuser.MaxStep;
                    if (moveTo < 0) moveTo = 0;
                    Focuser.Move(moveTo);
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error moving. Message is: " + ex.Message);
            }
        }

        private void Halt()
        {
            try
            {
                if (Connected)
                {
                    // Sent only while connected, and any device exception is reported as a toast.
                    Focuser.Halt();
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error halting. Message is: " + ex.Message);
            }
        }

        private void Center()
        {
            try
            {
                if (Connected)
                {
                    // Center is delegated entirely to the focuser object; no target is computed or
                    // clamped here.
                    Focuser.Center();
                }
            }
            catch (Exception ex)
            {
                toastService.ShowError("Error moving. Message is: " + ex.Message);
            }
        }

        private string SyncHomeText
        {
            get
            {
                // Shows "Sync" whenever homing is unavailable, including while disconnected,
                // matching the CanSync branch used in HomeOrSync.
                if (Connected)
                {
                    if (CanHome) return "Home";
                    return "Sync";
                }
                return "Sync";
            }
        }
        private void HomeOrSync()
        {
            try
            {
                // There is no separate connection check here: CanHome is false while disconnected,
                // so that case takes the sync branch, and the button is disabled then anyway.
                // SyncPosition is passed as stored, without the 0 to MaxStep clamping that Move
                // applies.
                if (CanHome)
                {
                    Focuser.Home();
                }
                else
                {
                    Focuser.Sync( SyncPosition);
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }
        public void DisplayError(string error)
        {
            // Shows the message as an error toast. It is used for route-check failures,
            // temperature compensation errors and home or sync errors.
            toastService.ShowError(error);
        }
    }
}
