using System;
using System.Collections.Generic;

namespace TorriTor
{
    /// <summary>
    /// Defines the temperature compensation levels.
    /// </summary>
    internal class FocuserTempComp
    {

        internal double Stepsize { get; private set; } = 1.0;
        internal DateTime DataRevievedTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Blank class
        /// </summary>
        internal FocuserTempComp()
        {

        }


        /// <summary>
        /// Builds a class from the data message from the device
        /// </summary>
        /// <param name="data"></param>
        internal FocuserTempComp(List<string> data)  // loads the temp comp intervals and step size from the FW
        {
            // Same key format and culture-independent parsing as the config message.
            DataParser dataParser = new DataParser(data, " = ");
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo()
            {
                NegativeSign = "-",
                PositiveSign = "+",
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ",",
            };
            // Any missing or non-numeric interval throws, and no partial object is kept.
            TempIntA = int.Parse(dataParser.GetDataFromKey("TempIn A"), provider);
            TempIntB = int.Parse(dataParser.GetDataFromKey("TempIn B"), provider);
            TempIntC = int.Parse(dataParser.GetDataFromKey("TempIn C"), provider);
            TempIntD = int.Parse(dataParser.GetDataFromKey("TempIn D"), provider);
            TempIntE = int.Parse(dataParser.GetDataFromKey("TempIn E"), provider);
            // The device reports step size in thousandths, so dividing by 1000 gives the same unit
            // as the profile table; e.g. 2159 becomes 2.159.
            Stepsize = double.Parse(dataParser.GetDataFromKey("StepSize"), provider) / 1000.0;
            DataRevievedTime = DateTime.Now;
        }
        internal int TempIntA { get; private set; }
        internal int TempIntB { get; private set; }
        internal int TempIntC { get; private set; }
        internal int TempIntD { get; private set; }
        internal int TempIntE { get; private set; }



    }
}
