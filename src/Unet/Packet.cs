/*
 * Base class for the typed payloads carried in a Msg. Each subclass writes its own type byte first
 * in Write. Deserialize reads that byte back, picks the matching class, then has the instance read
 * its fields; codes it does not know are offered to DeserializePacket handlers. ToMsg serializes
 * the packet into its own Msg for sending, and Process runs when a received packet is handled.
 */
using System;
using System.IO;
using System.Diagnostics;
using Utils;

namespace Unet
{
    public abstract class Packet : IWritable
    {
        /// <summary>
        /// Type byte values; each must match between a subclass's Write and the switch in
        /// Deserialize.
        /// </summary>
        protected const byte PACKET_TIME = 0;
        protected const byte PACKET_QUERYTIME = 1;
        protected const byte PACKET_VERSION = 2;
        protected const byte PACKET_QUERYVERSION = 3;
        protected const byte PACKET_PEER = 4;
        protected const byte PACKET_QUERYPEERS = 5;
        protected const byte PACKET_PING = 6;
        protected const byte PACKET_QUERYSTAT = 20;
        protected const byte PACKET_STAT = 21;

        /// <summary>
        /// A handler sets pack to a new instance for a type byte it recognises. It should leave the
        /// body unread, because Deserialize calls Read afterwards.
        /// </summary>
        public delegate void DeserializePacketHandler(byte typ, BinaryReader r, ref Packet pack);
        static event DeserializePacketHandler deserializePacket;

        [Conditional("DEBUG")]
        internal void Log()
        {
        }

        [NonSerialized]
        public Msg Msg = new Msg();

        public Packet()
        {
        }

        public virtual void Process()
        {
        }

        public virtual void BeforeSend()
        {

        }

        public static event DeserializePacketHandler DeserializePacket
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deserializePacket += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deserializePacket -= value;
            }
        }

        public static Packet Deserialize(BinaryReader r)
        {
            byte typ = r.ReadByte();
            Packet p = null;
            switch (typ)
            {
                case PACKET_TIME:
                    p = new TimePacket();
                    break;
                case PACKET_QUERYTIME:
                    p = new QueryTimePacket();
                    break;
                case PACKET_VERSION:
                    p = new VersionPacket();
                    break;
                case PACKET_QUERYVERSION:
                    p = new QueryVersionPacket();
                    break;
                case PACKET_PEER:
                    p = new PeerPacket();
                    break;
                case PACKET_QUERYPEERS:
                    p = new QueryPeersPacket();
                    break;
                case PACKET_PING:
                    p = new PingPacket();
                    break;


                case PACKET_STAT:
                    p = new StatPacket();
                    break;
                case PACKET_QUERYSTAT:
                    p = new QueryStatPacket();
                    break;

                // Unknown codes go to the registered handlers. With none, or when no handler sets
                // p, null is returned and the body stays unread.
                default:
                    if (deserializePacket != null)
                        deserializePacket(typ, r, ref p);
                    break;
            }

            if (p == null)
                return null;

            // The type byte is already consumed, so Read starts at the packet's own fields.
            p.Read(r);
            return p;
        }

        /// <summary>
        /// The returned Msg is this packet's own instance, so a second call to ToMsg overwrites its
        /// Data.
        /// </summary>
        public Msg ToMsg()
        {
            MemoryStream ms = new MemoryStream();
            Write(new BinaryWriter(ms));
            Msg.Data = ms.ToArray();
            return Msg;
        }
    }

    public class OneTTLPacket : Packet
    {
        public OneTTLPacket() : base()
        {
            // Starts these packets at TTL 1 instead of Params.DefaultTTL.
            Msg.TTL = 1;
        }
    }
}
