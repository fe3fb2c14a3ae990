/*
 * Renders a Blazor page at /focuser that shows and drives one focuser, chosen by the FocuserID
 * route value and fetched on every access through DeviceInstanceManager.GetFocuserOrDefault.
 * BuildRenderTree reads computed properties such as Connected, Position and Temperature, which
 * query the focuser live, and wires buttons and inputs to handlers that check the connection,
 * clamp targets to 0 through MaxStep and report exceptions as toasts. The move amounts and sync
 * position live in a per-component dictionary keyed by setting name plus FocuserID, locked because
 * Connect runs on a worker thread. A 100 ms timer started in OnInitialized keeps re-rendering the
 * page so that changes made outside it appear, and Dispose detaches and stops that timer.
 */
using Blazored.Toast.Services;
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Jalrobex.FocuserManager;
using Jalrobex.Interfaces;
using TorriTor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/focuser")]
    [Route("/focuser/{FocuserID:int}")]
    public class FocuserControl : ComponentBase, IDisposable
    {
        /// <summary>
        /// Builds the page markup by hand, calling the getters below each time it renders. The
        /// integer passed to each builder call is a sequence number that Blazor's diff uses to
        /// match frames between renders. Those numbers are tied to their place in this method,
        /// including inside the conditional blocks, so any element that is added or moved needs its
        /// own fixed, increasing number rather than a renumbering of its neighbours.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");

            // header row with the settings link
            builder.OpenElement(1, "div");
            // A three-column grid whose first two cells are empty, so the Settings link sits in
            // the third column.
            builder.AddAttribute(2, "class", "grid-container-three-split");
            builder.AddMarkupContent(3, "<div class=\"grid-item-left\"></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "grid-item-left");
            builder.OpenComponent<NavLink>(6);
            builder.AddAttribute(7, "class", "nav-link");
            // SetupLink is read at every render, so the link follows FocuserID whenever the route
            // parameter changes.
            builder.AddAttribute(8, "href", SetupLink);
            builder.AddAttribute(9, "ChildContent", new RenderFragment(linkBuilder =>
            {
                linkBuilder.AddMarkupContent(10, "<span class=\"oi oi-cog\" aria-hidden=\"true\"></span>&nbsp;Settings\r\n                ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n\r\n        ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "grid-container-three");

            // connection indicator, nickname and connect button
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "grid-item-center");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "id", "circle");
            // The inline colour comes from ConnectionColor and is recomputed at every render,
            // which the refresh timer drives every 100 ms.
            builder.AddAttribute(18, "style", "background-color:" + ConnectionColor + ";  vertical-align:middle;");
            // Clicking the dot does the same as clicking the Connect button that follows.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(20, "class", "dot");
            // A false value leaves the attribute out of the rendered markup, while true adds it.
            // Both the dot and the button carry this flag for the whole time a connect or
            // disconnect is in flight.
            builder.AddAttribute(21, "disabled", DuringConnect);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "grid-item-center");
            builder.OpenElement(25, "strong");
            builder.AddAttribute(26, "disabled", Connected);
            // Nickname shows a run of dashes while disconnected, so the cell never collapses to
            // empty.
            builder.AddContent(27, Nickname);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "grid-item-left");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(33, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(34, "class", "button-100");
            builder.AddAttribute(35, "disabled", DuringConnect);
            builder.AddContent(36, ConnectText);
            builder.CloseElement();
            builder.CloseElement();
            // The empty and br-only cells are spacers that fill the grid rows and keep each
            // control in its column.
            builder.AddMarkupContent(37, "\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(38, "<div class=\"grid-item-center\"><br></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            ");

            // halt, position display and center
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "grid-item-right");
            // The Halt button is rendered only for an TorriTor.Focuser.
            if (Focuser is TorriTor.Focuser)
            {
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "id", "halt");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Halt));
                builder.AddAttribute(45, "class", "button-100");
                builder.AddAttribute(46, "disabled", Disconnected);
                builder.AddContent(47, "Halt");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n            ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "grid-item-center");
            builder.AddAttribute(51, "style", "background-color:black");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "style", "background-color:black;color:red;");
            // Position is a string, so this cell shows either a step count or a status word such
            // as Homing, Not Homed or dashes.
            builder.AddContent(54, Position);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n            ");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "grid-item-left");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "id", "center");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Center));
            builder.AddAttribute(62, "class", "button-100");
            builder.AddAttribute(63, "disabled", Disconnected);
            builder.AddContent(64, "Center");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(66, "<div class=\"grid-item-center\"><p>Position</p></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            <div class=\"grid-item-right\"></div>\r\n            ");

            // temperature display
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "grid-item-center");
            builder.AddAttribute(69, "style", "background-color:black");
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "style", "background-color:black;color:red;");
            builder.AddContent(72, Temperature);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(74, "<div class=\"grid-item-center\"><p>Temperature</p></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");

            // temperature compensation checkbox
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "grid-item-center");
            builder.AddMarkupContent(77, "<label for=\"tempcomp\">\r\n                    Temp. Comp.\r\n                </label>\r\n                ");
            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "type", "checkbox");
            builder.AddAttribute(80, "name", "tempcomp");
            builder.AddAttribute(81, "id", "tempcomp");
            builder.AddAttribute(82, "disabled", Disconnected);
            // The checkbox reflects TemperatureComp, which reads as false whenever the focuser is
            // disconnected.
            builder.AddAttribute(83, "checked", BindConverter.FormatValue(TemperatureComp));
            // A toggle calls the TemperatureComp setter, which writes to the focuser only if it is
            // connected and the value actually differs.
            builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => TemperatureComp = value, TemperatureComp));
            // Tells the renderer that this onchange handler updates the checked attribute, so the
            // browser's own change to the checkbox is taken into account when the next render
            // diffs it.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(86, "<div class=\"grid-item-center\"><span>Relative Move</span></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            ");

            // relative move
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "grid-item-right");
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "id", "move_in");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Move_In));
            builder.AddAttribute(92, "class", "button-100");
            builder.AddAttribute(93, "disabled", Disconnected);
            builder.AddContent(94, "In");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n            ");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "grid-item-center");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "type", "number");
            builder.AddAttribute(100, "min", "0");
            // FocuserRange is 0 while disconnected, so the input's max is only meaningful once a
            // connection exists; the handlers clamp the value anyway.
            builder.AddAttribute(101, "max", FocuserRange);
            builder.AddAttribute(102, "class", "numericinput");
            builder.AddAttribute(103, "disabled", Disconnected);
            builder.AddAttribute(104, "value", BindConverter.FormatValue(RelMoveAmount, CultureInfo.InvariantCulture));
            // The text is parsed as an int with the invariant culture. The stored value goes
            // through SetSetting under this focuser's key, so it survives re-renders but not a new
            // component instance.
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => RelMoveAmount = value, RelMoveAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n            ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "grid-item-left");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "id", "move_out");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Move_Out));
            builder.AddAttribute(112, "class", "button-100");
            builder.AddAttribute(113, "disabled", Disconnected);
            builder.AddContent(114, "Out");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(116, "<div class=\"grid-item-center\"><br></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            <div class=\"grid-item-center\"></div>\r\n            ");
            builder.AddMarkupContent(117, "<div class=\"grid-item-center\"><span>Absolute Move</span></div>\r\n            <div class=\"grid-item-center\"></div>\r\n\r\n            ");

            // absolute move
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "grid-item-right");
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "id", "move");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Move));
            builder.AddAttribute(123, "class", "button-100");
            builder.AddAttribute(124, "disabled", Disconnected);
            builder.AddContent(125, "Move To:");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n            ");

            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "grid-item-center");
            builder.OpenElement(129, "input");
            builder.AddAttribute(130, "type", "number");
            builder.AddAttribute(131, "id", "absmove");
            builder.AddAttribute(132, "name", "absmove");
            builder.AddAttribute(133, "min", "0");
            builder.AddAttribute(134, "max", FocuserRange);
            builder.AddAttribute(135, "class", "numericinput");
            builder.AddAttribute(136, "disabled", Disconnected);
            builder.AddAttribute(137, "value", BindConverter.FormatValue(MoveAmount, CultureInfo.InvariantCulture));
            // Absolute targets are parsed the same way, and Move clamps the stored value only when
            // the button is pressed, not when it is typed.
            builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => MoveAmount = value, MoveAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(139, "\r\n            <div class=\"grid-item-left\"></div>");

            // home or sync
            if (Focuser is TorriTor.Focuser)
            {
                builder.AddMarkupContent(140, "<div class=\"grid-item-center\"></div>\r\n                ");
                builder.AddMarkupContent(141, "<div class=\"grid-item-center\"><br></div>\r\n                <div class=\"grid-item-center\"></div>");
                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "grid-item-right");
                builder.OpenElement(144, "button");
                builder.AddAttribute(145, "id", "homeorsync");
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HomeOrSync));
                builder.AddAttribute(147, "class", "button-100");
                builder.AddAttribute(148, "disabled", Disconnected);
                builder.AddContent(149, SyncHomeText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(150, "\r\n                ");

                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "grid-item-center");
                // When the focuser can home, no number is needed, so the input appears only for
                // Sync. That includes the disconnected state, where CanHome is false and the input
                // is shown but disabled.
                if (CanSync)
                {
                    builder.OpenElement(153, "input");
                    builder.AddAttribute(154, "type", "number");
                    builder.AddAttribute(155, "min", "0");
                    builder.AddAttribute(156, "max", FocuserRange);
                    builder.AddAttribute(157, "class", "numericinput");
                    builder.AddAttribute(158, "disabled", Disconnected);
                    builder.AddAttribute(159, "value", BindConverter.FormatValue(SyncPosition, CultureInfo.InvariantCulture));
                    builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => SyncPosition = value, SyncPosition, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(161, "\r\n                <div class=\"grid-item-left\"></div>");
            }

            // Closes the grid-container-three div and then the outer fieldset that was opened
            // first.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Route parameter taken from /focuser/{FocuserID}. It is 0 for the bare /focuser route,
        /// because the int keeps its default value.
        /// </summary>
        [Parameter]
        public int FocuserID
        {
            get;
            set;
        }

        /// <summary>
        /// Relative link to this focuser's hub settings page. Two focuser IDs share one hub index,
        /// so FocuserID 2 and 3 both give Floor(3 / 2.0) = 1, and the link is "instancesettings/1".
        /// </summary>
        private string SetupLink
        {
            get
            {
                return $"instancesettings/{Convert.ToInt16(Math.Floor((double)FocuserID / 2))}";
            }
        }
        public int GetSetting(string key)
        {
            // Keys are the setting name with FocuserID appended, so "MoveAmount" for focuser 3 is
            // stored as "MoveAmount3". A key that has never been set reads as 100. Connect writes
            // from a worker thread while the timer's renders read, so each access is locked.
            lock (settings)
            {
                if (!settings.ContainsKey(key + FocuserID.ToString()))
                    return 100; // defaulting to 100 since this is a common amount
                return settings[key + FocuserID.ToString()];
            }
        }

        /// <summary>
        /// Adds the key on its first write and overwrites it afterwards, under the same lock as
        /// GetSetting. RelMoveAmount, MoveAmount and SyncPosition are all written through here.
        /// </summary>
        public void SetSetting(string key, int value)
        {
            lock (settings)
            {
                if (!settings.ContainsKey(key+FocuserID.ToString()))
                {
                    settings.Add(key + FocuserID.ToString(), value);
                }
                else settings[key + FocuserID.ToString()] = value;
            }
        }

        /// <summary>
        /// Detaches the handler before stopping the timer so that no further refresh is queued for
        /// a disposed component. An Elapsed callback already running is handled by the try/catch
        /// blocks in OnPageRefresh.
        /// </summary>
        public void Dispose()
        {
            timer.Elapsed -= OnPageRefresh;
            timer.Stop();
        }

        /// <summary>
        /// Number of this focuser within its hub, counted from 1: an even FocuserID gives 1 and an
        /// odd one gives 2, so FocuserID 3 gives 3 % 2 + 1 = 2.
        /// </summary>
        public int FocuserNumber
        {
            get { return FocuserID % 2 + 1; }
        }


        /// <summary>
        /// Colour of the status dot, red while connected and gray otherwise.
        /// </summary>
        public string ConnectionColor
        {
            get
            {
                if (Connected) return "red";
                else return "gray";
            }
        }

        /// <summary>
        /// Reads the live state from the focuser every time. Most getters and handlers below check
        /// this first, so one render can query the device many times.
        /// </summary>
        public bool Connected
        {
            get
            {
                return Focuser.Connected;
            }
        }

        /// <summary>
        /// Connected wins over DuringConnect, so a disconnect in progress still shows "Disconnect".
        /// "Connecting" only appears while a connect has not yet finished.
        /// </summary>
        public string ConnectText
        {
            get
            {
                if (Connected) return "Disconnect";
                else if (DuringConnect) return "Connecting";
                else return "Connect";
            }
        }

        /// <summary>
        /// Set only by ConnectOrDisconnect for the length of one connect or disconnect. It disables
        /// the dot and the button so that a second click cannot start an overlapping attempt.
        /// </summary>
        bool DuringConnect { get; set; }

        /// <summary>
        /// Runs Connect or Disconnect on a thread-pool thread so the UI is not blocked while the
        /// device opens. Blazor renders after the first await, which shows "Connecting", and again
        /// when the task completes. The choice between the two is made inside the task from the
        /// live Connected value, not from what was on screen. Connect and Disconnect show their own
        /// toasts, so this catch only sees exceptions raised outside their try blocks, such as from
        /// the Connected check.
        /// </summary>
        public async Task ConnectOrDisconnect()
        {
            try
            {
                DuringConnect = true;
                await Task.Run(() => {
                    if (Connected) Disconnect();
                    else Connect();
                });
            }
            catch (Exception e)
            {
                DisplayError(e.Message);
            }
            finally
            {
                // Cleared in finally, so the controls are re-enabled even after an exception.
                DuringConnect = false;
            }
        }

        /// <summary>
        /// Used as the disabled flag on every control that needs a live connection.
        /// </summary>
        public bool Disconnected
        {
            get
            {
                return !Connected;
            }
        }

        bool LastConnectionState
        {
            get;
            set;
        }

        public string Nickname
        {
            get
            {
                if (Connected) return Focuser.Nickname;
                else return "--------";
            }
        }

        /// <summary>
        /// A numeric position is shown only once the focuser reports that it is homed. Before that
        /// it shows "Homing" while a home is in progress, or "Not Homed". Disconnected gives a row
        /// of dashes.
        /// </summary>
        public string Position
        {
            get
            {
                if (Connected)
                {
                    if (Focuser.IsHomed)
                        return Focuser.Position.ToString();
                    else if (Focuser.IsHoming)
                        return "Homing";
                    else
                        return "Not Homed";
                }
                else return "------";
            }
        }

        /// <summary>
        /// Reading never touches the device while disconnected, and the short-circuit returns
        /// false. Writing is skipped when disconnected or when the value already matches, and any
        /// device error becomes a toast rather than propagating into the event handler.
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
        /// A probe reading takes priority, formatted with two decimals in the current culture, so
        /// 21.5 shows as "21.50°". Without a probe, an attached remote shows "Keypad", and anything
        /// else shows "No Probe". Any exception from the device also shows "No Probe", so a failing
        /// probe cannot break the render.
        /// </summary>
        public string Temperature
        {
            get
            {
                if (Connected)
                {
                    try
                    {
                        if (Focuser.TempCompAvailable) return (Focuser.Temperature).ToString("0.00") + "°";
                    else
                     if (Focuser.RemoteInOutAttached) return "Keypad";
                    else return "No Probe";
                }
                    catch
                    {
                        return "No Probe";
                    }
                }
                else
                    return "------";
            }
        }

        /// <summary>
        /// Upper bound for the numeric inputs. The move handlers clamp to MaxStep themselves rather
        /// than relying on this attribute.
        /// </summary>
        public int FocuserRange
        {
            get
            {
                if (Connected)
                {
                    return Focuser.MaxStep; 
                }
                else return 0;
            }
        }
        /// <summary>
        /// Step size for the In and Out buttons. It reads 100 until it is first set, and Connect
        /// sets it back to 100 on each connection.
        /// </summary>
        public int RelMoveAmount
        {

            get
            {
                return GetSetting("RelMoveAmount");
            }
            set
            {
                SetSetting("RelMoveAmount", value);
            }
        }
        /// <summary>
        /// Absolute target for the Move To button, with the same default and reset as
        /// RelMoveAmount.
        /// </summary>
        public int MoveAmount
        {
            get
            {
                return GetSetting("MoveAmount"); 
            }

            set {
                SetSetting("MoveAmount", value);
            }
        }

        /// <summary>
        /// Per-component store for the input values. Keys carry the FocuserID suffix that
        /// GetSetting and SetSetting append, and each access takes a lock on this dictionary.
        /// </summary>
        Dictionary<string, int> settings = new Dictionary<string, int>();

        // do once, do not repeat
        protected override void OnInitialized()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread every 100 ms while
            // AutoReset is on. OnPageRefresh therefore has to marshal back onto the renderer with
            // InvokeAsync.
            timer.Elapsed += OnPageRefresh;
            timer.AutoReset = true;
            timer.Enabled = true;
            base.OnInitialized();
        }

        //
        // If the page renders and this is the wrong focuserID, navigate to the default
        //
        protected override void OnAfterRender(bool firstRender)
        {
            // Hubs are keyed by FocuserID / 2, the same pairing that SetupLink uses, so FocuserID
            // 5 needs hub 2. This check runs after every render, not just the first.
            if (!DeviceInstanceManager.Hubs.ContainsKey(FocuserID / 2))
            {
                DisplayError("Unknown focuser requested, redirecting to default");
                NavigationManager.NavigateTo("/focuslynxfocuser/0");
            }
            base.OnAfterRender(firstRender);
        }

        /// <summary>
        /// 100 ms interval for the periodic redraw. It is created with the component and started in
        /// OnInitialized.
        /// </summary>
        Timer timer = new Timer(100);

        // forces the screen to redraw in case something on the background has changed
        private void OnPageRefresh(System.Object source, ElapsedEventArgs e)
        {
            try
            {
                 // StateHasChanged must run on the renderer's synchronization context, so it is
                 // queued through InvokeAsync rather than called from the timer thread. The
                 // returned task is not awaited. Exceptions thrown while queuing, or while
                 // rendering after the component has gone away, are swallowed so that the timer
                 // thread never faults.
                 InvokeAsync(() => 
                    { 
                        try { StateHasChanged(); } catch { }
                    }); 
            }
            catch { }
        }

        /// <summary>
        /// Resolved on every access from FocuserID, so all members always act on the device
        /// registered for the current route value. No reference is cached.
        /// </summary>
        private IFocuser Focuser
        {
            get
            {
                return DeviceInstanceManager.GetFocuserOrDefault(FocuserID);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by ConnectOrDisconnect. After opening the connection
        /// it resets the relative and absolute amounts to 100 and the sync target to half the
        /// travel, so a MaxStep of 125000 gives a SyncPosition of 62500. It then notifies the menu
        /// refresh service. Any failure is shown as a toast and never reaches the caller.
        /// </summary>
        private void Connect()
        {
            try
            {
                if (!Focuser.Connected)
                {
                    Focuser.Connected = true;
                    TemperatureComp = Focuser.TempComp;
                    RelMoveAmount = 100;
                    MoveAmount = 100;
                    SyncPosition = Focuser.MaxStep / 2;
                    menuRefresh.Changed();
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error connecting. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Closes the connection on the worker thread and turns any failure into a toast.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                Focuser.Connected = false;
            }
            catch (Exception e)
            {
                toastService.ShowError("Error connecting. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the stored absolute target after clamping it to 0 through MaxStep, so a typed
        /// 130000 with a MaxStep of 125000 moves to 125000 and -5 moves to 0. The click does
        /// nothing while disconnected.
        /// </summary>
        void Move()
        {
            try
            {
                if (Connected)
                {
                    int moveAmount = MoveAmount;
                    if (moveAmount < 0) moveAmount = 0;
                    if (moveAmount > Focuser.MaxStep) moveAmount = Focuser.MaxStep;
                    Focuser.Move(moveAmount);
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error moving. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// The target is computed from the position read at click time, so pressing In twice while
        /// a move is still running bases the second target on wherever the focuser has reached by
        /// then.
        /// </summary>
        void Move_In()
        {

            try
            {
                if (Connected)
                {
                    // The result is clamped to 0 through MaxStep, so at position 50 with a step of
                    // 100 the focuser moves to 0, and a negative step cannot pass MaxStep.
                    int moveTo = Focuser.Position - RelMoveAmount;
                    if (moveTo < 0) moveTo = 0;
                    if (moveTo > Focuser.MaxStep) moveTo = Focuser.MaxStep;
                    Focuser.Move(moveTo);
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error moving. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Mirror of Move_In that adds the step instead of subtracting it. It checks the upper
        /// bound first, then the lower bound.
        /// </summary>
        void Move_Out()
        {
            try
            {
                if (Connected)
                {
                    // The result is clamped to 0 through MaxStep. At position 124950 with a step of
                    // 100 and a MaxStep of 125000, the focuser moves to 125000.
                    int moveTo = Focuser.Position + RelMoveAmount;
                    if (moveTo > Focuser.MaxStep) moveTo = Focuser.MaxStep;
                    if (moveTo < 0) moveTo = 0;
                    Focuser.Move(moveTo);
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error moving. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Stops the focuser when connected. The button that calls this is rendered only for a
        /// TorriTor.Focuser.
        /// </summary>
        void Halt()
        {
            try
            {
                if (Connected)
                {
                    Focuser.Halt();
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error halting. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Asks the focuser to center itself; the target position is chosen by the focuser, not by
        /// this page.
        /// </summary>
        void Center()
        {
            try
            {
                if (Connected)
                {
                    Focuser.Center();
                }
            }
            catch (Exception e)
            {
                toastService.ShowError("Error moving. Message is: " + e.Message);
            }
        }

        /// <summary>
        /// Label for the combined button. It shows "Home" only when connected to a focuser that can
        /// home, and "Sync" in every other case.
        /// </summary>
        private string SyncHomeText
        {
            get
            {
                if (Connected)
                {
                    if (CanHome) return "Home";
                    else return "Sync";
                }
                else return "Sync";
            }
        }

        /// <summary>
        /// False whenever disconnected, regardless of what the device supports.
        /// </summary>
        public bool CanHome
        {
            get
            {
                return Connected && Focuser.CanHome;
            }
        }

        /// <summary>
        /// Simply the negation of CanHome, so it is true while disconnected. That is why the sync
        /// input renders in a disabled state before a connection exists.
        /// </summary>
        public bool CanSync
        {
            get
            {
                return !CanHome;
            }
        }

        /// <summary>
        /// Position to write into the focuser on Sync. It reads 100 until Connect sets it to
        /// MaxStep / 2.
        /// </summary>
        private int SyncPosition
        {
            get
            {
                return GetSetting("SyncPosition");
            }
            set
            {
                SetSetting("SyncPosition", value);
            }
        }
        /// <summary>
        /// Homes when the device supports it and otherwise syncs to the stored SyncPosition. There
        /// is no separate Connected check; when disconnected CanHome is false, so the Sync branch
        /// runs, and any exception it raises is turned into a toast.
        /// </summary>
        private void HomeOrSync()
        {
            try
            {
                if (CanHome)
                    Focuser.Home();
                else
                    Focuser.Sync(SyncPosition);
            }
            catch (Exception e)
            {
                DisplayError(e.Message);
            }
        }

        /// <summary>
        /// Single place that turns a message into an error toast, used by the connect wrapper, the
        /// temperature-compensation setter, the Home/Sync handler and the hub redirect.
        /// </summary>
        public void DisplayError(string error)
        {
            toastService.ShowError(error);
        }

        /// <summary>
        /// Injected service that Connect notifies after a successful connection.
        /// </summary>
        [Inject]
        private MenuRefreshService menuRefresh { get; set; }

        /// <summary>
        /// Used by OnAfterRender to redirect when the requested hub does not exist.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Error toasts from every handler go through this service. Some of them are raised from
        /// the worker thread that runs Connect and Disconnect.
        /// </summary>
        [Inject]
        private IToastService toastService { get; set; }

    }
}
