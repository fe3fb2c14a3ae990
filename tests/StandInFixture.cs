using System;
using System.Threading;
using HubStandIn;
using Jalrobex.FocuserManager;
using TorriTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the stand-in hub and loads the saved hubs once for every test. Run inside
    /// ../shared/isolated: each hub broadcasts discovery packets.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            StandIn.Start();
            new DeviceInstanceManager();
        }

        public StandInHub StandIn { get; private set; } = new StandInHub();

        public void Restart()
        {
            StandIn.Dispose();
            StandIn = new StandInHub();
            StandIn.Start();
        }

        public void Dispose() => StandIn.Dispose();
    }

    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<StandInFixture>
    {
    }

    /// <summary>
    /// Works on hub 0 of DeviceInstanceManager, as the program does, and leaves it disconnected.
    /// </summary>
    [Collection("hub")]
    public abstract class HubTest : IDisposable
    {
        internal const string SerialPortName = "/dev/ttyUSB9";

        protected HubTest(StandInFixture fixture)
        {
            Fixture = fixture;
        }

        protected StandInFixture Fixture { get; }

        internal static FocusLynxHubV3 Hub => (FocusLynxHubV3)DeviceInstanceManager.Hubs[0];

        /// <summary>
        /// Points hub 0 at the stand-in and connects it the given way.
        /// </summary>
        internal static FocusLynxHubV3 Connect(ConnectionMethods method = ConnectionMethods.WiredEthernet)
        {
            var hub = Hub;
            if (hub.IsHubConnected)
            {
                hub.DisconnectHub();
            }

            hub.SavedIPAddress = "127.0.0.1";
            hub.COMPortName = SerialPortName;
            hub.ConnectionMethod = method;
            Assert.True(hub.ConnectHub());
            return hub;
        }

        /// <summary>
        /// Disconnects and connects again, so every cached report is read anew from the hub.
        /// </summary>
        internal static void Reconnect(FocusLynxHubV3 hub)
        {
            hub.DisconnectHub();
            Assert.True(hub.ConnectHub());
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    // A list being filled by another thread; look again.
                }

                Thread.Sleep(50);
            }

            Assert.Fail("Condition not met within " + seconds + " s");
        }

        public void Dispose()
        {
            if (Hub.IsHubConnected)
            {
                Hub.DisconnectHub();
            }
        }
    }
}
