using System;

namespace FocusLynx.Alpaca.Data
{
    /// <summary>
    /// Tells the navigation menu to redraw when hubs or focuser nicknames change.
    /// </summary>
    public class MenuRefreshService
    {
        public event Action RefreshRequested;

        public void Changed()
        {
            RefreshRequested?.Invoke();
        }
    }
}
