namespace Jalrobex.FocusLynx
{
    /// <summary>
    /// Represents the Focuser# to be accessed.
    /// </summary>
    public enum Focusers
    {
        /// <summary>
        /// Focuser1
        /// </summary>
        Focuser1 = 0,
        /// <summary>
        /// Focuser2
        /// </summary>
        Focuser2 = 1,
    }
}
