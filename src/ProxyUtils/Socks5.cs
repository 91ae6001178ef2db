/*
 * Implements a SOCKS5 client. Socks5Proxy negotiates authentication, sends CONNECT, BIND and UDP
 * ASSOCIATE commands and parses the replies; the other types use it. Each command runs on its own
 * TCP control connection, opened by ConnectAndAuthenticate and followed by Cmd, which writes the
 * request and returns the bound address from ReadReply. Socks5UdpBind runs as a managed thread: it
 * sets up a UDP association, records the relay endpoint, optionally starts a
 * BindAddressDeterminer, and then blocks reading the control connection. SendTo wraps each
 * datagram in the SOCKS5 UDP header before sending it to the relay.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using Utils;
using P2PProgram;

namespace ProxyUtils
{
    /// <summary>
    /// TcpClient subclass that exposes the underlying socket's endpoints, and can wrap an already
    /// connected Socket, through the protected Client property.
    /// </summary>
    public class TcpClientEx : TcpClient
    {
        public TcpClientEx() : base()
        {
        }

        public TcpClientEx(Socket sock)
            : base()
        {
            // Replaces the socket that TcpClient created with the given one.
            Client = sock;
        }

        public IPEndPoint GetLocalEndPoint()
        {
            return (IPEndPoint)Client.LocalEndPoint;
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            return (IPEndPoint)Client.RemoteEndPoint;
        }

        public void CloseEx()
        {
            Client.Close();
        }
    }

    /// <summary>
    /// Control connection for a BIND command; EndPoint holds the address and port the proxy
    /// reported, set by CmdBind.
    /// </summary>
    public class Socks5Bind : TcpClientEx
    {
        public IPEndPoint EndPoint;

        public Socks5Bind() : base()
        {
        }

    }

    /// <summary>
    /// Added by Socks5UdpBind.VExecute when DetermineBindAddress is set. It learns an address for
    /// the proxy through a BIND request on a separate control connection, then sends RandomArray
    /// through the UDP relay.
    /// </summary>
    internal class BindAddressDeterminer : IThreadable
    {
        private Socks5UdpBind Bind;

        internal BindAddressDeterminer(Socks5UdpBind bind)
        {
            Bind = bind;
        }

        protected override void VExecute()
        {
            Socks5Bind socks5Bind = Bind.Proxy.Bind(Bind.LocEP);

            if (socks5Bind.EndPoint.Address.Equals(IPAddress.Any))
            {
                Bind.BindAddress = Bind.Proxy.HostPort.GetEndPoint().Address;
            }
            else
            {
                Bind.BindAddress = socks5Bind.EndPoint.Address;
            }

            // Addressed to the local address of the control connection at ReceiveSocket's port, so
            // the relay forwards the datagram toward this machine's ReceiveSocket.
            Bind.SendTo(Bind.RandomArray, new IPEndPoint(Bind.LocEP.Address, ((IPEndPoint)Bind.ReceiveSocket.LocalEndPoint).Port));
        }
    }

    public class Socks5UdpBind : IThreadable, IExceptable
    {
        private ThreadMan ThreadMan = new ThreadMan();

        public IPAddress BindAddress;
        internal Socks5Proxy Proxy;
        internal TcpClientEx udpAssociationClient;
        public byte[] RandomArray;
        /// <summary>
        /// Set by AssociateUDP before the thread is added; when true, VExecute starts a
        /// BindAddressDeterminer.
        /// </summary>
        internal bool DetermineBindAddress;

        public Socket ReceiveSocket;

        /// <summary>
        /// Local end of the control connection, set in VExecute before the determiner can read it.
        /// </summary>
        internal IPEndPoint LocEP;
        /// <summary>
        /// Relay address returned by UDP ASSOCIATE; it stays null until VExecute receives it, and
        /// until then SendTo drops datagrams.
        /// </summary>
        public IPEndPoint UdpEndPoint;
        public Socket UdpSocket;

        public Socks5UdpBind() : base()
        {
            // Fills the 16 bytes of RandomArray from a Random seeded with the current tick count.
            Random r = new Random((int)DateTime.Now.Ticks);
            RandomArray = new byte[16];
            for (int i = 0; i < RandomArray.Length; i++)
                RandomArray[i] = (byte)r.Next();
        }

        public override void Stop()
        {
            base.Stop();
            ThreadMan.Stop();

            try
            {
                // If VExecute never created the client, udpAssociationClient is null and the
                // resulting exception is swallowed like any close failure.
                udpAssociationClient.GetStream().Close();
                udpAssociationClient.Close();
            }
            catch (Exception)
            {
            }

            udpAssociationClient = null;
        }

        protected override void VExecute()
        {
            udpAssociationClient = new TcpClientEx();

            // The order matters: LocEP and UdpEndPoint are set before the determiner is added,
            // because it reads both.
            Proxy.ConnectAndAuthenticate(udpAssociationClient);
            LocEP = udpAssociationClient.GetLocalEndPoint();

            UdpEndPoint = Proxy.Cmd(udpAssociationClient, 3, new IPEndPoint(0, 0)).GetEndPoint();
            if (DetermineBindAddress)
                ThreadMan.Add(new BindAddressDeterminer(this));
            // Blocks on the control connection until the proxy sends a further reply or the stream
            // fails; the proxy ends the association when this connection closes.
            Proxy.ReadReply(new BinaryReader(udpAssociationClient.GetStream()));
        }

        public void SendTo(byte[] ar, IPEndPoint ep)
        {
            if (UdpEndPoint == null)
                return;

            UdpSocket.SendTo(Socks5Proxy.CreatePacket(ar, ep), UdpEndPoint);
        }

        private ExceptionHandler onException;
        public event ExceptionHandler OnException
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                onException += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                onException -= value;
            }
        }

        /// <summary>
        /// Forwards exceptions reported through IExceptable to OnException subscribers; with no
        /// subscribers, the exception is dropped.
        /// </summary>
        void IExceptable.ExceptionRaised(Exception e)
        {
            if (onException != null)
                onException(e);
        }
    }

    public class Socks5Proxy : Proxy, IDisposable
    {
        private ThreadMan ThreadMan = new ThreadMan();

        public IPEndPoint ProxyEndPoint;

        public Socks5Proxy() : base()
        {
        }

        public Socks5Proxy(IPEndPoint ep)
            : base()
        {
            // Sets the cached endpoint directly, so the EndPoint property never needs HostPort.
            endPoint = ProxyEndPoint = ep;
        }

        void IDisposable.Dispose()
        {
            ThreadMan.Stop();
        }

        /// <summary>
        /// Builds the association object, hands it to this proxy's ThreadMan and returns it;
        /// UdpSocket and ReceiveSocket are the same socket.
        /// </summary>
        public Socks5UdpBind AssociateUDP(Socket sock, bool determineBindAddress)
        {
            Socks5UdpBind b = new Socks5UdpBind();
            b.UdpSocket = sock;
            b.ReceiveSocket = sock;
            b.SleepTime = 2000;
            b.Proxy = this;
            b.DetermineBindAddress = determineBindAddress;
            ThreadMan.Add(b);

            return b;
        }

        public Socks5UdpBind AssociateUDP(Socket sock)
        {
            return AssociateUDP(sock, false);
        }

        /// <summary>
        /// Parses the SOCKS5 UDP header of a datagram from the relay: two reserved bytes, a
        /// fragment byte, the address type and address, then the big-endian port. The reader is
        /// left at the payload.
        /// </summary>
        public static HostPort ReadUdpRequest(BinaryReader r)
        {
            HostPort hp = new HostPort();

            byte[] rsv = r.ReadBytes(3);
            byte atyp = r.ReadByte();

            switch (atyp)
            {
                case 1:
                    hp.HostAddress = new Ip4HostAddress(r.ReadUInt32());
                    break;
                case 3:
                    byte dl = r.ReadByte();
                    // A domain is one length byte followed by that many characters.
                    hp.HostAddress = new DomainHostAddress(new string(r.ReadChars(dl)));
                    break;
                case 4:
                    hp.HostAddress = new Ip6HostAddress(r.ReadBytes(16));
                    break;
                default:
                    Utils.Ut.Throw();
                    break;
            }

            // The port is read in network order and converted; for example, bytes 0x1F, 0x90 give
            // 8080.
            hp.Port = (ushort)IPAddress.NetworkToHostOrder(r.ReadInt16());
            return hp;
        }

        public HostPort ReadReply(BinaryReader r)
        {
            HostPort hp = new HostPort();

            // The fixed part of the reply: version, reply code, reserved byte, address type.
            byte[] ar = r.ReadBytes(4);
            byte ver = ar[0];
            if (ver != 5)
                throw new Socks5Exception("Invalid format");

            byte rep = ar[1];
            switch (rep)
            {
                case 0:
                    break;
                case 1:
                    throw new Socks5GeneralFailureException();
                case 2:
                    throw new Socks5NotAllowedByRulesetException();
                case 3:
                    throw new Socks5NetworkUnreachableException();
                case 4:
                    throw new Socks5HostUnreachableException();
                case 5:
                    throw new Socks5RefusedException();
                case 6:
                    throw new Socks5TTLExpiredException();
                case 7:
                    throw new Socks5CommandNotSupportedException();
                case 8:
                    throw new Socks5AddressTypeNotSupportedException();
                default:
                    throw new Socks5Exception("Unknown");
            }

            byte atyp = ar[3];
            switch (atyp)
            {
                case 1:
                    // Read little-endian into the same octet layout Ip4HostAddress uses.
                    hp.HostAddress = new Ip4HostAddress(r.ReadUInt32());
                    break;
                case 3:
                    byte dl = r.ReadByte();
                    hp.HostAddress = new DomainHostAddress(new string(r.ReadChars(dl)));
                    break;
                case 4:
                    hp.HostAddress = new Ip6HostAddress(r.ReadBytes(16));
                    break;
                default:
                    throw new Socks5Exception("Invalid format");
            }

            hp.Port = (ushort)IPAddress.NetworkToHostOrder(r.ReadInt16());

            return hp;
        }

        public void ConnectAndAuthenticate(TcpClient client)
        {
            client.Connect(EndPoint);
            Stream s = client.GetStream();
            BinaryWriter w = new BinaryWriter(s);
            BinaryReader r = new BinaryReader(s);

            // Version 5, offering two methods: 0 (no authentication) and 2 (username/password).
            // The proxy answers with its version and the method it chose.
            byte[] auto = new byte[] { 5, 2, 0, 2 };
            w.Write(auto);
            if (r.ReadByte() != 5)
                Utils.Ut.Throw();

            byte method = r.ReadByte();
            switch (method)
            {
                case 2:
                    // Username/password subnegotiation version 1, with one-byte length prefixes.
                    // The proxy answers with a version byte, which is skipped, and a status byte
                    // that must be 0.
                    w.Write((byte)1);
                    w.Write((byte)Login.Length);
                    w.Write(Login.ToCharArray());
                    w.Write((byte)Password.Length);
                    w.Write(Password.ToCharArray());

                    method = r.ReadByte();

                    method = r.ReadByte();
                    if (method != 0)
                        throw new ProxyException();
                    break;
                case 0:
                    break;
                default:
                    Utils.Ut.Throw();
                    break;
            }
        }

        public static byte[] CreatePacket(byte[] ar, IPEndPoint ep)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Two reserved zero bytes, fragment 0 and address type 1 (IPv4), followed by the
            // address and the big-endian port.
            w.Write((Int16)0);
            w.Write((byte)0);
            w.Write((byte)1);
            w.Write(ep.Address.GetAddressBytes());
            w.Write(IPAddress.HostToNetworkOrder((Int16)ep.Port));
            w.Write(ar);

            return ms.ToArray();
        }

        internal HostPort Cmd(TcpClient client, byte cmd, IPEndPoint ep)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Request header: version 5, the command (1 connect, 2 bind, 3 UDP associate),
            // reserved 0 and address type 1.
            w.Write(new byte[] { 5, cmd, 0, 1 });
            w.Write(ep.Address.GetAddressBytes());
            w.Write(IPAddress.HostToNetworkOrder((Int16)ep.Port));

            Stream s = client.GetStream();
            BinaryWriter tw = new BinaryWriter(s);
            tw.Write(ms.ToArray());

            BinaryReader tr = new BinaryReader(s);
            return ReadReply(tr);
        }

        private Socks5Bind CmdBind(Socks5Bind bind, IPEndPoint ep)
        {
            // The reply's bound address is turned into an IPEndPoint; a domain reply would be
            // resolved through DNS here.
            bind.EndPoint = Cmd(bind, 2, ep).GetEndPoint();
            return bind;
        }

        public Socks5Bind Bind(IPEndPoint ep)
        {
            Socks5Bind tcpClient = new Socks5Bind();
            try
            {
                ConnectAndAuthenticate(tcpClient);
                return CmdBind(tcpClient, ep);
            }
            catch (Exception)
            {
                tcpClient.CloseEx();
                throw;
            }
        }

        public Socks5Bind Bind(int port)
        {
            Socks5Bind tcpClient = new Socks5Bind();
            try
            {
                ConnectAndAuthenticate(tcpClient);
                // Asks to bind on this machine's address, as seen on the control connection, with
                // the given port.
                IPAddress ip = tcpClient.GetLocalEndPoint().Address;
                IPEndPoint ep = new IPEndPoint(ip, port);
                return CmdBind(tcpClient, ep);
            }
            catch (Exception)
            {
                tcpClient.CloseEx();
                throw;
            }
        }

        public override void ConnectHTTPGet(TcpClient client, HostPort hp, string[] headers)
        {
            ConnectAndAuthenticate(client);
            // Command 1 opens the tunnel to the target, which is resolved locally first; the HTTP
            // request then travels through that tunnel.
            Cmd(client, 1, hp.GetEndPoint());
            WriteHTTPGet(client.GetStream(), hp, headers);
        }
    }
}
