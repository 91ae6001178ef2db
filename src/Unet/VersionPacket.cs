/*
 * Version query. A QueryVersionPacket makes the receiver relay a VersionPacket holding "host:
 * version", built from its host name and assembly version; processing the VersionPacket does
 * nothing.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Utils;

namespace Unet
{
    public class VersionPacket : Packet
    {
        public VersionPacket()
            : base()
        {
            // Computed in the constructor, so received packets also look up the host name before
            // Read replaces the value.
            Version = Dns.GetHostName() + ": " + Assembly.GetCallingAssembly().GetName().Version.ToString();
        }

        string Version;

        public override void Process()
        {
        }

        public override void Read(BinaryReader r)
        {
            base.Read(r);
            Version = r.ReadString();
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_VERSION);
            w.Write(Version);
        }
    }

    public class QueryVersionPacket : Packet
    {
        public QueryVersionPacket()
            : base()
        {
        }

        public override void Process()
        {
            // Relayed to the network rather than sent only to the asking peer.
            UnetMan.Instance.Relay(new VersionPacket());
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_QUERYVERSION);
        }
    }
}
