namespace Jalrobex.FocuserManager
{
    /// <summary>
    /// Provides and enumeration of the available focuser numbers.
    /// This value is generally passed in method calls to the 
    /// foucserInterface
    /// </summary>
    public enum FocuserNumbers
    {
        /// <summary>
        /// The devce with Focuser#1
        /// </summary>
        Focuser1 = 0,

        /// <summary>
        /// The device with Focuser#2
        /// </summary>
        Focuser2 = 1
    }
}
