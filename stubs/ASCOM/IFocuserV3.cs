// Stand-in for the ASCOM Alpaca library's focuser interface, which no package registry here serves.
// Only the members that this program calls are here.
using System.Collections.Generic;

namespace ASCOM.Common.DeviceInterfaces
{
    /// <summary>
    /// The Alpaca Focuser interface, version 3.
    /// </summary>
    public interface IFocuserV3
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        IList<string> SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw = false);
        bool CommandBool(string command, bool raw = false);
        string CommandString(string command, bool raw = false);

        bool Absolute { get; }
        bool IsMoving { get; }
        int MaxIncrement { get; }
        int MaxStep { get; }
        int Position { get; }
        double StepSize { get; }
        bool TempComp { get; set; }
        bool TempCompAvailable { get; }
        double Temperature { get; }
        void Halt();
        void Move(int position);
    }
}
