// Stands in for the focuser hub device: a test and development stand-in, not the real firmware.
// Runs one stand-in hub until Ctrl-C or SIGTERM.
using System;
using System.Threading;

namespace HubStandIn
{
    public static class Program
    {
        public static void Main()
        {
            var stop = new ManualResetEventSlim(false);
            var finished = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                stop.Set();
                // Lets Main dispose the hub before the process ends.
                finished.Wait(TimeSpan.FromSeconds(3));
            };

            var hub = new StandInHub();
            try
            {
                hub.Start();
                Console.WriteLine("Focuser hub stand-in listening on TCP 9760 (wired) and 9761 (WiFi), UDP 30303 (discovery). Ctrl-C to stop.");
                stop.Wait();
            }
            finally
            {
                hub.Dispose();
                finished.Set();
            }
        }
    }
}
