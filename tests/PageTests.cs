/*
 * Runs the web program's Blazor pages in a bUnit context against hub 0 of DeviceInstanceManager,
 * which HubTest points at the StandInHub started by StandInFixture. Each test renders a page,
 * changes its inputs, clicks its buttons and then checks three things: the navigation URI, the
 * sequence of toast levels captured from IToastService, and the hub's state. Most tests call
 * Reconnect before reading that state, so the values come from the hub and not from cached
 * reports. Dispose removes every hub added during a test, so each test starts with only hub 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Blazored.Toast;
using Blazored.Toast.Services;
using Bunit;
using FocusLynx.Alpaca.Data;
using FocusLynx.Alpaca.Pages;
using FocusLynx.Alpaca.Shared;
using Jalrobex.FocusLynx;
using Jalrobex.FocuserManager;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TorriTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the web program's screens with bUnit, through DeviceInstanceManager and the stand-in hub.
    /// </summary>
    public sealed class PageTests : HubTest, IDisposable
    {
        /// <summary>
        /// xUnit builds a new PageTests for each test, so every test gets its own context, services
        /// and toast list.
        /// </summary>
        private readonly BunitContext ctx = new BunitContext();
        /// <summary>
        /// Holds only the level of each toast, in the order shown; several tests compare the whole
        /// list, so an extra or missing toast fails them.
        /// </summary>
        private readonly List<ToastLevel> toasts = new List<ToastLevel>();

        public PageTests(StandInFixture fixture) : base(fixture)
        {
            // Loose mode makes JavaScript calls that no test set up return default values instead
            // of throwing.
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddBlazoredToast();
            // A singleton, so the instance fetched in the NavMenu test is the same one components
            // resolve from this context.
            ctx.Services.AddSingleton<MenuRefreshService>();
            // The handler drops the other arguments and keeps only the level.
            ctx.Services.GetRequiredService<IToastService>().OnShow += (level, _, _) => toasts.Add(level);
        }

        /// <summary>
        /// Follows bUnit's NavigationManager, which moves when a page navigates, so redirects can
        /// be checked after a click.
        /// </summary>
        private string CurrentUri => ctx.Services.GetRequiredService<NavigationManager>().Uri;

        /// <summary>
        /// Lets a theory pass the page as a Type and set one int parameter by name, such as "HubID"
        /// or "FocuserID"; the name must match a parameter of that page.
        /// </summary>
        private IRenderedComponent<IComponent> Render(Type page, string parameter, int id) => ctx.Render(b =>
        {
            b.OpenComponent(0, page);
            b.AddComponentParameter(1, parameter, id);
            b.CloseComponent();
        });

        /// <summary>
        /// Single throws when no button or more than one button has the text, so this also asserts
        /// that exactly one such button exists; WaitForAssertion relies on that throw.
        /// </summary>
        private static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
            cut.FindAll("button").Single(b => b.TextContent.Trim() == text);

        [Fact]
        public void HubsPageAddsAndRemovesAHub()
        {
            var cut = ctx.Render<Hubs>();
            Assert.True(Button(cut, "Remove").HasAttribute("disabled"));
            cut.Find("input[type=checkbox]").Change(true);
            // With only hub 0 present the removal is refused: the keys stay [0], and this gives
            // the Warning at the start of the list checked at the end.
            Button(cut, "Remove").Click();
            Assert.Equal([0], DeviceInstanceManager.Hubs.Keys);

            Button(cut, "Add").Click();
            Button(cut, "Add").Click();
            // New hubs take the next ids, 1 and 2.
            Assert.Equal([0, 1, 2], DeviceInstanceManager.Hubs.Keys);
            Assert.Equal("Hub 2", cut.Find("option").TextContent);
            // Remove works here without a new tick; after a successful removal it is disabled
            // again, so the next removal needs the checkbox ticked anew.
            Button(cut, "Remove").Click();
            Assert.Equal([0, 1], DeviceInstanceManager.Hubs.Keys);
            Assert.True(Button(cut, "Remove").HasAttribute("disabled"));
            cut.Find("input[type=checkbox]").Change(true);
            Button(cut, "Remove").Click();

            Assert.Equal([0], DeviceInstanceManager.Hubs.Keys);
            Assert.True(Button(cut, "Remove").HasAttribute("disabled"));
            // One Warning for the refused removal, then one Success each for the two adds and the
            // two removals.
            Assert.Equal([ToastLevel.Warning, ToastLevel.Success, ToastLevel.Success, ToastLevel.Success, ToastLevel.Success], toasts);
        }

        [Fact]
        public void AnUnknownHubRedirectsToTheFirstHub()
        {
            // Hub 5 does not exist because Dispose leaves only hub 0.
            ctx.Render<FocusLynxHub>(p => p.Add(x => x.HubID, 5));

            Assert.EndsWith("focuslynxhub/0", CurrentUri);
            Assert.Contains(ToastLevel.Error, toasts);
        }

        [Theory]
        [InlineData(typeof(HubSettings), 30)]
        [InlineData(typeof(FocusLynxHub), 60)]
        public void HubPageConnectsOverWiredIPAndSetsTheLed(Type page, int led)
        {
            NetworkDiscovery.Search();
            // Waits until discovery lists the StandInHub's address; WaitFor retries when the list
            // is being filled on another thread.
            WaitFor(() => Hub.AvailibleEthernetIPs.Contains("127.0.0.1"));
            // Starts on WiFi so the test can show that the page connects over the wired address
            // instead.
            Hub.ConnectionMethod = ConnectionMethods.WiFi;
            Hub.SavedIPAddress = "127.0.0.1";
            var cut = Render(page, "HubID", 0);

            Assert.Equal("127.0.0.1", ((IHtmlSelectElement)cut.FindAll("select")[1]).Value);
            cut.FindAll("input[type=checkbox]")[1].Change(true);
            Button(cut, "Connect").Click();
            // Connecting finishes off the render thread; until a Disconnect button exists, Button
            // throws, so this retries for up to 10 seconds.
            cut.WaitForAssertion(() => Button(cut, "Disconnect"), TimeSpan.FromSeconds(10));
            Assert.Equal(ConnectionMethods.WiredEthernet, Hub.ConnectionMethod);
            Assert.Contains("2.7.2", cut.Markup);

            // Each page case writes a different brightness, 30 or 60, so the value read back below
            // proves that this page sent it.
            cut.Find("#myRange").Change(led.ToString());
            Button(cut, "Disconnect").Click();
            cut.WaitForAssertion(() => Button(cut, "Connect"), TimeSpan.FromSeconds(10));

            // After the page disconnects, the test connects directly and reads LedBrightness,
            // which shows the value reached the hub and did not stay only in the page.
            Assert.False(Hub.IsHubConnected);
            Assert.True(Hub.ConnectHub());
            Assert.Equal(led, Hub.LedBrightness);
        }

        [Theory]
        [InlineData(typeof(FocuserControl))]
        [InlineData(typeof(FocusLynxFocuser))]
        public void FocuserPageMovesAndHalts(Type page)
        {
            var focuser = Connect().Focuser1;
            int start = focuser.Position;
            // Keeps the move 50000 steps long so the halt lands mid-move, for example start 1000
            // gives 51000 and start 70000 gives 20000.
            int target = start < 60000 ? start + 50000 : start - 50000;
            var cut = Render(page, "FocuserID", 0);

            cut.Find("#absmove").Change(target.ToString());
            cut.Find("#move").Click();
            // The halt is clicked only after the position has started to change.
            WaitFor(() => focuser.Position != start);
            cut.Find("#halt").Click();

            // Gives the halt half a second to take effect before the position is read.
            Thread.Sleep(500);
            int stopped = focuser.Position;
            Assert.False(focuser.IsMoving);
            // A stopped position short of the target shows that the halt cut the move off.
            Assert.NotEqual(target, stopped);
            // The page updates on its own schedule, so the test waits until it shows the stopped
            // position as element text.
            cut.WaitForAssertion(() => Assert.Contains($">{stopped}<", cut.Markup));

            cut.FindAll("input[type=number]")[0].Change("-200000");
            cut.Find("#move_in").Click();
            // An in-move of -200000 steps leaves the hub's target at MaxStep.
            Assert.Equal(focuser.MaxStep, Hub.InternalFocuser1.LastFocuserStatus.TargetPosSteps);
            // Halts so the focuser does not keep moving into later tests.
            cut.Find("#halt").Click();
        }

        [Theory]
        [InlineData(typeof(FocuserSettings), "Main Scope", 77)]
        [InlineData(typeof(FocusLynxFocuserSettings), "Guide Scope", 88)]
        public void FocuserSettingsPageSavesTheSettings(Type page, string nickname, uint steps)
        {
            var hub = Connect();
            var cut = Render(page, "FocuserID", 0);

            cut.Find("input[name=fname]").Change(nickname);
            cut.Find("#backlashsteps").Change(steps.ToString());
            Button(cut, "Save").Click();
            Reconnect(hub);

            Assert.Equal(nickname, hub.Focuser1.Nickname);
            Assert.Equal(steps, hub.InternalFocuser1.BacklashCompSteps);
            // A save must give exactly one toast, a Success.
            Assert.Equal([ToastLevel.Success], toasts);
        }

        [Fact]
        public void TempCompSavesAPreset()
        {
            var hub = Connect();
            var focuser = hub.InternalFocuser1;
            var cut = ctx.Render<TempComp>(p => p.Add(x => x.FocuserID, 0));

            // Index 2 on each input group is the third preset, checked below as preset 'C'.
            cut.FindAll("input[type=text]")[2].Change("Refractor");
            cut.FindAll("input[max='9999']")[2].Change("-120");
            cut.FindAll("input[max='32766']")[2].Change("-1500");
            cut.Find("select").Change("D");
            Button(cut, "Save").Click();
            Reconnect(hub);

            Assert.Equal(("Refractor", -120, -1500), (focuser.GetTempCoeffName('C'), focuser.GetTempCoeffValue('C'), focuser.GetTempCompIntercept('C')));
            Assert.Equal('D', focuser.TempCompMode);
            // This page may show several toasts, so it only requires that none of them is anything
            // other than a Success.
            Assert.DoesNotContain(toasts, t => t != ToastLevel.Success);
        }

        [Fact]
        public void WiFiSetupListsTheScanAndSavesANetwork()
        {
            var hub = Connect();
            var cut = ctx.Render<WiFiSetup>(p => p.Add(x => x.HubID, 0));

            Button(cut, "Setup").Click();
            Assert.EndsWith("wifiip/0", CurrentUri);
            Button(cut, "Scan").Click();
            // The scan can take a while; it waits up to 30 seconds for five listed networks.
            cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("#networks option").Count), TimeSpan.FromSeconds(30));
            cut.Find("#networks").Change("Observatory");
            // Picking a network copies its name into the SSID field.
            Assert.Equal("Observatory", cut.Find("input[name=ssid]").GetAttribute("value"));
            cut.FindAll("select")[1].Change("C");
            cut.Find("input[name=password]").Change("dome-key-0123");
            Button(cut, "Save").Click();

            // Saving returns to the hub's instance settings page.
            Assert.EndsWith("instancesettings/0", CurrentUri);
            Assert.True(hub.ConnectHub());
            Assert.Equal(("Observatory", "C", "dome-key-0123"), (hub.WiFiNetworkSSID, hub.WiFiNetworkSecurityMode, hub.WiFiNetworkSecurityKey));
        }

        [Theory]
        [InlineData(typeof(WiredIP), "instancesettings/0")]
        [InlineData(typeof(WiFiIP), "wifisetup/0")]
        public void IPPageSavesTheSettings(Type page, string returnsTo)
        {
            var hub = Connect();
            // Wired pages are checked through LastHubIPSettings and WiFi pages through
            // LastWiFiIPSettings; it is a Func so the report is read after Reconnect refreshes it.
            Func<TorriTor.IPSettings> saved = page == typeof(WiredIP) ? () => hub.LastHubIPSettings : () => hub.LastWiFiIPSettings;
            var cut = Render(page, "HubID", 0);

            // DHCP is turned off so the static address, mask and gateway are the values saved.
            cut.Find("input[name=dhcp]").Change(false);
            cut.Find("input[name=ip]").Change("192.168.7.20");
            cut.Find("input[name=mask]").Change("255.255.254.0");
            cut.Find("input[name=gateway]").Change("192.168.7.1");
            Button(cut, "Save").Click();
            // Each page returns to its own parent, given as returnsTo.
            Assert.EndsWith(returnsTo, CurrentUri);
            Reconnect(hub);

            Assert.Equal(IPAddress.Parse("192.168.7.20"), saved().StaticIP);
            Assert.Equal(IPAddress.Parse("255.255.254.0"), saved().StaticMask);
            Assert.False(saved().DHCP);
        }

        [Fact]
        public void WiredIPResetRestoresTheDefaults()
        {
            var hub = Connect();
            // Sets a static wired setup first, so the reset has a visible effect.
            hub.ConfigureHubIPSettings(IPAddress.Parse("192.168.7.30"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("192.168.7.1"), false);
            Assert.True(hub.ConnectHub());
            Assert.False(hub.LastHubIPSettings.DHCP);
            var cut = ctx.Render<WiredIP>(p => p.Add(x => x.HubID, 0));

            Button(cut, "Reset").Click();

            // The reset reaches the hub later, and the report is only read again on connect, so
            // each poll reconnects before checking DHCP.
            WaitFor(() => { Reconnect(hub); return hub.LastHubIPSettings.DHCP; });
            Assert.Equal(IPAddress.Parse("192.168.1.100"), hub.LastHubIPSettings.StaticIP);
        }

        [Fact]
        public void NavMenuListsHubsAndFocusersAndRedrawsOnChange()
        {
            var cut = ctx.Render<NavMenu>();
            // Hub 0 is not connected yet, so its two focusers show the default names.
            Assert.Equal(["Home", "Hub 1", "New Focuser", "New Focuser 2", "Hubs", "Help"], cut.FindAll("a").Select(a => a.TextContent.Trim()));

            var hub = Connect();
            DeviceInstanceManager.AddNewInstance();
            // The menu redraws only when told through MenuRefreshService; the new hub then adds
            // "Hub 2" and its two default focuser names.
            ctx.Services.GetRequiredService<MenuRefreshService>().Changed();

            string[] expected = ["Home", "Hub 1", hub.Focuser1.Nickname, hub.Focuser2.Nickname, "Hub 2", "New Focuser 3", "New Focuser 4", "Hubs", "Help"];
            cut.WaitForAssertion(() => Assert.Equal(expected, cut.FindAll("a").Select(a => a.TextContent.Trim())));
        }

        /// <summary>
        /// Each case types one bad value and one good value; the page must warn and send neither.
        /// </summary>
        [Theory]
        [InlineData(typeof(WiredIP), "HubID", "input[name=ip]", "192.168.1.300", "input[name=mask]", "255.255.252.0")]
        [InlineData(typeof(WiFiIP), "HubID", "input[name=gateway]", "gateway.local", "input[name=mask]", "255.255.252.0")]
        [InlineData(typeof(FocuserSettings), "FocuserID", "input[name=fname]", "ab", "#backlashsteps", "99")]
        [InlineData(typeof(FocusLynxFocuserSettings), "FocuserID", "input[name=fname]", "ab", "#backlashsteps", "99")]
        [InlineData(typeof(TempComp), "FocuserID", "input[max='9999']", "10000", "input[type=text]", "Leaked")]
        [InlineData(typeof(TempComp), "FocuserID", "input[max='32766']", "-32767", "input[type=text]", "Leaked")]
        public void AnInvalidValueGivesAWarningAndSendsNothing(Type page, string parameter, string bad, string badValue, string good, string goodValue)
        {
            var hub = Connect();
            // Records the state first, so any partial send shows up as a difference after the
            // reconnect.
            string before = State(hub);
            var cut = Render(page, parameter, 0);

            cut.Find(bad).Change(badValue);
            cut.Find(good).Change(goodValue);
            Button(cut, "Save").Click();

            // Exactly one toast, a Warning, and no Success.
            Assert.Equal([ToastLevel.Warning], toasts);
            // A rejected save must leave the hub connected.
            Assert.True(hub.IsHubConnected);
            Reconnect(hub);
            Assert.Equal(before, State(hub));
        }

        private static string State(FocusLynxHubV3 hub)
        {
            var f = hub.InternalFocuser1;
            var presets = "ABCDE".Select(m => $"{f.GetTempCoeffName(m)}/{f.GetTempCoeffValue(m)}/{f.GetTempCompIntercept(m)}");
            return string.Join(" ", hub.LastHubIPSettings.StaticMask, hub.LastWiFiIPSettings.StaticMask, f.Nickname, f.BacklashCompSteps, string.Join(",", presets));
        }

        /// <summary>
        /// PageTests lists IDisposable itself, so this method, not the hidden HubTest one, is the
        /// one xUnit calls.
        /// </summary>
        public new void Dispose()
        {
            ctx.Dispose();
            // ToList takes the keys first, so removing hubs does not change the collection while
            // it is being enumerated.
            foreach (int id in DeviceInstanceManager.Hubs.Keys.Where(k => k != 0).ToList())
            {
                DeviceInstanceManager.RemoveInstance(id);
            }

            // Runs last so hub 0 is disconnected only after the pages and extra hubs are gone.
            base.Dispose();
        }
    }
}
