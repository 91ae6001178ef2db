/*
 * Runs one peer-to-peer TCP link as a worker thread, for either side of the handshake. With no
 * client set, VExecute picks a usable peer, claims it, and connects through ConnectGet sending our
 * Guid. With an accepted client, VExecuteNonLoop reads the request headers and answers 200 or 400.
 * Both sides identify the peer with PeerFromHeaders, then ReceiveLoop feeds messages to
 * UnetMan.PreProcess until the stream fails; the state numbers only record progress for ToString.
 */
using ProxyUtils;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Utils;

namespace Unet {
	public class TcpConnection : IThreadable {
		internal TcpClientEx TcpClient;
		internal bool Connected;
		int state;
	
		public TcpConnection(TcpClientEx tcpClient) {
			TcpClient = tcpClient;
			SleepTime = Params.ConnectionPause * 1000;
			UnetMan.Instance.ThreadMan.Add(this);
			}

		public override string ToString() {
			string s = "";
			try {
				s = TcpClient != null ? TcpClient.GetRemoteEndPoint().ToString() : "";
				}
			catch (Exception) {;}
			return string.Format("TcpConection {0}   State={1}", s, state);
			}

		public override void Stop() {
			lock (this) {
				if (TcpClient != null)
					try {
						TcpClient.CloseEx();
						}
					catch (Exception) {;}
				TcpClient = null;
				base.Stop();
				}
			}
		/// <summary>
		/// Rejects a missing header, our own Guid, or a Guid already active, and a malformed Guid
		/// fails in the Guid constructor. Otherwise it reuses the known entry or creates one
		/// without endpoints.
		/// </summary>
		Peer PeerFromHeaders(WebHeaderCollection headers, Peer peer) {
			string s = headers["Unet-Guid"];
			if (s == null)
				throw new PeerConnectException();
			Guid guid = new Guid(s);
			if (guid == UnetMan.Instance.MyGuid)
				throw new PeerConnectException();

			lock (UnetMan.Instance.PeerMan) {
				foreach (Peer p in UnetMan.Instance.PeerMan.ActivePeers) {
					if (p.ID == guid)
						throw new PeerConnectException();
					}
				foreach (Peer p in UnetMan.Instance.PeerMan.Peers) {
					if (p.ID == guid) {
						peer = p;
						break;
						}
					}
				}
			if (peer == null)
				peer = UnetMan.Instance.PeerMan.GetPeer(guid, null, null, false);
			peer.ID = guid;
			return peer;
			}
		internal void ReceiveLoop(Stream stm, Peer peer) {
			Connected = true;
			try {
				peer.Activate ();
				BinaryReader br = new BinaryReader(stm);			
				// The loop has no exit; it ends only when reading or processing throws, after
				// which the finally block deactivates the peer.
				for (;;) {
					Msg m = new Msg();			
					state = 7;
					m.Read(br);
					state = 8;
					m.PeerFrom = peer;
					UnetMan.Instance.PreProcess(m);	
					}
				}
			catch (Exception) {
				state = 6;
				throw;
				}
			finally {				
				state = 9;
				peer.DeactivateEx();
				state = 10;
				}
			}

		
		protected override void VExecute() {
			Peer peer = null;
			state = 1;
			try {
			
				if (UnetMan.Instance.UseTcp) {		
					lock (UnetMan.Instance.PeerMan) {
						foreach (Peer p in UnetMan.Instance.PeerMan.Peers) {
							// Setting TcpConnection inside the PeerMan lock claims the peer, so
							// other connection workers skip it.
							if (!p.Bad && !p.My && p.TcpEndPoint != null && p.TcpConnection == null) {
								if (p.IsServer || !UnetMan.Instance.ServerMode) {
									peer = p;
									peer.TcpConnection = this;
									break;
									}
								}
							}
						}

					lock (this) {
						if (bStop) 
							Thread.Abort();

						TcpClient = new TcpClientEx();

						}
						
					state = 2;
					if (peer != null) {
						string[] hs = {"Unet-Guid: " + UnetMan.Instance.MyGuid.ToString()};
						try {
							state = 3;
							Peer picked = peer;
							// The reply Guid may belong to a different known peer than the one
							// picked, so the claim moves from the picked entry to the answering
							// one.
							peer = PeerFromHeaders(
								UnetMan.Instance.TUClient.TcpClient.ConnectGet(TcpClient, peer.TcpEndPoint, hs),
								peer);
							lock (UnetMan.Instance.PeerMan) {
								picked.TcpConnection = null;
								peer.TcpConnection = this;
								}
							}
						catch (Exception) {
							state = 4;
							// Here peer is still the picked entry, so that entry is marked bad and
							// moved to the end of Peers.
							UnetMan.Instance.PeerMan.MakeLast(peer);									
							throw;
							}
			
						}
					state = 5;
					if (peer != null)
						ReceiveLoop(TcpClient.GetStream(), peer);
					}				
				}
			catch (Exception) {
				throw;
				}
			finally {
				// The claim and the client are released on every exit, so the peer can be picked
				// again.
				if (peer != null)
					peer.TcpConnection = null;
				if (TcpClient != null)
					TcpClient.CloseEx();
				TcpClient = null;
				Connected = false;
				}
			}
		protected override void VExecuteNonLoop () {
			if (TcpClient != null) {
				StreamWriter sw = null;
				try {
					NetworkStream stm = TcpClient.GetStream();

					sw = new StreamWriter(stm);
					Peer peer;
					try {
						// The request line is read and ignored; only the headers matter.
						Ut.ReadOneLineFromStream(stm);

						WebHeaderCollection headers = Ut.ReadHttpHeader(stm);

						peer = PeerFromHeaders(headers, null);

						lock (UnetMan.Instance.PeerMan) {							
							if (peer.TcpConnection != null)
								throw new PeerConnectException();
							peer.TcpConnection = this;
							}
						}
					catch (Exception) {
						try {
							sw.WriteLine("HTTP/1.0 400\r\n");
							sw.Flush();
							}
						catch (Exception) {;}
						throw;
						}

					// WriteLine adds a line ending after the final \r\n, giving the empty line
					// that closes the headers.
					sw.WriteLine("HTTP/1.0 200\r\nUnet-Guid: {0}\r\n", UnetMan.Instance.MyGuid);
					sw.Flush();
			
					ReceiveLoop(stm, peer);
					}
				catch (Exception) {
					throw;
					}
				finally {
					try {
						TcpClient.CloseEx();
						}
						catch (Exception) {;}
					Connected = false;
					}
				}
			else
				base.VExecuteNonLoop();
			}
		}
	}
