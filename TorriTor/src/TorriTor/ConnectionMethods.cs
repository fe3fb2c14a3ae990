/*
 * Enumerates three connection transports: serial, wired Ethernet and WiFi.
 */
namespace TorriTor
{
    public enum ConnectionMethods
    {
        Serial,
        WiredEthernet,
        WiFi
    }
}
