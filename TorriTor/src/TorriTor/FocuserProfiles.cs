/*
 * Holds a fixed list of every motor designator the controller can report, each with its step size,
 * descriptions, maker and drive mode. It also holds a shorter list of choices a user can pick
 * from, each grouping one or two of those types. The static constructor creates FocuserTypes and
 * then calls InitLists to fill both lists. Focusers is set up by its property initializer, which
 * runs before the static constructor body. GetStepSizeForType looks up a reported designator, such
 * as the one FocuserConfig stores, in FocuserTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTor
{
    /// <summary>
    /// Defines the focuser type to support all the accessories offered by Jalrobex.
    /// </summary>
    public static class FocuserProfiles
    {
        /// <summary>
        /// The designator FocuserConfig uses when a device reports a blank type. It matches the "No
        /// Device" entry, whose step size is 0.
        /// </summary>
        internal const string NoDeviceType = "ZZ";

        /// <summary>
        /// List of focusers based on the info from FW
        /// </summary>
        public static List<SelectableFocuser> Focusers { get; internal set; } = new List<SelectableFocuser>();


        /// <summary>
        /// FocuserTypes has no setter, so it can only be assigned here. It must exist before
        /// InitLists runs, because InitLists calls Clear on it first.
        /// </summary>
        static FocuserProfiles()
        {
            FocuserTypes = new List<FocuserType>();
            InitLists();
        }


        /// <summary>
        /// Both lists are cleared before they are filled, so calling this again rebuilds them
        /// instead of adding duplicate entries.
        /// </summary>
        internal static void InitLists()
        {
            FocuserTypes.Clear();
            Focusers.Clear();
            // These are preset on the controller.
            // AAvv 
            // AA - Dev Type designator
            // vv - Version
            // Version 0 is permanent and cannot be changed as this is the version number before the device register is setup.
            // Step Size - for temp comp offsets to UN/um
            // Jalrobex Devices
            FocuserType deviceNone = new FocuserType(NoDeviceType, "No Device", 0, "No Device", MadeBy.None, Mode.None);
            FocuserTypes.Add(deviceNone);
            FocuserType deviceOALynx = new FocuserType("OA", "TCF-Lynx 2\"", 2.159, "Jalrobex TCF-Lynx 2\"", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceOALynx);
            FocuserType deviceOBLynx = new FocuserType("OB", "TCF-Lynx 3\"", 2.454656, "Jalrobex TCF-Lynx 3\"", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceOBLynx);
            FocuserType deviceOCLynx = new FocuserType("OC", "TCF-Lynx LT", 2.454656, "Jalrobex TCF-Lynx Long Travel", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceOCLynx);
            FocuserType deviceODLynx = new FocuserType("OD", "Fast Focus", 0.1984375, "Jalrobex Fast Focus (SMFS)", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceODLynx);
            // OI is created before OJ but added after it, so the Hi-Torque type comes first in
            // FocuserTypes. Lookups by designator are not affected, because each designator
            // appears only once.
            FocuserType deviceOILynx = new FocuserType("OI", "TCF-LEO Hi-Speed", 0.079375, "Jalrobex low profile LEO focuser in Hi-Speed mode", MadeBy.Jalrobex, Mode.HiSpeed);
            FocuserType deviceOJLynx = new FocuserType("OJ", "TCF-LEO Hi-Torque", 0.079375, "Jalrobex low profile LEO focuser in Hi-Torque mode", MadeBy.Jalrobex, Mode.HiTorque);
            FocuserTypes.Add(deviceOJLynx);
            FocuserTypes.Add(deviceOILynx);
            FocuserType deviceOKLynx = new FocuserType("OK", "Sagitta OAG", 1.06, "Jalrobex Sagitta OAG and Focuser", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceOKLynx);
            FocuserType deviceOLLynx = new FocuserType("OL", "Sagitta 2 OAG", 0.53, "Jalrobex Sagitta 2 OAG and Focuser", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceOLLynx);
            FocuserType deviceFA = new FocuserType("FA", "QuickSync Hi-Torque", 1.06985, "Jalrobex QuickSync FT motor in High Torque mode", MadeBy.Jalrobex, Mode.HiTorque);
            FocuserType deviceFB = new FocuserType("FB", "QuickSync Hi-Speed", 1.06985, "Jalrobex QuickSync FT motor in High Speed mode", MadeBy.Jalrobex, Mode.HiSpeed);
            FocuserTypes.Add(deviceFA);
            FocuserTypes.Add(deviceFB);
            FocuserType deviceFC = new FocuserType("FC", "StellarVue Focuser", 1.138, "Jalrobex DirectSync motor for StellarVue Focuser", MadeBy.Jalrobex, Mode.None);
            FocuserTypes.Add(deviceFC);
            FocuserType deviceFD = new FocuserType("FD", "DirectSync Hi-Torque", 1, "Jalrobex DirectSync motor in High Torque mode", MadeBy.Jalrobex, Mode.HiTorque);
            FocuserType deviceFF = new FocuserType("FF", "DirectSync Hi-Speed", 1, "Jalrobex DirectSync motor in High Speed mode", MadeBy.Jalrobex, Mode.HiSpeed);
            FocuserTypes.Add(deviceFD);
            FocuserTypes.Add(deviceFF);
            // Starlight Devices
            FocuserType deviceSO = new FocuserType("SO", "Microtouch MSM Hi-Speed", 3.5052, "Starlight Instruments MicroTouch MSM unipolar motor in High Speed mode", MadeBy.Starlight, Mode.HiSpeed);
            FocuserType deviceSP = new FocuserType("SP", "Microtouch MSM Hi-Torque", 3.5052, "Starlight Instruments MicroTouch MSM unipolar motor in High Torque mode", MadeBy.Starlight, Mode.HiTorque);
            FocuserTypes.Add(deviceSP);
            FocuserTypes.Add(deviceSO);
            // SQ, like OC, FC, FE and TA, is in FocuserTypes for step-size lookup but is not part
            // of any selectable entry in Focusers.
            FocuserType deviceSQ = new FocuserType("SQ", "FeatherTouch Micro for SCT", 0.24, "Starlight Instruments FeatherTouch Micro for SCT with MicroTouch unipolar motor", MadeBy.Starlight, Mode.None);
            FocuserTypes.Add(deviceSQ);
            FocuserType deviceFE = new FocuserType("FE", "FocusBoss II PDMS", 1.06985, "Starlight Instruments Posi-Drive Motor System", MadeBy.Starlight, Mode.None);
            FocuserTypes.Add(deviceFE);
            // Radian Telescopes Devices
            FocuserType deviceRA = new FocuserType("RA", "Unipolar Focuser Motor", 10, "Unipolar motor (RoboFocus), requires converter.", MadeBy.HubOnly, Mode.None);
            FocuserType deviceRS = new FocuserType("RS", "Radian Hi-Speed", 1.3, "Radian Telescopes Focuser in High Speed mode", MadeBy.Radian, Mode.HiSpeed);
            FocuserType deviceRT = new FocuserType("RT", "Radian Hi-Torque", 1.3, "Radian Telescopes Focuser in High Torque mode", MadeBy.Radian, Mode.HiTorque);
            FocuserTypes.Add(deviceRS);
            FocuserTypes.Add(deviceRT);
            FocuserTypes.Add(deviceRA);
            // Televue
            FocuserType televue = new FocuserType("TA", "Televue Focuser", 1.2000156, "Televue Focuser with TVR retrofit and Micro-Touch unipolar motor", MadeBy.HubOnly, Mode.None);
            FocuserTypes.Add(televue);
            //----------------------------------------------------------------------
            Focusers.Add(new SelectableFocuser(deviceNone.LongDescription, deviceNone, new List<FocuserType>() { deviceNone }, "No motor configuration, the controller will not allow this device to move."));
            // FD and FF share a step size of 1, so switching between these two modes does not
            // change the value returned by GetStepSizeForType.
            Focusers.Add(new SelectableFocuser("DirectSync / Posi-Drive motor.", deviceFD, new List<FocuserType>() { deviceFD, deviceFF }, "Works with Jalrobex DirectSync and Starlight PDMS motors."));
            Focusers.Add(new SelectableFocuser("QuickSync / HSM motor.", deviceFA, new List<FocuserType>() { deviceFA, deviceFB }, "Works with Jalrobex QuickSync and Starlight motors."));
            Focusers.Add(new SelectableFocuser("Fast Focus for C11 / C14", deviceODLynx, new List<FocuserType>() { deviceODLynx }, ""));
            Focusers.Add(new SelectableFocuser("TCF-Leo low profile focuser.", deviceOJLynx, new List<FocuserType>() { deviceOJLynx, deviceOILynx }, ""));
            Focusers.Add(new SelectableFocuser("Sagitta OAG focuser motor", deviceOKLynx, new List<FocuserType>() { deviceOKLynx }, ""));
            Focusers.Add(new SelectableFocuser("Sagitta 2 OAG focuser motor", deviceOLLynx, new List<FocuserType>() { deviceOLLynx }, ""));
            Focusers.Add(new SelectableFocuser(deviceOALynx.Description, deviceOALynx, new List<FocuserType>() { deviceOALynx }, ""));
            Focusers.Add(new SelectableFocuser(deviceOBLynx.Description, deviceOBLynx, new List<FocuserType>() { deviceOBLynx }, ""));
            Focusers.Add(new SelectableFocuser("FeatherTouch Microtouch MSM", deviceSP, new List<FocuserType>() { deviceSP, deviceSO }, ""));
            Focusers.Add(new SelectableFocuser(deviceRA.LongDescription, deviceRA, new List<FocuserType>() { deviceRA }, ""));
            Focusers.Add(new SelectableFocuser("Radian Telescopes Focuser", deviceRT, new List<FocuserType>() { deviceRT, deviceRS }, ""));
        }

        /// <summary>
        /// A list of all the available focusers
        /// </summary>
        public static List<FocuserType> FocuserTypes { get; }


        /// <summary>
        /// Gets the step size for a given type of focuser
        /// </summary>
        /// <param name="type">Focuser type</param>
        /// <returns>Step size in microns</returns>
        public static double GetStepSizeForType(string type)
        {
            // This is a linear scan that returns the first matching designator; for example, "OA"
            // gives 2.159. An unknown or null designator returns 0, the same value as the "ZZ"
            // entry, so callers cannot tell "no device" apart from "not listed".
            foreach (FocuserType device in FocuserTypes)
            {
                if (device.Designator == type)
                {
                    return device.StepSize;
                }
            }
            return 0;
        }
    }
}
