/*
 * Models a connection target as one of three address kinds: a domain name, an IPv4 address packed
 * into a uint, or raw IPv6 bytes. HostPort and the SOCKS code pick between them by runtime type
 * tests.
 */
using System;
using System.Net;

namespace ProxyUtils
{
    public abstract class HostAddress
    {
        protected HostAddress()
        {
        }
    }

    public class DomainHostAddress : HostAddress
    {
        public string Domain;

        private DomainHostAddress()
        {
        }

        public DomainHostAddress(string domain)
        {
            Domain = domain;
        }

        public override string ToString()
        {
            return Domain;
        }
    }

    public class Ip4HostAddress : HostAddress
    {
        public uint IP4;

        public Ip4HostAddress()
        {
        }

        public Ip4HostAddress(uint ip4)
            : base()
        {
            IP4 = ip4;
        }

        public Ip4HostAddress(IPAddress addr)
            : base()
        {
            byte[] ar = addr.GetAddressBytes();
            IP4 = (UInt32)(ar[0] | ar[1] << 8 | ar[2] << 16 | ar[3] << 24);
        }

        public IPAddress ToIPAddress()
        {
            return new IPAddress(IP4);
        }

        public override string ToString()
        {
            return ToIPAddress().ToString();
        }
    }

    public class Ip6HostAddress : HostAddress
    {
        public byte[] IP6;

        public Ip6HostAddress()
        {

        }

        public Ip6HostAddress(byte[] ip6)
        {
            // Cloned so that later changes to the caller's array do not alter this address.
            IP6 = (byte[])ip6.Clone();
        }

        public override string ToString()
        {
            Utils.Ut.Throw();
            return "";
        }
    }
}
