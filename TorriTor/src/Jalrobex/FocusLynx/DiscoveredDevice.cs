/*
 * Records a network device's IP address together with a message, and gives the pair value equality
 * so two records with the same address text and message compare equal.
 */
using System.Net;

namespace Jalrobex.FocusLynx
{
    /// <summary>
    /// Holds selected details from network devices
    /// </summary>
    public class DiscoveredDevice
    {
        public IPAddress Address { get; private set; }
        public string Message { get; private set; }

        public DiscoveredDevice(IPAddress address, string message)
        {
            Address = address;
            Message = message;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            DiscoveredDevice d = (DiscoveredDevice)obj;
            // Addresses compare by their string form, so two distinct IPAddress objects holding
            // the same address match.
            return (Address.ToString() == d.Address.ToString() && Message == d.Message);
        }

        public override int GetHashCode()
        {
            return (Address.GetHashCode() + Message.GetHashCode()).GetHashCode();
        }
    }
}
