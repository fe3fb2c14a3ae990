namespace Jalrobex.Interfaces
{
    /// <summary>
    /// A serial port: the label shown to the user and the port name to open.
    /// </summary>
    public class PortData
    {
        public PortData(string name, string port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; }
        public string Port { get; }
    }
}
