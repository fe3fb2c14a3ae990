/*
 * Finds devices on the local IPv4 networks by UDP broadcast. Construction opens one shared socket
 * on a free port, starts an endless receive loop, and broadcasts a fixed text to port 30303 on
 * every subnet it can reach. Each reply that is not that text is recorded once in CachedDevices
 * and handed to the optional callback. Search clears the cache and broadcasts again on the same
 * socket, so a constructor must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Jalrobex.FocusLynx
{
    public class NetworkDiscovery
    {
        /// <summary>
        /// Static, so it is shared by every instance and by Search; it is cleared at the start of
        /// each search. Receive callbacks run on pool threads, so every access locks the list.
        /// </summary>
        public static List<DiscoveredDevice> CachedDevices { get; } = new List<DiscoveredDevice>();

        // Good practice says to use one instance of UdpClient and cache it
        // https://docs.microsoft.com/en-us/dotnet/api/system.net.sockets.udpclient.beginreceive?view=net-5.0

        private const string DiscoveryMessage = "Discovery: Who is out there?";

        /// <summary>
        /// Every broadcast goes to this UDP port on each subnet.
        /// </summary>
        private const int DiscoveryPort = 30303;

        /// <summary>
        /// May be null: the parameterless constructor leaves it unset, and replies are then only
        /// cached.
        /// </summary>
        private readonly Action<DiscoveredDevice> callbackFunction;
        /// <summary>
        /// Static, so constructing a second NetworkDiscovery closes and replaces the socket that
        /// earlier instances and Search send on.
        /// </summary>
        private static UdpClient cachedClient;


        public NetworkDiscovery(Action<DiscoveredDevice> callback)
        {
            this.callbackFunction = callback;
            cachedClient?.Close();
            cachedClient = new UdpClient()
            {
                EnableBroadcast = true,
                MulticastLoopback = false
            };
            // Port 0 lets the OS pick a free local port. Devices reply to the port the broadcast
            // came from, so replies arrive on this socket.
            cachedClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            cachedClient.BeginReceive(ReceiveCallback, cachedClient);
            SendDiscoveryMessage(Encoding.ASCII.GetBytes(DiscoveryMessage));

        }

        public NetworkDiscovery()
        {
            cachedClient?.Close();
            cachedClient = new UdpClient();
            IPEndPoint anyLocalIpAndRandomPort = new IPEndPoint(IPAddress.Any, 0);
            cachedClient.EnableBroadcast = true;
            cachedClient.MulticastLoopback = false; 
            cachedClient.Client.Bind(anyLocalIpAndRandomPort);
            cachedClient.BeginReceive(ReceiveCallback, cachedClient);
            SendDiscoveryMessage(Encoding.ASCII.GetBytes(DiscoveryMessage));

        }

        /// <summary>
        /// Sends one broadcast per IPv4 address on each interface that is up. An error on one
        /// address or interface is skipped so the rest are still tried.
        /// </summary>
        private static void SendDiscoveryMessage(byte[] message)
        {
            foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (netInterface.OperationalStatus is not OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (!netInterface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        continue;
                    }

                    var ipProperties = netInterface.GetIPProperties();
                    if (ipProperties == null)
                    {
                        continue;
                    }

                    var addresses = ipProperties.UnicastAddresses;
                    if (addresses.Count > 0)
                    {
                        foreach (var address in addresses)
                        {
                            try
                            {
                                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                                {
                                    continue;
                                }
                                // An address with no reported mask is treated as 255.0.0.0.
                                IPAddress broadcast = GetBroadcastAddress(address.Address, address.IPv4Mask ?? IPAddress.Parse("255.0.0.0"));

                                // Uses the static socket, so a constructor must have run first.
                                cachedClient.Send(message, message.Length, new IPEndPoint(broadcast, DiscoveryPort));
                            }
                            catch
                            {
                                // Ignore the exception and continue to the next address
                            }
                        }
                    }
                }
                catch
                {
                    //// Ignore the exception and continue to the next network interface
                }
            }
        }

        private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// ipEndPoint is overwritten by EndReceive with the sender's address.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient thisClient = (UdpClient)ar.AsyncState;
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, DiscoveryPort);
                byte[] bytes = thisClient.EndReceive(ar, ref ipEndPoint);
                // The next receive is started before this datagram is parsed, so a bad packet does
                // not stop listening. Once the socket is closed, EndReceive throws into the catch
                // and this loop ends.
                thisClient.BeginReceive(ReceiveCallback, thisClient);

                string message = Encoding.ASCII.GetString(bytes);
                // Skips the discovery text itself, such as an echo of our own broadcast.
                if (!message.Contains(DiscoveryMessage))
                {
                    DiscoveredDevice source = new DiscoveredDevice(ipEndPoint.Address, message);
                    lock (CachedDevices)
                    {
                        if (!NetworkDiscovery.CachedDevices.Contains(source))
                        {
                            NetworkDiscovery.CachedDevices.Add(source);
                        }
                    }
                    // The callback gets a new DiscoveredDevice, not the object held in the cache.
                    callbackFunction?.Invoke(new DiscoveredDevice(ipEndPoint.Address, message));
                }
            }
            catch
            {
                //Ignore malformed UDP packets
            }
        }

        /// <summary>
        /// Replies arrive through the receive loop a constructor started; this method only clears
        /// and resends.
        /// </summary>
        public static void Search()
        {
            lock (CachedDevices) CachedDevices.Clear();
            SendDiscoveryMessage(Encoding.ASCII.GetBytes(DiscoveryMessage));
        }

        public void ClearCache()
        {
            lock (CachedDevices) CachedDevices.Clear();
        }

    }
}
