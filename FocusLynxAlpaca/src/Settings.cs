/*
 * Plain settings record whose property initializers supply the values used when no saved file
 * loads or after a reset.
 */
namespace FocusLynx.Alpaca
{
    public class Settings
    {
        public bool RequireAuth { get; set; } = false;
        public bool UpgradeRequired { get; set; } = true;
        public bool AllowRemoteAccess { get; set; } = true;
        /// <summary>
        /// ushort keeps both port values within 0 to 65535.
        /// </summary>
        public ushort Port { get; set; } = 4247;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Location { get; set; } = "FocusLynx Server";
        public bool PreventDisconnects { get; set; } = true;
        public bool PreventDispose { get; set; } = true;
        public bool AllowDiscovery { get; set; } = true;
        public bool AutoStartBrowser { get; set; } = true;
        public bool LocalRespondOnlyToLocalHost { get; set; } = true;
        public ushort DiscoveryPort { get; set; } = 32227;
    }
}
