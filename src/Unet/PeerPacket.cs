/*
 * Peer exchange. A QueryPeersPacket makes the receiver relay one PeerPacket per usable peer.
 * Processing a PeerPacket records that peer's ID and endpoints as a live entry. Both types start
 * with TTL 1.
 */
using System;
using System.IO;
using System.Net;
using Utils;

namespace Unet
{
    public class PeerPacket : OneTTLPacket
    {
        public Guid ID;
        public IPEndPoint TcpEndPoint;
        public IPEndPoint UdpEndPoint;

        public PeerPacket() : base()
        {
        }

        public PeerPacket(Guid id, IPEndPoint t, IPEndPoint u)
            : base()
        {
            ID = id;
            TcpEndPoint = t;
            UdpEndPoint = u;
        }

        public override void Process()
        {
            UnetMan.Instance.AddLiveEntry(ID, TcpEndPoint, UdpEndPoint);
        }

        public override void Read(BinaryReader r)
        {
            base.Read(r);
            ID = Ut.ReadGuid(r);
            TcpEndPoint = Ut.ReadEndPoint(r);
            UdpEndPoint = Ut.ReadEndPoint(r);
        }

        /// <summary>
        /// The field order must match Read: type byte, ID, TCP endpoint, UDP endpoint.
        /// </summary>
        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_PEER);
            Ut.Write(w, ID);
            Ut.Write(w, TcpEndPoint);
            Ut.Write(w, UdpEndPoint);
        }
    }

    public class QueryPeersPacket : OneTTLPacket
    {
        public override void Process()
        {
            lock (UnetMan.Instance.PeerMan)
            {
                foreach (Peer p in UnetMan.Instance.PeerMan.Peers)
                {
                    // Peers marked bad, and peers with no known endpoint, are skipped; the lock on
                    // PeerMan is held for the whole enumeration.
                    if (!p.Bad && (p.TcpEndPoint != null || p.UdpEndPoint != null))
                        UnetMan.Instance.Relay(new PeerPacket(p.ID, p.TcpEndPoint, p.UdpEndPoint));
                }
            }
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_QUERYPEERS);
        }
    }
}
