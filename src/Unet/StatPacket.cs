/*
 * Remote status report. A QueryStatPacket makes the receiver gather host, version, peer, traffic
 * and process figures into one text and relay it as a StatPacket; processing that StatPacket does
 * nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Net;
using System.Reflection;
using P2PProgram;

namespace Unet
{
    public class StatPacket : Packet
    {
        public string Stat;

        public override void Process()
        {
        }

        public override void Read(BinaryReader r)
        {
            base.Read(r);
            // A length-prefixed string, in the format BinaryWriter.Write(string) produces; Write
            // throws if Stat is null.
            Stat = r.ReadString();
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_STAT);
            w.Write(Stat);
        }
    }

    public class QueryStatPacket : Packet
    {
        public QueryStatPacket()
            : base()
        {
        }

        public override void Process()
        {
            ArrayList coll = new ArrayList();
            coll.Add(String.Format("Host:\t{0}\t{1}", Dns.GetHostName(), UnetMan.Instance.MyGuid));
            // GetCallingAssembly reports the assembly that called Process, which need not be this
            // one.
            coll.Add(String.Format("Ver:\t{0}", Assembly.GetCallingAssembly().GetName().Version.ToString()));

            UnetMan man = UnetMan.Instance;
            // Held so that the peer total, the active count and the active list all come from one
            // state.
            lock (man.PeerMan)
            {
                coll.Add(String.Format("Peers:\t{0}", man.PeerMan.Peers.Count));
                coll.Add(String.Format("Active:\t{0}", man.PeerMan.ActivePeers.Count));
                foreach (Peer p in man.PeerMan.ActivePeers)
                    coll.Add(String.Format("  {0}", p));
            }

            // Integer division rounds down, so 1536 bytes show as 1 KB.
            coll.Add(String.Format("Sent:\t{0} KB", man.SentBytes / 1024));
            coll.Add(String.Format("Recv:\t{0} KB", man.ReceivedBytes / 1024));

            // If a process query fails, any lines not yet added are left out and the report is
            // still sent.
            try
            {
                System.Diagnostics.Process mp = System.Diagnostics.Process.GetCurrentProcess();
                coll.Add(String.Format("Paged Memory:\t{0} MB", mp.PagedMemorySize64 / 1024 / 1024));
                coll.Add(String.Format("Non-paged System Memory:\t{0} MB", mp.NonpagedSystemMemorySize64 / 1024 / 1024));
                coll.Add(String.Format("Private Memory:\t{0} MB", mp.PrivateMemorySize64 / 1024 / 1024));
                coll.Add(String.Format("Total Processor Time:\t{0}", mp.TotalProcessorTime));
            }
            catch (Exception)
            {
            }

            StringBuilder sb = new StringBuilder();
            foreach (string s in coll)
                sb.Append(s + "\n");

            StatPacket statPacket = new StatPacket();
            statPacket.Stat = sb.ToString();
            // Relayed to the network rather than sent only to Msg.PeerFrom.
            UnetMan.Instance.Relay(statPacket);
        }

        public override void Write(BinaryWriter w)
        {
            w.Write(PACKET_QUERYSTAT);
        }
    }
}
