// Stand-in for the ASCOM Alpaca library's response classes, which no package registry here serves.
// Only the classes and members that this program builds are here; property names are the Alpaca JSON names.
using System.Collections.Generic;

namespace ASCOM.Common.Alpaca
{
    public abstract class Response
    {
        /// <summary>
        /// Unlike the library's response classes, which also have parameterless constructors, every
        /// response in this stub must be built with both transaction IDs given.
        /// </summary>
        protected Response(uint clientTransactionID, uint serverTransactionID)
        {
            ClientTransactionID = clientTransactionID;
            ServerTransactionID = serverTransactionID;
        }

        public uint ClientTransactionID { get; set; }
        public uint ServerTransactionID { get; set; }
        /// <summary>
        /// ErrorNumber is a plain int in this stub, while in the library it has the AlpacaErrors
        /// enum type, so code written against this stub may need a cast to compile against the
        /// library.
        /// </summary>
        public int ErrorNumber { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// The answer to a property read: its value.
    /// </summary>
    public abstract class ValueResponse<T> : Response
    {
        protected ValueResponse(uint clientTransactionID, uint serverTransactionID, T value) : base(clientTransactionID, serverTransactionID)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public class IntListResponse : ValueResponse<IList<int>>
    {
        public IntListResponse(uint clientTransactionID, uint serverTransactionID, IList<int> value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class AlpacaDescription
    {
        public AlpacaDescription(string serverName, string manufacturer, string manufacturerVersion, string location)
        {
            ServerName = serverName;
            Manufacturer = manufacturer;
            ManufacturerVersion = manufacturerVersion;
            Location = location;
        }

        public string ServerName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerVersion { get; set; }
        public string Location { get; set; }
    }

    public class AlpacaDescriptionResponse : ValueResponse<AlpacaDescription>
    {
        public AlpacaDescriptionResponse(uint clientTransactionID, uint serverTransactionID, AlpacaDescription value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class AlpacaConfiguredDevice
    {
        public AlpacaConfiguredDevice(string deviceName, string deviceType, int deviceNumber, string uniqueID)
        {
            DeviceName = deviceName;
            DeviceType = deviceType;
            DeviceNumber = deviceNumber;
            UniqueID = uniqueID;
        }

        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public int DeviceNumber { get; set; }
        public string UniqueID { get; set; }
    }

    public class AlpacaConfiguredDevicesResponse : ValueResponse<List<AlpacaConfiguredDevice>>
    {
        public AlpacaConfiguredDevicesResponse(uint clientTransactionID, uint serverTransactionID, List<AlpacaConfiguredDevice> value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    /// <summary>
    /// The answer to a method call or a property set: no value.
    /// </summary>
    public class MethodResponse : Response
    {
        public MethodResponse(uint clientTransactionID, uint serverTransactionID) : base(clientTransactionID, serverTransactionID)
        {
        }
    }

    public class BoolResponse : ValueResponse<bool>
    {
        public BoolResponse(uint clientTransactionID, uint serverTransactionID, bool value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class IntResponse : ValueResponse<int>
    {
        public IntResponse(uint clientTransactionID, uint serverTransactionID, int value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class DoubleResponse : ValueResponse<double>
    {
        public DoubleResponse(uint clientTransactionID, uint serverTransactionID, double value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class StringResponse : ValueResponse<string>
    {
        public StringResponse(uint clientTransactionID, uint serverTransactionID, string value) : base(clientTransactionID, serverTransactionID, value) { }
    }

    public class StringListResponse : ValueResponse<IList<string>>
    {
        public StringListResponse(uint clientTransactionID, uint serverTransactionID, IList<string> value) : base(clientTransactionID, serverTransactionID, value) { }
    }
}
