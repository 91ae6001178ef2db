/*
 * Ping carrying the sender's Guid and its public TCP and UDP endpoints; processing it refreshes or
 * creates the sending peer's entry and reactivates it.
 */
using System;
using System.IO;
using System.Net;
using Utils;

namespace Unet {
    public class PingPacket : OneTTLPacket
    {
        public Guid Guid;
        public IPEndPoint TcpEndPoint;
        public IPEndPoint UdpEndPoint;

        /// <summary>
        /// Every new instance reads the local node's identity, including those made by Deserialize
        /// before Read overwrites these fields, so UnetMan.Instance and its TUClient must exist.
        /// </summary>
        public PingPacket()
            : base()
        {
            Guid = UnetMan.Instance.MyGuid;
            TcpEndPoint = UnetMan.Instance.TUClient.TcpClient.PublicEndPoint;
            UdpEndPoint = UnetMan.Instance.TUClient.UdpClient.PublicEndPoint;
        }

        public override void Process()
        {
            if (Msg.PeerFrom != null)
            {
                // Only the endpoints the sender reported replace the stored ones; a null leaves
                // the known value in place.
                if (TcpEndPoint != null)
                    Msg.PeerFrom.TcpEndPoint = TcpEndPoint;
                if (UdpEndPoint != null)
                    Msg.PeerFrom.UdpEndPoint = UdpEndPoint;

                Msg.PeerFrom.ReActivate();
            }
            else
            {
                IPEndPoint udpEp = UdpEndPoint;
                // The advertised UDP endpoint is used only when it is present and this node either
                // has a public UDP endpoint or uses a SOCKS5 proxy. Otherwise the source address
                // the datagram arrived from is used.
                if (!(UdpEndPoint != null &&
                    (UnetMan.Instance.TUClient.UdpClient.PublicEndPoint != null || UnetMan.Instance.Proxy is ProxyUtils.Socks5Proxy)))
                {
                    udpEp = Msg.UdpEndPoint;
                }

                // Stored on the message so that later handling sees the new peer.
                Msg.PeerFrom = UnetMan.Instance.AddLiveEntry(Guid, TcpEndPoint, udpEp);
                Msg.PeerFrom.ReActivate();
            }
        }

        public override void Read(BinaryReader r)
        {
            base.Read(r);
            Guid = Ut.ReadGuid(r);
            TcpEndPoint = Ut.ReadEndPoint(r);
            UdpEndPoint = Ut.ReadEndPoint(r);
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_PING);
            Ut.Write(w, Guid);
            Ut.Write(w, TcpEndPoint);
            Ut.Write(w, UdpEndPoint);
        }
    }
}
