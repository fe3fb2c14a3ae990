/*
 * Turns the focuser's status report, a list of lines split at " = " by DataParser, into readings
 * of temperature, position and motion and accessory flags. A temperature that is missing or
 * unreadable is stored as -274 rather than stopping the parse. Position values have no such
 * fallback. Most flags count as true when their value contains '1'. DataRevievedTime is set last,
 * so it records when parsing finished.
 */
using System;
using System.Collections.Generic;

namespace TorriTor
{
    internal class FocuserStatus
    {
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Blank 
        /// </summary>
        internal FocuserStatus()
        {

        }

        /// <summary>
        /// Builds the focuser status message from data sent by the focuser
        /// </summary>
        /// <param name="data">List of strings sent by the focuser</param>
        internal FocuserStatus(List<string> data)
        {
            DataParser dataParser = new DataParser(data, " = ");
            string temp = "";

            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NegativeSign = "-";
            provider.PositiveSign = "+";
            provider.NumberDecimalSeparator = ".";
            provider.NumberGroupSeparator = ",";

            // "NP" in the temperature value is stored as -274, below absolute zero, so it can
            // never be mistaken for a real reading. The probe flag is still read from the report
            // in this case.
            temp = dataParser.GetDataFromKey("Temp(C) ");
            if (temp.Contains("NP"))
            {
                CurrentTempC = -274;
                TempProbeAttached = dataParser.GetDataFromKey("TmpProbe") == "1";
            }
            else
            {
                try
                {
                    // A temperature that cannot be parsed also gives -274, and the probe is then
                    // treated as not attached. The probe flag is not read in this case.
                    CurrentTempC = double.Parse(temp, provider);
                    TempProbeAttached = dataParser.GetDataFromKey("TmpProbe") == "1";
                }
                catch
                {
                    CurrentTempC = -274;
                    TempProbeAttached = false;
                }
            }

            // Unlike the temperature, positions are parsed without a fallback, so an empty or
            // non-numeric value makes int.Parse throw out of the constructor.
            CurrentPosSteps = int.Parse(dataParser.GetDataFromKey("Curr Pos"), provider);
            TargetPosSteps = int.Parse(dataParser.GetDataFromKey("Targ Pos"), provider);
            // Each flag is true when its value contains the character '1', so "1" and "10" both
            // count as true.
            IsMoving = dataParser.GetDataFromKey("IsMoving").Contains("1");
            IsHoming = dataParser.GetDataFromKey("IsHoming").Contains("1");
            IsHomed = dataParser.GetDataFromKey("IsHomed ").Contains("1");
            FfDetected = dataParser.GetDataFromKey("FFDetect").Contains("1");
            RemoteInOutAttached = dataParser.GetDataFromKey("RemoteIO").Contains("1");
            HandControlAttached = dataParser.GetDataFromKey("Hnd Ctlr").Contains("1");
            // Any exception while reading "Reverse " leaves ReverseOn false, unlike the flags
            // above, where an exception would stop the parse.
            try
            {
                ReverseOn = dataParser.GetDataFromKey("Reverse ").Contains("1");
            }
            catch
            {
                ReverseOn = false;
            }

            DataRevievedTime = DateTime.Now;

        }

        /// <summary>
        /// Holds -274 when the report gave "NP" or a temperature that could not be parsed.
        /// </summary>
        internal double CurrentTempC { get; set; }
        internal int CurrentPosSteps { get; set; }
        internal int TargetPosSteps { get; set; }
        internal bool IsMoving { get; set; }
        internal bool IsHoming { get; set; }
        internal bool IsHomed { get; set; }
        internal bool FfDetected { get; set; }
        internal bool TempProbeAttached { get; set; }
        internal bool RemoteInOutAttached { get; set; }
        internal bool HandControlAttached { get; set; }
        internal bool ReverseOn { get; set; }


    }

}
