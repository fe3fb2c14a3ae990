/*
 * Listens for Alpaca discovery datagrams on UDP port 32227, using IPv4 broadcast and IPv6
 * multicast, and answers matching requests with a small JSON body that carries the port given to
 * the constructor. The constructor picks the protocols, and each listening UdpClient starts with
 * BeginReceive. ReceiveCallback re-arms itself in its finally block, so a client keeps listening
 * after every datagram, including failed ones. Whether a request is answered depends on
 * ServerSettings flags and on whether the sender is loopback, one of this machine's own addresses,
 * or anything else.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.NetworkInformation;
using Serilog;
using System;

namespace FocusLynx.Alpaca.Discovery;
 
public class Server
{
    /// <summary>
    /// Alpaca HTTP port reported in every discovery reply; set once in the constructor and only
    /// read afterwards by the callbacks.
    /// </summary>
    readonly int port;

    /// <summary>
    /// Throws ArgumentException when both flags are false; otherwise receiving has already begun on
    /// the chosen protocols before the constructor returns.
    /// </summary>
    public Server(int AlpacaPort, bool IPv4 = true, bool IPv6 = true)
    {
        port = AlpacaPort;

        if ((IPv4 == false) && (IPv6 == false))
        {
            throw new ArgumentException("You must search on one or more protocol types.");
        }

        if (IPv4)
        {
            InitIPv4();
        }
        if (IPv6)
        {
            InitIPv6();
        }
    }

    private void InitIPv4()
    {
        UdpClient udpClient = new UdpClient();
        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        udpClient.EnableBroadcast = true;
        udpClient.MulticastLoopback = false;
        udpClient.ExclusiveAddressUse = false;
        // Binds to all IPv4 addresses on the discovery port; ExclusiveAddressUse is set to false
        // before Bind, because it has to be set before the socket is bound.
        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 32227));
        udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
    }

    private void InitIPv6()
    {
        // On Windows, one client is made for each IPv6 link-local or loopback address on every
        // interface that is up and supports IPv6 and multicast, and it joins the group on that
        // interface's IPv6 index; on other platforms a single client is bound to IPv6Any with
        // index 0.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var NICs = NetworkInterface.GetAllNetworkInterfaces();
            var clients = new List<UdpClient>();
            foreach (NetworkInterface ni in NICs)
            {
                if ((ni.OperationalStatus == OperationalStatus.Up) && (ni.Supports(NetworkInterfaceComponent.IPv6)) && (ni.SupportsMulticast))
                {
                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    if (ipProps == null)
                        continue;

                    var addresses = ipProps.UnicastAddresses;
                    if (addresses.Count == 0)
                        continue;

                    foreach (UnicastIPAddressInformation ip in addresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (ip.Address.IsIPv6LinkLocal == true || ip.Address.Equals(IPAddress.IPv6Loopback))
                            {
                                clients.Add(NewClient(ip.Address, ipProps.GetIPv6Properties().Index));
                            }
                        }
                    }
                }
            }
        }
        else
        {
            NewClient(IPAddress.IPv6Any, 0);
        }
    }

    /// <summary>
    /// Binds an IPv6 client to host on the discovery port, joins the fixed multicast group on the
    /// given interface index, and starts receiving; the client is its own callback state.
    /// </summary>
    UdpClient NewClient(IPAddress host, int index)
    {
        UdpClient udpClient = new UdpClient(AddressFamily.InterNetworkV6);
        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        udpClient.ExclusiveAddressUse = false;
        udpClient.Client.Bind(new IPEndPoint(host, 32227));
        udpClient.JoinMulticastGroup(index, IPAddress.Parse("ff12::00a1:9aca"));
        udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
        return udpClient;
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        UdpClient? udpClient = null;

        try
        {
            // The state is the client that armed this receive, so the reply and the next receive
            // both use the same socket.
            udpClient = (UdpClient)ar.AsyncState;

            // When discovery is off, nothing is read or sent, but the finally block still re-arms
            // the receive.
            if (ServerSettings.Default.AllowDiscovery == true)
            {
                // EndReceive replaces this value with the sender's address and port, and that is
                // where the reply goes.
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 32227);
                var receiveBytes = udpClient.EndReceive(ar, ref remoteEndPoint);
                string receiveString = Encoding.ASCII.GetString(receiveBytes);
                // This is a substring match, so a datagram containing the token anywhere
                // qualifies.
                if (receiveString.Contains("alpacadiscovery1"))
                {
                    bool fRespond = false;

                    //Identify LocalHost
                    if (IPAddress.IsLoopback(remoteEndPoint.Address))
                    {
                        //Local Host (127.0.0.0) or (::1), well known address for the computer itself ALWAYS responds
                        fRespond = true;
                    }
                    else
                    {
                        //If here, remotendpoint for request is not the local loopback, is it the address of another number on the same network
                        if (IsLocalIpAddress(remoteEndPoint.Address.ToString()))
                        {
                            //Remote request from same network, must check for LocalOnly TRUE, or OK to respond to everyone else on local network
                            if (ServerSettings.Default.LocalRespondOnlyToLocalHost == false)
                            {
                                fRespond = true;
                            }
                        }
                        else
                        {
                            //Remote request not from local network at all
                            if (ServerSettings.Default.AllowRemoteAccess == true)
                            {
                                //Global listening is enabled
                                fRespond = true;
                            }
                        }
                    }

                    // For example, with port 11111 the reply bytes are {"AlpacaPort": 11111}, sent
                    // unicast back to the requester.
                    if (fRespond == true)
                    {
                        Log.Information($"Received a discovery packet from {remoteEndPoint.Address} at {DateTime.Now}");

                        //Respond
                        var reply = Encoding.ASCII.GetBytes(@"{""AlpacaPort"": " + port + "}");
                        udpClient.Send(reply, reply.Length, remoteEndPoint);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so that the finally block can keep the listener
            // alive.
            Log.Error(e.Message);
        }
        finally
        {
            try
            {
                // This runs on every path, even after errors or when discovery is off; if it
                // throws, the error is only logged and this client stops receiving.
                udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }
    }



    /// <summary>
    /// Resolves host (an address literal in this code) and this machine's host name, and returns
    /// true if any resolved address is loopback or equals one of the machine's own addresses; any
    /// exception yields false.
    /// </summary>
    internal static bool IsLocalIpAddress(string host)
    {
        try
        {
            IPAddress[] hostIPs = Dns.GetHostAddresses(host);
            IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());


            foreach (IPAddress hostIP in hostIPs)
            {
                // is localhost
                if (IPAddress.IsLoopback(hostIP))
                    return true;

                // is local address
                foreach (IPAddress localIP in localIPs)
                {
                    if (hostIP.Equals(localIP))
                        return true;
                }
            }
        }
        catch { }
        return false;
    }

}
