/*
 * Turns the focuser's configuration report, a list of text lines, into typed settings, using a
 * DataParser that splits each line at " = ". The parameterless constructor leaves every setting at
 * its default. The list constructor reads each key and parses numbers with a fixed format, so
 * results do not depend on the PC's regional settings. A blank device type is replaced by the "no
 * device" designator that FocuserProfiles recognises.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTor
{
    /// <summary>
    /// Defines config item specific to the focuser
    /// </summary>
    internal class FocuserConfig
    {
        internal string Nickname { get; set; } = "Unknown";
        internal string DeviceType { get; set; } = "OA";
        internal char TempCompMode { get; set; } = 'A';
        internal bool HomeAtStart { get; set; } = true;
        /// <summary>
        /// Set when the object is created; the parsing constructor sets it again once all fields
        /// have been read.
        /// </summary>
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;


        /// <summary>
        /// Blank class
        /// </summary>
        internal FocuserConfig()
        {
        }


        /// <summary>
        /// Builds a focuser config class from the command message sent by the device.
        /// </summary>
        /// <param name="data">List of strings sent from the device</param>
        internal FocuserConfig(List<string> data)
        {
            // Every key below is eight characters long, with trailing spaces where needed (for
            // example "Max Pos "), so each key must be kept exactly as written.
            DataParser dataParser = new DataParser(data, " = ");
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo()
            {
                NegativeSign = "-",
                PositiveSign = "+",
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ",",
            };

            Nickname = dataParser.GetDataFromKey("Nickname");
            // int.Parse throws if the value is empty or not a number, so a report without this key
            // makes the whole constructor fail.
            MaxPosition = int.Parse(dataParser.GetDataFromKey("Max Pos "), provider);
            DeviceType = dataParser.GetDataFromKey("Dev Typ ");
            // An empty type becomes "ZZ", the "No Device" entry in FocuserProfiles, whose step
            // size is 0.
            if (DeviceType == string.Empty)
            {
                DeviceType = FocuserProfiles.NoDeviceType;
            }
            TempCompEnabled = dataParser.GetDataFromKey("TComp ON") == "1";
            TempCompA = int.Parse(dataParser.GetDataFromKey("TempCo A"), provider);
            TempCompB = int.Parse(dataParser.GetDataFromKey("TempCo B"), provider);
            TempCompC = int.Parse(dataParser.GetDataFromKey("TempCo C"), provider);
            TempCompD = int.Parse(dataParser.GetDataFromKey("TempCo D"), provider);
            TempCompE = int.Parse(dataParser.GetDataFromKey("TempCo E"), provider);
            string tempCompMode = dataParser.GetDataFromKey("TC Mode ");
            // Only the first character of the mode is kept, so "B" gives 'B'. An empty value falls
            // back to 'A', the same as the property's default.
            if (tempCompMode == string.Empty)
            {
                TempCompMode = 'A';
            }
            else
            {
                TempCompMode = tempCompMode[0];
            }
            BacklashCompEnabled = dataParser.GetDataFromKey("BLC En  ") == "1";
            // uint.Parse throws on a negative value as well as on one that is not a number.
            BacklashCompSteps = uint.Parse(dataParser.GetDataFromKey("BLC Stps"), provider);
            LedBrightness = int.Parse(dataParser.GetDataFromKey("LED Brt "), provider);
            TempCompAtStart = dataParser.GetDataFromKey("TC@Start") == "1";
            // Some reports have no "HOnStart" key. When it is missing, CanHomeAtStart records that
            // homing at start is not available, and HomeAtStart is forced to false.
            if (dataParser.ContainsKey("HOnStart"))
            {
                CanHomeAtStart = true;
                // Any value that contains the character '1' counts as enabled. The null-coalescing
                // operator gives false if the lookup returns null.
                HomeAtStart = dataParser.GetDataFromKey("HOnStart")?.Contains("1") ?? false;
            }
            else
            {
                CanHomeAtStart = false;
                HomeAtStart = false;
            }
            DataRevievedTime = DateTime.Now;
        }


        internal bool TempCompEnabled { get; set; }
        internal int TempCompA { get; set; }
        internal int TempCompB { get; set; }
        internal int TempCompC { get; set; }
        internal int TempCompD { get; set; }
        internal int TempCompE { get; set; }
        internal bool BacklashCompEnabled { get; set; }
        internal uint BacklashCompSteps { get; set; }
        internal int LedBrightness { get; set; }
        internal bool TempCompAtStart { get; set; }
        internal int MaxPosition { get; set; }
        internal bool CanHomeAtStart { get; set; }

    }
}
