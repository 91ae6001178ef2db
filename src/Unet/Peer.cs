/*
 * Holds what is known about a remote node and moves it through PeerMan's two ordered lists, Peers
 * and ActivePeers, under the PeerMan lock. Activation puts a peer at the head of ActivePeers, and
 * deactivation drops it and moves it to the tail of Peers. Send serializes a message and uses the
 * TCP connection when there is one, otherwise UDP.
 */
namespace Unet {
	using System;
	using System.Data;
	using System.IO;
	using System.Net;
	using Utils;

	public class PeerConnectException : Exception {
	
		public PeerConnectException() {
			}
		}

	[Serializable]
	public class Peer {
		public Guid ID;
		public bool Bad, My, IsServer;
		public IPEndPoint TcpEndPoint, UdpEndPoint;
		/// <summary>
		/// The live connection is not serialized with the peer.
		/// </summary>
		[NonSerializedAttribute()]
		public TcpConnection TcpConnection;
		public long SentBytes, ReceivedBytes;

		public DateTime TimeLastReceived, TimeLastSent;

		public Peer() {
			}

		public Peer(Guid id, IPEndPoint t, IPEndPoint u) {
			ID = id;
			TcpEndPoint = t;
			UdpEndPoint = u;
			}

		public string ToEndPointString() {
			return TcpConnection != null ? TcpConnection.TcpClient.GetRemoteEndPoint().ToString() : ToString();
			}


		public override string ToString() {
			string s = string.Format("Peer: {0}, {1} {2} {3}", TcpEndPoint, UdpEndPoint, Bad ? "BAD" : "GOOD", ID);
			try {
				if (TcpConnection != null && TcpConnection.TcpClient != null)
					s += "\n\t->" + TcpConnection.TcpClient.GetRemoteEndPoint().ToString();
				}
			catch (Exception) {;}
			return s;
			}
	
		public void ReActivate() {
			Bad = false;
			PeerMan pm = UnetMan.Instance.PeerMan;
			lock (pm) {
				pm.ActivePeers.Remove(this);
				pm.ActivePeers.Insert(0, this);
				// Resetting the receive time keeps the message executor's inactivity check from
				// deactivating the peer straight away.
				TimeLastReceived = DateTime.Now;
				}
			}
		public void MakeGood() {
			if (Bad) {
				Bad = false;
				PeerMan pm = UnetMan.Instance.PeerMan;
				lock (pm) {
					pm.Peers.Remove(this);
					pm.Peers.Insert(0, this);
					if (!UnetMan.Instance.UseTcp && TcpConnection == null && UnetMan.Instance.MyGuid != ID)
						ReActivate();
					}	
				}
			}


		public void Activate() {
			if (ID == UnetMan.Instance.MyGuid)
				Ut.Throw();
			PeerMan pm = UnetMan.Instance.PeerMan;
			lock (pm) {
				// Only one tail entry is dropped, and only when the list already exceeds
				// MaxNumPeers.
				if (pm.ActivePeers.Count > Params.MaxNumPeers)
					pm.ActivePeers.RemoveAt(pm.ActivePeers.Count-1);
				ReActivate();
				}
			}

		public void	DeactivateEx() {
			PeerMan pm = UnetMan.Instance.PeerMan;
			lock (pm) {
				pm.ActivePeers.Remove(this);
				pm.Peers.Remove(this);
				pm.Peers.Add(this);								
				}
			}
		public void Deactivate() {
			// With a live connection the peer is not removed here; removal is left to the
			// connection's ReceiveLoop, which calls DeactivateEx when it ends.
			if (TcpConnection != null) {
				try {
					TcpConnection.Thread.Interrupt();
					}
				catch (Exception) {;}
				}
			else
				DeactivateEx();
			}	

		public void Send(Msg msg) {
			MemoryStream sm = new MemoryStream();
         msg.Write(new BinaryWriter(sm));
			byte[] ar = sm.ToArray();
			// Byte counters and TimeLastSent advance even if the TCP write fails or no route
			// exists.
			SentBytes += ar.Length;
			UnetMan.Instance.SentBytes += ar.Length;
			if (TcpConnection != null) {
				try {
					BinaryWriter bw = new BinaryWriter(TcpConnection.TcpClient.GetStream());
					bw.Write(ar);
					}
				catch (Exception) {;}
				}
			else if (this.UdpEndPoint != null)
				UnetMan.Instance.TUClient.UdpClient.SendTo(ar, UdpEndPoint);
			TimeLastSent = DateTime.Now;
			}


		public void Send(Packet m) {
			m.BeforeSend();
			Msg msg = m.ToMsg();
			// Each outgoing packet's message Guid is mapped to the next sequence number,
			// incremented inside the lock.
			lock (UnetMan.Instance.HtMsg)
				UnetMan.Instance.HtMsg[msg.Guid] = ++UnetMan.Instance.CurrentMsgNumber;
			Send(msg);
			}
		}

	}
