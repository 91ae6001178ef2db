using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProxyUtils;
using Utils;

namespace Unet {
	/// <summary>
	/// The network of this node: binds the ports, runs the executors and TCP connections, and
	/// takes every received message through PreProcess (once per Guid) and Process (then relay).
	/// </summary>
	public class UnetMan {
		public static UnetMan Instance;

		public Guid MyGuid = Guid.NewGuid();
		public PeerMan PeerMan = new PeerMan();
		public ThreadMan ThreadMan = new ThreadMan();
		public TcpUdpClient TUClient = new TcpUdpClient();

		public bool UseTcp = true, ServerMode, Connected;
		public ArrayList MyEndPoints = new ArrayList();
		public ArrayList Services = new ArrayList();

		/// <summary>
		/// The Guid of every message sent or seen, with a running number; only the last
		/// Params.LastMessages numbers are kept.
		/// </summary>
		public Hashtable HtMsg = new Hashtable();
		public long CurrentMsgNumber;
		public Queue QueueMsg = Queue.Synchronized(new Queue());

		public DateTime TimeLastReceived, UnetDateTime;
		public long SentBytes, ReceivedBytes;

		public delegate void ConnectionStateHandler(bool connected);
		public event ConnectionStateHandler OnConnectionStateChanged;

		public UnetMan() {
			Instance = this;
			}

		public Proxy Proxy {
			get { return TUClient.Proxy; }
			set { TUClient.Proxy = value; }
			}

		/// <summary>
		/// Binds Params.DefaultPort or, when taken, the next port that binds.
		/// </summary>
		public void Start() {
			TUClient.TcpClient.OnIncoming += new ProxyTcpClient.IncomingHandler(OnIncoming);
			TUClient.UdpClient.OnReceived += new ProxyUdpClient.ReceivedHandler(OnUdpReceived);
			for (int i=0; ; i++) {
				try {
					TUClient.Bind(Params.DefaultPort + i);
					break;
					}
				catch (SocketException) {
					if (i == Params.NumberOfAlternatePorts - 1)
						throw;
					}
				}
			// Peers made active before the port was bound are pinged now.
			Relay(new PingPacket());
			ThreadMan.Add(new MsgExecutor());
			ThreadMan.Add(new WebExecutor());
			for (int i=0; i<Params.NumPeers; i++)
				new TcpConnection(null);
			}

		public void Stop() {
			ThreadMan.Stop();
			TUClient.Close();
			foreach (IDisposable service in Services)
				service.Dispose();
			Services.Clear();
			}

		void OnIncoming(TcpClientEx client) {
			new TcpConnection(client);
			}

		/// <summary>
		/// A first byte 0xff is another node's LAN broadcast of its end points; any other is the
		/// TTL of a message.
		/// </summary>
		void OnUdpReceived(byte[] ar, IPEndPoint ep) {
			BinaryReader r = new BinaryReader(new MemoryStream(ar));
			byte b = r.ReadByte();
			if (b == 0xff) {
				for (int n = r.ReadInt32(); n > 0; n--)
					AddLiveEntry(Ut.ReadEndPoint(r));
				}
			else {
				Msg m = new Msg();
				m.Read(r, b);
				m.UdpEndPoint = ep;
				m.PeerFrom = PeerMan.GetPeerByUdp(ep);
				PreProcess(m);
				}
			}

		public void PreProcess(Msg m) {
			// TTL, hops, version, Guid and length come before the data.
			int n = 21 + m.Data.Length;
			ReceivedBytes += n;
			TimeLastReceived = DateTime.Now;
			if (m.PeerFrom != null) {
				m.PeerFrom.ReceivedBytes += n;
				m.PeerFrom.TimeLastReceived = TimeLastReceived;
				}
			lock (HtMsg) {
				if (HtMsg.Contains(m.Guid))
					return;
				HtMsg[m.Guid] = ++CurrentMsgNumber;
				if (HtMsg.Count > 2 * Params.LastMessages) {
					ArrayList old = new ArrayList();
					foreach (DictionaryEntry de in HtMsg)
						if ((long)de.Value <= CurrentMsgNumber - Params.LastMessages)
							old.Add(de.Key);
					foreach (object key in old)
						HtMsg.Remove(key);
					}
				}
			lock (QueueMsg) {
				QueueMsg.Enqueue(m);
				Monitor.Pulse(QueueMsg);
				}
			}

		/// <summary>
		/// A message whose packet fails is not relayed, unless only its sender is unknown here.
		/// </summary>
		public void Process(Msg m) {
			try {
				Packet packet = m.ToPacket();
				if (packet == null)
					return;
				packet.Msg = m;
				try {
					packet.Process();
					}
				catch (Mess.NoAccountInfoException) {;}
				}
			catch (Exception) {
				return;
				}
			if (m.DisableRelay || m.TTL <= 1)
				return;
			m.TTL--;
			m.Hops++;
			foreach (Peer peer in GetActivePeers())
				if (peer != m.PeerFrom)
					peer.Send(m);
			}

		public void Relay(Packet p) {
			foreach (Peer peer in GetActivePeers())
				peer.Send(p);
			}

		ArrayList GetActivePeers() {
			lock (PeerMan)
				return (ArrayList)PeerMan.ActivePeers.Clone();
			}

		public Peer AddLiveEntry(Guid id, IPEndPoint t, IPEndPoint u) {
			lock (PeerMan) {
				Peer peer = PeerMan.GetPeer(id, t, u, true);
				peer.MakeGood();
				// In UDP mode nothing else pings a peer never heard from: it is made active and
				// pinged at once, so that it knows this node before anything is relayed to it.
				if (!UseTcp && peer.TimeLastReceived == DateTime.MinValue && id != MyGuid && !peer.My) {
					peer.Activate();
					if (TUClient.UdpClient.Client.IsBound)
						peer.Send(new PingPacket());
					}
				return peer;
				}
			}

		/// <summary>
		/// A peer known only by its end point, from the peer list or a broadcast.
		/// </summary>
		public Peer AddLiveEntry(IPEndPoint ep) {
			lock (PeerMan) {
				foreach (Peer peer in PeerMan.Peers)
					if (ep.Equals(peer.TcpEndPoint) || ep.Equals(peer.UdpEndPoint)) {
						peer.MakeGood();
						return peer;
						}
				return AddLiveEntry(Guid.NewGuid(), ep, ep);
				}
			}

		public void ConnectionStateChanged(bool connected) {
			Connected = connected;
			if (OnConnectionStateChanged != null)
				OnConnectionStateChanged(connected);
			}

		public static WebResponse RequestUrl(string url) {
			return WebRequest.Create(url).GetResponse();
			}
		}
	}
