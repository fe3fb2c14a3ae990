using TorriTor;

namespace FocusLynx.DataTypes
{
    /// <summary>
    /// Transport used to talk to the hub; implementations raise ConnectionTimeout when replies stop
    /// arriving.
    /// </summary>
    internal interface ICommunicatorAsync
    {
        event ConnectionTimeoutHandler ConnectionTimeout;

        int TimeoutCounter { get; set; }

        void CreateAndConnect();

        bool IsConnected { get; }

        void DisconnectAndNullify();

        void SendCmdString(string s);

        /// <summary>
        /// Sends a command and signals responseEvent once the matching reply arrives.
        /// </summary>
        void SendString(string p, FocuserManualResetEvent responseEvent);

        bool AutoRefreshDeviceInfo { get; set; }

        string[] AvailibleConnectionStrings { get; }

    }

    internal delegate void ConnectionTimeoutHandler();

    /// <summary>
    /// Represents the type of response expected after a command is sent.
    /// </summary>
    internal enum CmdResponseOptions
    {
        /// <summary>
        /// This command should respond with SET.
        /// </summary>
        SET,
        /// <summary>
        /// This command should respond with M.
        /// </summary>
        M,
        /// <summary>
        /// This command should respond with HALTED.
        /// </summary>
        HALTED,
        /// <summary>
        /// This command should respond with H.
        /// </summary>
        H,
        /// <summary>
        /// This command should respond with END.
        /// </summary>
        END
    }
}
