/*
 * Opens a tunnel through a SOCKS4 proxy. ConnectAndAuthenticate connects to the proxy, builds the
 * connect request in memory, sends it in one write, then lets ReadReply check the 8-byte answer.
 * ConnectHTTPGet then writes the request into the open tunnel.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace ProxyUtils
{
    public class Socks4Proxy : Proxy
    {
        void WriteSZ(BinaryWriter w, string s)
        {
            // Writes the characters followed by a zero byte, the terminated-string form SOCKS4
            // uses for the user id and the domain.
            w.Write(s.ToCharArray());
            w.Write((byte)0);
        }

        IPEndPoint ReadReply(BinaryReader r)
        {
            byte[] ar = r.ReadBytes(8);

            byte rep = ar[1];
            switch (rep)
            {
                // 90 is the SOCKS4 "request granted" code; any other value throws a ProxyException
                // with no message.
                case 90:
                    break;
                default:
                    throw new ProxyException();
            }
            // The port is taken big-endian from bytes 2 and 3, and the address from bytes 4 to 7.
            return new IPEndPoint((UInt32)(ar[4] << 24 | ar[5] << 16 | ar[6] << 8 | ar[7]), ar[2] << 8 | ar[3]);
        }

        public void ConnectAndAuthenticate(TcpClient client, HostPort hp)
        {
            client.Connect(EndPoint);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            Stream s = client.GetStream();
            BinaryWriter tw = new BinaryWriter(s);
            BinaryReader tr = new BinaryReader(s);

            // Version 4 and command 1 (connect), then the port in network byte order; for example,
            // port 80 goes out as bytes 0x00, 0x50.
            w.Write((byte)4);
            w.Write((byte)1);
            w.Write(IPAddress.HostToNetworkOrder((Int16)hp.Port));

            if (hp.HostAddress is DomainHostAddress)
            {
                DomainHostAddress da = (DomainHostAddress)hp.HostAddress;
                // Written little-endian, this becomes bytes 0,0,0,1, the SOCKS4a marker telling
                // the proxy to resolve the domain that follows the user id. The Password field is
                // the value sent as that user id.
                UInt32 ip = 0x01000000;
                w.Write(ip);
                WriteSZ(w, Password); //UserID
                WriteSZ(w, da.Domain);
            }
            else if (hp.HostAddress is Ip4HostAddress)
            {
                Ip4HostAddress ip4 = (Ip4HostAddress)hp.HostAddress;
                // Ip4HostAddress keeps the octets low byte first, so this little-endian write
                // emits them in address order.
                w.Write(ip4.IP4);
                WriteSZ(w, Password);
            }

            tw.Write(ms.ToArray());

            ReadReply(tr);
        }

        public override void ConnectHTTPGet(TcpClient client, HostPort hp, string[] headers)
        {
            ConnectAndAuthenticate(client, hp);
            WriteHTTPGet(client.GetStream(), hp, headers);
        }
    }
}
