/*
 * Time sync. A QueryTimePacket makes the receiver send the asking peer a TimePacket stamped with
 * its current UTC time, and processing a TimePacket sets UnetMan's network time to that value.
 */
using System;
using System.IO;
using Utils;

namespace Unet
{
    public class TimePacket : Packet
    {
        public TimePacket() : base()
        {
            Dt = DateTime.UtcNow;
        }

        public TimePacket(DateTime dt)
            : base()
        {
            Dt = dt;
        }

        DateTime Dt;

        public override void Process()
        {
            // Takes the sender's time as it is; no transit delay is subtracted.
            UnetMan.Instance.UnetDateTime = Dt;
        }

        public override void Read(BinaryReader r)
        {
            base.Read(r);
            Dt = Ut.ReadDateTime(r);
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_TIME);
            Ut.Write(w, Dt);
        }
    }

    public class QueryTimePacket : Packet
    {
        public QueryTimePacket() : base()
        {
        }

        public override void Process()
        {
            // Replies only to the sender, so Msg.PeerFrom must be set; a null peer throws here.
            Msg.PeerFrom.Send(new TimePacket());
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_QUERYTIME);
        }
    }
}
