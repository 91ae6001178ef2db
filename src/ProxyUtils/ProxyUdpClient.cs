/*
 * Sends and receives UDP datagrams either directly or through a SOCKS5 UDP relay, and works out
 * the endpoint other hosts can reach. The constructor starts a sender worker that drains a
 * synchronized queue filled by SendTo. Bind opens the socket, sets up the relay when the proxy is
 * SOCKS5, and starts a receive worker that reports payloads through OnReceived. TcpUdpClient pairs
 * this class with ProxyTcpClient on one port and stops both together.
 */
namespace ProxyUtils {
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using System.IO;
	using System.Threading;
	using Utils;
	using System.Runtime.CompilerServices;

	class UdpReceiveThreadable : IThreadable {
		ProxyUdpClient Client;
		byte[] RandomArray;
		
		
		internal UdpReceiveThreadable(ProxyUdpClient client, byte[] ra) {		
			Client = client;
			RandomArray = ra;
			SleepTime = 0;
			}

		/// <summary>
		/// Closing the socket makes a blocked ReceiveFrom fail, so the worker can finish.
		/// </summary>
		public override void Stop() {
			base.Stop();
			Client.Client.Close();
			}


		/// <summary>
		/// Reads one datagram into a 65536-byte buffer, enough for any UDP payload, then copies out
		/// exactly nRead bytes.
		/// </summary>
		protected override void VExecute() {
			EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			byte[] ar = new byte[UInt16.MaxValue + 1];
			int nRead = Client.Client.ReceiveFrom(ar, ref ep);
			IPEndPoint ep2 = (IPEndPoint)ep;
			byte[] bf = new byte[nRead];
			Array.Copy(ar, bf, nRead);
			// A datagram equal to the relay's random array is the probe echoed back, so its source
			// port is taken as the public port and nothing is delivered.
			if (Ut.Equals(bf, RandomArray))
				Client.publicPort = ep2.Port;
			else {
				// Datagrams arriving from the relay carry a SOCKS5 UDP header; it is parsed to
				// recover the real sender, and the bytes after it become the payload.
				if (Client.UdpBind != null && Client.UdpBind.UdpEndPoint != null && Client.UdpBind.UdpEndPoint.Equals(ep2)) {
					MemoryStream ms = new MemoryStream(bf);
					BinaryReader br = new BinaryReader(ms);
					ep = Socks5Proxy.ReadUdpRequest(br).GetEndPoint();
					bf = br.ReadBytes((int)(ms.Length - ms.Position));
					}
				Client.Received(bf, (IPEndPoint)ep);
				}
			}	
		}

	class MsgToSend {
		public IPEndPoint EndPoint;
		public byte[] Data;

		public MsgToSend(IPEndPoint ep, byte[] data) {
			EndPoint = ep;
			Data = data;
			}
		}

	class UdpSender : IThreadable {
		internal Queue Queue = Queue.Synchronized(new Queue());
		internal ProxyUdpClient Client;

		protected override void VExecute() {
			while (Queue.Count != 0) {
				MsgToSend m = (MsgToSend)Queue.Dequeue();
				try {
					// Global destinations go through the relay when one exists, and other
					// destinations use the local socket. A failed send is dropped so the rest of
					// the queue still goes out.
					if (Client.UdpBind != null && Ut.IsGlobal(m.EndPoint.Address))
						Client.UdpBind.SendTo(m.Data, m.EndPoint);
					else
						Client.Client.SendTo(m.Data, m.EndPoint);						
					}
					catch (Exception) {;}
				}
			}
		}

	public class ProxyUdpClient {
		public Proxy Proxy;

		event ExceptionHandler onException;
		public event ExceptionHandler OnException {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				onException += value;
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				onException -= value;
				}
			}

		internal Socket Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		ThreadMan ThreadMan = new ThreadMan();
	
		IPAddress publicAddress;
		internal int publicPort;


		/// <summary>
		/// Null until a port is known; with SOCKS5 that happens only after the receiver sees the
		/// probe come back.
		/// </summary>
		public IPEndPoint PublicEndPoint {
			get {
				if (publicPort == 0)
					return null;
				IPAddress addr = publicAddress;
				if (addr == null)
					addr = Ut.GetGlobalIPAddress();
				return addr != null ? new IPEndPoint(addr, publicPort) : null;
				}
			}

		public delegate void ReceivedHandler(byte[] ar, IPEndPoint ep);
		event ReceivedHandler onReceived;
		public event ReceivedHandler OnReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				onReceived += value;
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				onReceived -= value;
				}
			}
		
		internal void Received(byte[] ar, IPEndPoint ep) {
			if (onReceived != null)
				onReceived(ar, ep);
			}
	
		internal void ExceptionRaised(Exception e) {
			if (onException != null)
				onException(e);
			}

		internal Socks5UdpBind UdpBind;
		
		public void Bind(int port) {			
			// An address of 0 means any local IPv4 address.
			Client.Bind(new IPEndPoint(0, port));
			Socks5Proxy p5 = Proxy as Socks5Proxy;
			byte[] ra = null;
			if (p5 != null) {
				UdpBind = p5.AssociateUDP(Client, true);
				UdpBind.OnException += new ExceptionHandler(ExceptionRaised);
				ra = UdpBind.RandomArray;
				}
			else {
				publicAddress = Ut.GetGlobalIPAddress();
				publicPort = ((IPEndPoint)Client.LocalEndPoint).Port;
				}
			ThreadMan.Add(new UdpReceiveThreadable(this, ra));
			}

		UdpSender Sender = new UdpSender();

		public ProxyUdpClient() {
			Sender.Client = this;
			ThreadMan.Add(Sender);
			}

		public void SendTo(byte[] ar, IPEndPoint ep) {			
			Sender.Queue.Enqueue(new MsgToSend(ep, ar));
			// Interrupt ends any sleep or wait the sender thread is in.
			Sender.Thread.Interrupt();
			}

		public void SignalStop() {
			ThreadMan.SignalStop();
			}

		public void Join() {
			ThreadMan.Join();
			}

		

		}	
	
	}

	
namespace ProxyUtils {
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using System.IO;
	using System.Threading;

	using Utils;

	public class TcpUdpClient {
		public ProxyTcpClient TcpClient = new ProxyTcpClient();
		public ProxyUdpClient UdpClient = new ProxyUdpClient();

		/// <summary>
		/// TCP and UDP bind the same port number, and the Proxy getter reads only the TCP side.
		/// </summary>
		public void Bind(int port) {
			TcpClient.Bind(port);
			UdpClient.Bind(port);
			}

		public Proxy Proxy {
			set {
				TcpClient.Proxy = value;
				UdpClient.Proxy = value;
				}	
			get {
				return TcpClient.Proxy;
				}	
			}

		public void SignalStop() {
			TcpClient.SignalStop();
			UdpClient.SignalStop();
			}

		public void Join() {
			TcpClient.Join();
			UdpClient.Join();
			}

		/// <summary>
		/// Both clients are signalled before either is joined, so they wind down together.
		/// </summary>
		public void Close() {
			SignalStop();
			Join();
			}
		}
	}
