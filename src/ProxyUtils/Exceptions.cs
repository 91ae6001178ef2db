/*
 * Defines the exceptions the proxy code throws. ProxyException is the base, and Socks5Exception
 * puts "SOCKS5: " in front of every message. Each parameterless Socks5 subclass fixes the text for
 * one SOCKS5 reply code, and Socks5Proxy.ReadReply throws these when the proxy refuses a request.
 * ConnectException derives straight from Exception, so catching ProxyException does not catch it.
 */
using System;

namespace ProxyUtils
{
    public class ProxyException : Exception
    {
        public ProxyException() : base()
        {

        }

        public ProxyException(string s) : base(s)
        {

        }
    }

    public class Socks5Exception : ProxyException
    {
        /// <summary>
        /// A message "X" becomes "SOCKS5: X", so the subclasses below read as "SOCKS5: Host
        /// Unreachable" and so on.
        /// </summary>
        public Socks5Exception(string s) : base("SOCKS5: " + s)
        {
        }
    }

    /// <summary>
    /// Stands for reply code 1; the next seven classes stand for codes 2 through 8 in order, as
    /// mapped in Socks5Proxy.ReadReply.
    /// </summary>
    public class Socks5GeneralFailureException : Socks5Exception
    {
        public Socks5GeneralFailureException()
            : base("General Failure")
        {
        }
    }

    public class Socks5NotAllowedByRulesetException : Socks5Exception
    {
        public Socks5NotAllowedByRulesetException()
            : base("Connection Not Allowed By Ruleset")
        {
        }
    }

    public class Socks5NetworkUnreachableException : Socks5Exception
    {
        public Socks5NetworkUnreachableException()
            : base("Network Unreachable")
        {
        }
    }

    public class Socks5HostUnreachableException : Socks5Exception
    {
        public Socks5HostUnreachableException()
            : base("Host Unreachable")
        {
        }
    }

    public class Socks5RefusedException : Socks5Exception
    {
        public Socks5RefusedException()
            : base("Connection Refused")
        {
        }
    }

    public class Socks5TTLExpiredException : Socks5Exception
    {
        public Socks5TTLExpiredException()
            : base("TTL Expired")
        {
        }
    }

    public class Socks5CommandNotSupportedException : Socks5Exception
    {
        public Socks5CommandNotSupportedException()
            : base("Command Not Supported")
        {
        }
    }

    public class Socks5AddressTypeNotSupportedException : Socks5Exception
    {
        public Socks5AddressTypeNotSupportedException()
            : base("Address Type Not Supported")
        {
        }
    }

    public class ConnectException : Exception
    {
        public ConnectException()
        {
        }
    }
}
