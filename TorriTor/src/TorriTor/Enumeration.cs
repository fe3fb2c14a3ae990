/*
 * Declares TorriTor's shared enumerations. FocuserNumber starts at 1, while Focusers and
 * FocuserNumbers start at 0, so a cast between them shifts the value by one.
 */
namespace TorriTor
{
    public enum FocuserNumber
    {
        /// <summary>
        /// Focuser #1
        /// </summary>
        ONE = 1,

        /// <summary>
        /// Focuser #2
        /// </summary>
        TWO = 2
    }

    public enum MadeBy
    {
        None = 0,
        Jalrobex = 1,
        Starlight = 2,
        HubOnly = 3,
        Radian = 4
    }

    internal enum NetworkLoadStates
    {
        Scanning = 0,
        Started = 1,
        ScanLocked = 2,
        LoadNext = 3,
        Finished = 4
    }

    public enum Mode
    {
        HiSpeed = 0,
        HiTorque = 1,
        None = 2
    }

    public enum SecurityModes
    {
        /// <summary>
        /// The char literals make each value its character code: Open is 65, and a cast to char
        /// gives back 'A'.
        /// </summary>
        Open = 'A',
        WPA2 = 'B',
        WPA2Key = 'C',
        WEP40 = 'D',
        WEP104 = 'E'
    }
}
