/*
 * Pairs a HostAddress with a port and converts in both directions: from a socket EndPoint into the
 * address classes, and back to an IPEndPoint. Domain names are resolved through DNS when the
 * IPEndPoint is requested.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ProxyUtils
{
    public class HostPort
    {
        public HostAddress HostAddress;
        public UInt16 Port;

        public HostPort()
        {
        }

        public HostPort(EndPoint ep)
            : base()
        {
            // Only IPEndPoint is supported; any other EndPoint type makes this cast throw.
            IPEndPoint ip = (IPEndPoint)ep;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                HostAddress = new Ip6HostAddress(ip.Address.GetAddressBytes());
            else
                HostAddress = new Ip4HostAddress(ip.Address);
            Port = (UInt16)ip.Port;
        }

        public override string ToString()
        {
            if (HostAddress is Ip6HostAddress)
                return HostAddress + "." + Convert.ToString(Port);

            return HostAddress + ":" + Convert.ToString(Port);
        }

        public IPEndPoint GetEndPoint()
        {
            IPAddress ip;
            // A domain is resolved on every call and the first address in the DNS answer is used;
            // an empty answer makes the index throw.
            if (HostAddress is DomainHostAddress)
                ip = Dns.GetHostEntry(HostAddress.ToString()).AddressList[0];
            else if (HostAddress is Ip6HostAddress)
                ip = new IPAddress(((Ip6HostAddress)HostAddress).IP6);
            else
                ip = ((Ip4HostAddress)HostAddress).ToIPAddress();

            return new IPEndPoint(ip, Port);
        }
    }
}
