/*
 * Compares the running version with one published in an online XML document to report whether a
 * newer release exists. The constructor starts the check on a background task and returns at once.
 * Results arrive later through NewVersionAvailable, LatestVersion, Url and the NewVersionDetected
 * event, and SearchComplete is set once a read succeeds. RefreshVersionInfo repeats the lookup
 * synchronously and throws instead of returning false.
 */
using Serilog;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;



namespace FocusLynx.Alpaca
{
    public class UpdateChecker
    {
        public UpdateChecker(Version CurrentVersion, string ProductName)
        {
            try
            {
                Log.Information("Checking for updates");
                this.CurrentVersion = CurrentVersion;
                this.ProductName = ProductName;
                // The task is not awaited, so exceptions inside it never reach this catch.
                Task t = new Task(() =>
                {
                    CheckForNewerVersion();
                });
                t.Start();
            }
            catch (Exception ex) {
                Log.Error(ex.Message);
            }
        }
        public event EventHandler NewVersionDetected;

        public bool SearchComplete { get; private set; } = false;

        public bool NewVersionAvailable { get; private set; } = false;

        public void RefreshVersionInfo()
        {
            if (!TryToGetLatestVersionFromServer())
            {
                throw new ApplicationException("Unable to read the latest version from the website. You may want to check for updates manually.");
            }

        }
        private string ProductName { get; } = string.Empty;

        private Version CurrentVersion { get; } = new Version(0, 0);

        public string Url { get; private set; } = string.Empty;

        public Version LatestVersion { get; set; } = new Version(0, 0);

        private void CheckForNewerVersion()
        {
            if (TryToGetLatestVersionFromServer())
            {
                // Version.CompareTo ranks an unspecified part below zero. Current 1.5.0 against a
                // published 1.5 therefore does not count as newer, while 1.4.0 against 1.5 does.
                if (CurrentVersion.CompareTo(LatestVersion) < 0)
                {
                    NewVersionAvailable = true;
                    Log.Information($"A newer version " + this.LatestVersion.ToString() + " of this software is available.");
                    // Handlers run on the background task's thread, not the thread that created
                    // the checker.
                    NewVersionDetected?.Invoke(this, new());

                }
                else
                {
                    Log.Information("The current version of this software is the most recent.");
                    NewVersionAvailable = false;
                }
            }
            else
            {
                Log.Information("Unable to read the latest version from the Jalrobex website. You may want to check for updates on the website.");
            }

        }

        private bool TryToGetLatestVersionFromServer()
        {
            try
            {
                XDocument doc = XDocument.Load("https://updates.example/astronomy/software/download/ascom/CurrentAppVersion.xml");
                // Single throws when the product has no version element or more than one, and the
                // catch turns that into false. A value such as 2.1.0 parses, while text like v2
                // makes the Version constructor throw.
                XElement element = doc.Descendants("versionGetter")
                    .Descendants(ProductName)
                    .Descendants().Where((i) => i.Name == "version")
                    .Single();

                XElement urlElement = doc.Descendants("versionGetter")
                    .Descendants(ProductName)
                    .Descendants().Where((i) => i.Name == "url")
                    .Single();

                this.LatestVersion = new Version(element.Value);
                this.Url = urlElement.Value;
                // Set only on a successful read; on failure, LatestVersion and Url keep their
                // previous values.
                this.SearchComplete = true;
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message);
                return false;
            }
        }
    }
}
