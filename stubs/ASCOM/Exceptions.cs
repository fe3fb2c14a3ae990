// Stand-in for the ASCOM Alpaca library's exceptions, which no package registry here serves.
// Each carries the Alpaca error number that a client receives.
using System;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message, int number = 0x500) : base(message)
        {
            Number = number;
        }

        /// <summary>
        /// The Alpaca ErrorNumber.
        /// </summary>
        public int Number { get; }
    }

    public class NotImplementedException : DriverException
    {
        public NotImplementedException(string member) : base(member + " is not implemented in this driver.", 0x400) { }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message, 0x401) { }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message, 0x407) { }
    }
}
