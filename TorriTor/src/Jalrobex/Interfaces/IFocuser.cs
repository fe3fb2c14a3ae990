using System;
using ASCOM.Common.DeviceInterfaces;

namespace Jalrobex.Interfaces
{
    /// <summary>
    /// One focuser of a hub: the Alpaca focuser interface plus what the pages and the management API read.
    /// </summary>
    public interface IFocuser : IFocuserV3
    {
        string Nickname { get; set; }
        Guid InstanceUUID { get; }
        bool IsHomed { get; }
        bool IsHoming { get; }
        bool RemoteInOutAttached { get; }
        bool CanHome { get; }
        void Home();
        void Center();
        void Sync(int position);
    }
}
