/*
 * Tests the hub object and its helpers against the local hub that the fixture starts. It covers
 * connecting by each method, LED, Wi-Fi and IP settings, network discovery, serial port listing,
 * saved hub instances, retry after a dropped link, firmware errors, timeouts, acknowledgement
 * matching and range checks. Most tests call Connect, change something, then Reconnect and read
 * the value back. Two tests act on the fixture itself, either dropping its connections or
 * disposing and restarting it. One test works on the instance files under the application data
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FocusLynx.DataTypes;
using Jalrobex.Cross.Utilities;
using Jalrobex.FocusLynx;
using Jalrobex.FocuserManager;
using TorriTor;
using Xunit;

namespace Tests
{
    public class HubTests : HubTest
    {
        public HubTests(StandInFixture fixture) : base(fixture)
        {
        }

        [Theory]
        [InlineData(ConnectionMethods.WiredEthernet)]
        [InlineData(ConnectionMethods.WiFi)]
        [InlineData(ConnectionMethods.Serial)]
        public void ConnectsAndDisconnects(ConnectionMethods method)
        {
            var hub = Connect(method);

            Assert.True(hub.IsHubConnected);
            Assert.True(hub.Focuser1.Connected);
            // The fixture hub reports firmware 2.7.2 and support for a second focuser.
            Assert.Equal(new Version(2, 7, 2), hub.FirmwareVersion);
            Assert.True(hub.HubController.SupportsFocuser2);
            Assert.NotEmpty(hub.AvailibleDevices);

            // Disconnecting a single focuser drops the whole hub link.
            hub.Focuser2.Connected = false;
            Assert.False(hub.IsHubConnected);
        }

        [Fact]
        public void LedBrightnessIsSet()
        {
            var hub = Connect();
            // The new value always differs from the current one, so the read-back proves a write;
            // 80 becomes 20 and anything else becomes 80.
            int brightness = hub.LedBrightness == 80 ? 20 : 80;

            hub.SetLEDBrightness(brightness);
            Reconnect(hub);

            Assert.Equal(brightness, hub.LedBrightness);
        }

        [Fact]
        public void WiFiScanListsTheNetworks()
        {
            var hub = Connect();

            hub.PerformWiFiScan();

            // The scan finishes in the background, so the wait needs both the completion flag and
            // all four networks.
            WaitFor(() => hub.WiFiScanComplete && hub.FoundNetworks.Count == 4, 30);
            Assert.Contains("Observatory", hub.FoundNetworks.Select(n => n.IndexedNetworkSSID));
        }

        [Fact]
        public void WiFiNetworkSettingsArePushed()
        {
            var hub = Connect();

            // These values are only set locally until WiFiPushChanges sends them. Reconnect then
            // reads them and WiFiStatus back.
            hub.WiFiNetworkSSID = "Observatory Dome Net";
            hub.WiFiNetworkSecurityMode = "C";
            hub.WiFiNetworkSecurityKey = "0123456789abcdef0123456789abcdef01234567";
            hub.WiFiNetworkWepKeyIndex = 2;
            hub.WiFiPushChanges();
            Reconnect(hub);

            Assert.Equal("Observatory Dome Net", hub.WiFiNetworkSSID);
            Assert.Equal("C", hub.WiFiNetworkSecurityMode);
            Assert.Equal("0123456789abcdef0123456789abcdef01234567", hub.WiFiNetworkSecurityKey);
            Assert.Equal(2, hub.WiFiNetworkWepKeyIndex);
            Assert.Equal("Connected and Functioning Properly", hub.WiFiStatus);
        }

        [Fact]
        public void IPSettingsAreSaved()
        {
            var hub = Connect();

            hub.ConfigureHubIPSettings(IPAddress.Parse("192.168.1.77"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("192.168.1.254"), false);
            // After the hub's own IP settings change, the link is reopened with ConnectHub, which
            // must succeed before the Wi-Fi module settings are sent.
            Assert.True(hub.ConnectHub());
            hub.ConfigureWiFiIPSettings(IPAddress.Parse("192.168.1.78"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("192.168.1.1"), false);
            Reconnect(hub);

            Assert.Equal(IPAddress.Parse("192.168.1.77"), hub.LastHubIPSettings.StaticIP);
            Assert.Equal(IPAddress.Parse("255.255.0.0"), hub.LastHubIPSettings.StaticMask);
            Assert.False(hub.LastHubIPSettings.DHCP);
            Assert.Equal(IPAddress.Parse("192.168.1.78"), hub.LastWiFiIPSettings.StaticIP);
            Assert.False(hub.LastWiFiIPSettings.DHCP);
        }

        [Fact]
        public void DiscoveryFindsTheWiredHubAndItsWiFiModule()
        {
            // Search runs in the background and fills both address lists; the wait ends once each
            // has at least one entry.
            NetworkDiscovery.Search();

            WaitFor(() => Hub.AvailibleEthernetIPs.Any() && Hub.AvailibleWiFiIPs.Any());
        }

        [Fact]
        public void SerialPortsAreListed()
        {
            Assert.Contains(Hub.AvailibleSerialPorts, p => p.Port == SerialPortName);
        }

        [Fact]
        public void HubsAreAddedAndRemovedAndPersisted()
        {
            // The instance list records hub ids as <int>id</int> elements, and each hub has its
            // own Instance-id.xml file under the FocusLynxHub folder.
            string folder = Path.Combine(SettingsPaths.ApplicationDataPath, "Jalrobex", "FocuserData");
            string instanceList = Path.Combine(folder, "HubInstanceData.xml");

            // A hub that never saved a setting is removed while no hub's settings folder exists.
            string hubFolder = Path.Combine(folder, "FocusLynxHub");
            if (Directory.Exists(hubFolder))
            {
                // The existing folder is moved aside and restored in finally, so hubs saved by
                // other tests survive.
                Directory.Move(hubFolder, hubFolder + ".kept");
            }
            try
            {
                int unsaved = DeviceInstanceManager.AddNewInstance();
                DeviceInstanceManager.RemoveInstance(unsaved);
                Assert.False(DeviceInstanceManager.Hubs.ContainsKey(unsaved));
            }
            finally
            {
                if (Directory.Exists(hubFolder + ".kept"))
                {
                    Directory.Move(hubFolder + ".kept", hubFolder);
                }
            }

            int id = DeviceInstanceManager.AddNewInstance();
            // Setting ConnectionMethod and SavedIPAddress is enough for the instance file to
            // exist, and AddNewInstance has already added the id to the list.
            DeviceInstanceManager.Hubs[id].ConnectionMethod = ConnectionMethods.WiFi;
            DeviceInstanceManager.Hubs[id].SavedIPAddress = "127.0.0.2";
            string instanceFile = Path.Combine(folder, "FocusLynxHub", $"Instance-{id}.xml");
            Assert.Contains($"<int>{id}</int>", File.ReadAllText(instanceList));
            Assert.True(File.Exists(instanceFile));

            // A new manager is constructed and dropped. The static Hubs must then still carry the
            // WiFi method and address set above.
            new DeviceInstanceManager();
            Assert.Equal(ConnectionMethods.WiFi, DeviceInstanceManager.Hubs[id].ConnectionMethod);
            Assert.Equal("127.0.0.2", DeviceInstanceManager.Hubs[id].SavedIPAddress);
            // Focuser numbering gives each hub two slots, with id * 2 + 1 as its second focuser;
            // for example, id 3 gives 7.
            Assert.Same(DeviceInstanceManager.Hubs[id].Focuser2, DeviceInstanceManager.GetFocuser(id * 2 + 1));

            DeviceInstanceManager.RemoveInstance(id);
            Assert.False(DeviceInstanceManager.Hubs.ContainsKey(id));
            Assert.DoesNotContain($"<int>{id}</int>", File.ReadAllText(instanceList));
            Assert.False(File.Exists(instanceFile));
        }

        [Fact]
        public void ADroppedConnectionIsRetried()
        {
            var hub = Connect();
            // The current communicator is kept to check that the retry replaces it with a new one.
            var dropped = hub.focuserCommunicator;

            Fixture.StandIn.DropConnections();

            // Recovery counts as done only when a different communicator is connected and no
            // reconnect is running. A sync then shows that commands flow again.
            WaitFor(() => hub.focuserCommunicator != dropped && hub.focuserCommunicator.IsConnected && !hub.ReconnectInProgress, 30);
            hub.Focuser2.Sync(200);
            Assert.Equal(200, hub.Focuser2.Position);
        }

        [Fact]
        public void AFirmwareErrorIsThrown()
        {
            var hub = Connect();

            // The hub rejects a 20-character nickname, and its error reply, which contains ER=,
            // surfaces as an InvalidOperationException.
            var error = Assert.Throws<InvalidOperationException>(() => hub.Focuser1.Nickname = new string('n', 20));

            Assert.Contains("ER=", error.Message);
        }

        [Fact]
        public void ASilentHubTimesOut()
        {
            Fixture.StandIn.Dispose();
            // Disposing the fixture frees port 9760 for a listener that never replies. Connect
            // must then time out and leave the hub disconnected, and finally restarts the fixture
            // for later tests.
            var silent = new TcpListener(IPAddress.Loopback, 9760);
            silent.Start();
            try
            {
                Assert.Throws<TimeoutException>(() => Connect());
                Assert.False(Hub.IsHubConnected);
            }
            finally
            {
                silent.Stop();
                Fixture.Restart();
            }
        }

        /// <summary>
        /// Exposes the protected ProcessReceivedData, so a test can feed reply lines directly to
        /// the receive path.
        /// </summary>
        private sealed class Link : EthernetCommunicatorAsync
        {
            internal Link() : base("127.0.0.1", "9760") { }

            internal void Receive(string line) => ProcessReceivedData(line);
        }

        [Fact]
        public void AcknowledgementsReachWaitersQueuedWhileOthersArrive()
        {
            var link = new Link();
            // Parallel sends register 20000 waiters expecting SET while 20000 SET lines arrive at
            // the same time. A second round of 20000 SETs afterwards serves waiters that were
            // queued after replies had already arrived. Every waiter must end up signalled.
            var waiters = Enumerable.Range(0, 20000).Select(_ => new FocuserManualResetEvent(CmdResponseOptions.SET)).ToArray();

            Parallel.Invoke(
                () => Parallel.ForEach(waiters, w => link.SendString("<FHSCLB050>", w)),
                () => { foreach (var w in waiters) link.Receive("SET"); });
            foreach (var w in waiters) link.Receive("SET");

            Assert.All(waiters, w => Assert.True(w.WaitOne(0)));
        }

        [Fact]
        public void OutOfRangeValuesAreRefused()
        {
            var hub = Hub;
            // Values just past each limit are refused: brightness 101 and -1, a 33-character SSID,
            // a 65-character key and key index 4.
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.SetLEDBrightness(101));
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.SetLEDBrightness(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.WiFiNetworkSSID = new string('s', 33));
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.WiFiNetworkSecurityKey = new string('k', 65));
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.WiFiNetworkWepKeyIndex = 4);
        }
    }
}
