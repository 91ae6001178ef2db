/*
 * Envelope for every network message: a TTL byte, a hop count, a version, a Guid identifying the
 * message, and a payload with a two-byte length prefix. Read and Write mirror that layout, and
 * ToPacket decodes the payload into a typed Packet. PeerFrom and UdpEndPoint are not serialized;
 * they record where a received message came from.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Net;
using Utils;

namespace Unet
{
    public class Msg
    {
        public byte TTL = Params.DefaultTTL;
        public byte Hops = 0;
        public byte Ver = 2;
        public Guid Guid = Guid.NewGuid();
        public byte[] Data;
        public Peer PeerFrom;
        public IPEndPoint UdpEndPoint;
        public bool DisableRelay = false;

        public void Read(BinaryReader r)
        {
            // The Read(r, ttl) overload serves callers that have already consumed the TTL byte.
            Read(r, r.ReadByte());
        }

        public void Read(BinaryReader r, byte ttl)
        {
            TTL = ttl;
            Hops = r.ReadByte();
            Ver = r.ReadByte();
            Guid = Ut.ReadGuid(r);
            int n = r.ReadUInt16();
            Data = r.ReadBytes(n);
        }

        public void Write(System.IO.BinaryWriter w)
        {
            w.Write(TTL);
            w.Write(Hops);
            w.Write(Ver);
            Ut.Write(w, Guid);
            if (Data == null)
            {
                // Null data is written as a zero length, which Read turns into an empty array.
                w.Write((short)0);
            }
            else
            {
                // The two-byte length limits Data to 65535 bytes.
                w.Write((ushort)Data.Length);
                w.Write(Data);
            }
            w.Flush();
        }

        public Packet ToPacket()
        {
            BinaryReader r = new BinaryReader(new MemoryStream(Data));
            // Returns null when the type byte is unknown and no DeserializePacket handler supplies
            // a packet.
            return Packet.Deserialize(r);
        }

        [Conditional("DEBUG")]
        internal void Log()
        {
        }
    }
}
