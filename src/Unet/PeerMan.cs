/*
 * Keeps known peers in preference order, good ones first and bad ones last, plus the active
 * subset. Its methods lock the instance, the same object Peer locks, so list changes from both
 * classes do not interleave.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Utils;

namespace Unet {
	public class PeerMan {
		
		public ArrayList Peers = new ArrayList();
		public ArrayList ActivePeers = new ArrayList();
		
		public void MakeAllGood() {
			lock (this) {
				// Iterating backwards keeps removals from skipping entries.
				for (int i=Peers.Count-1; i>=0; i--) {
					Peer peer = (Peer)Peers[i];
					if (peer.Bad && DateTime.Now - peer.TimeLastReceived > TimeSpan.FromSeconds(Params.RemovePeerPeriod))
						Peers.Remove(peer);
					}
				foreach (Peer p in Peers)
					p.Bad = false;
				}
			}

		public void MakeLast(Peer peer) {
			peer.Bad = true;
			lock (this) {
				Peers.Remove(peer);
				Peers.Add(peer);
				}
			}

		public Peer GetPeerByUdp(IPEndPoint u) {
			if (u != null) {
				lock (this) {
					foreach (Peer peer in Peers)
						if (u.Equals(peer.UdpEndPoint))
							return peer;
					}		
				}
			return null;
			}


		public Peer GetPeer(Guid id, IPEndPoint t, IPEndPoint u, bool change) {
			lock (this) {
				foreach (Peer peer in Peers)
					if (peer.ID == id) {
						if (change) {
							peer.TcpEndPoint = t;
							peer.UdpEndPoint = u;
							}
						return peer;
						}

				// When full, the list is cut to MaxNumPeers and bad entries are dropped. If none
				// are bad, the new peer is still added, so with a limit of 3 the list grows to 4.
				if (Peers.Count >= Params.MaxNumPeers) {
					Peers.RemoveRange(Params.MaxNumPeers, Peers.Count-Params.MaxNumPeers);					
					for (int i=Peers.Count-1; i>=0; i--)
						if (((Peer)Peers[i]).Bad)
							Peers.RemoveAt(i);
					}


				Peer ps = new Peer(id, t, u);
				foreach (IPEndPoint p in UnetMan.Instance.MyEndPoints)
					if (p.Equals(t)) {
						ps.My = true;
						break;
						}

				Peers.Add(ps);
				return ps;
				}
			}
		}
	}
