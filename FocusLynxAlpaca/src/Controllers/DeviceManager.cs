/*
 * Keeps replaceable static delegates for getting a focuser from an integer, reporting a location
 * string, and deciding whether disconnects and disposal are prevented. The static constructor sets
 * the defaults, and the public setters can swap any of them later.
 */
using Jalrobex.FocuserManager;
using Jalrobex.Interfaces;
using System;
using System.Collections.Generic;

namespace FocusLynx.Alpaca.Controllers
{
    public class DeviceManager
    {
        internal static Func<IList<IFocuserV3>> GetFocusers;
        internal static Func<int, IFocuser> GetFocuser;
        internal static Func<string> GetLocation;
        internal static Func<bool> PreventDisconnects;
        internal static Func<bool> PreventDispose;

        static DeviceManager()
        {
            GetFocuser = DeviceInstanceManager.GetFocuser;
            GetLocation = () => "Computer Server";
            PreventDisconnects = () => false;
            PreventDispose = () => false;
        }

        /// <summary>
        /// The delegate is stored rather than called, so the location text is worked out again each
        /// time GetLocation is invoked.
        /// </summary>
        public static void SetLocation(Func<string> getLocation)
        {
            GetLocation = getLocation;
        }

        public static void SetPreventDisconnects(Func<bool> preventDisconnects)
        {
            PreventDisconnects = preventDisconnects;
        }

        public static void SetPreventDispose(Func<bool> preventDispose)
        {
            PreventDispose = preventDispose;
        }
    }
}
