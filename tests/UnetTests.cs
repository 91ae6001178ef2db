/*
 * Network tests of UnetMan. Node a runs in this domain and is stopped by Dispose after every test.
 * Other participants are a Node in another AppDomain, RawPeer connections, a ProxyServer, and the
 * WebStandIn process run under mono. Proxy options are written to the OptionsProxy registry key,
 * which AppClass.GetProxy reads, and the key is deleted in finally blocks. Most checks poll with
 * Util.WaitFor. The UDP ping test instead sleeps for a fixed time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App;
using Mess;
using Microsoft.Win32;
using ProxyUtils;
using Unet;
using Xunit;

namespace Tests {
	public class UnetTests : IDisposable {
		UnetMan a;
		int port;

		/// <summary>
		/// UseTcp must be set before Start. The TCP listen port is kept for RawPeer and for the
		/// assertions.
		/// </summary>
		UnetMan Start(bool useTcp) {
			a = new UnetMan();
			a.UseTcp = useTcp;
			a.Start();
			port = ((IPEndPoint)a.TUClient.TcpClient.TcpListener.LocalEndpoint).Port;
			return a;
		}

		public void Dispose() {
			if (a != null)
				a.Stop();
		}

		[Fact]
		public void TwoNodesFindEachOtherInTheWebPeerListAndConnect() {
			Start(true);
			Assert.Equal(Params.DefaultPort, port);
			string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebStandIn.exe");
			using (Process web = Process.Start("mono", standIn + " 18080 --peer 127.0.0.1:5777 --peer 127.0.0.1:5778")) {
				Node b = Node.Create();
				try {
					Assert.Equal(Params.DefaultPort + 1, b.Start(true, false, 18080));
					Assert.True(Util.WaitFor(() => Util.IsActive(a, b.MyGuid) && b.IsActive(a.MyGuid) && b.IsServerPeer(port), 60));
				} finally {
					b.Stop();
					web.Kill();
				}
			}
		}

		/// <summary>
		/// Needs the broadcast route on loopback that the README's test command adds.
		/// </summary>
		[Fact]
		public void ANodeStartedLaterIsFoundByItsLanBroadcast() {
			Start(true);
			Node b = Node.Create();
			try {
				// B gets no peers and no web proxy, so only the LAN broadcast can bring the nodes
				// together.
				b.Start(true, false, 0);
				Assert.True(Util.WaitFor(() => Util.IsActive(a, b.MyGuid) && b.IsActive(a.MyGuid), 30));
			} finally {
				b.Stop();
			}
		}

		/// <summary>
		/// As after a restart while the other node keeps running: this node holds the other's Guid
		/// from its saved peers, learnt when the other connected to it and so with no end point,
		/// and connects through the Peer that the peer list gives for the other's end point.
		/// </summary>
		[Fact]
		public void AConnectionMadeThroughAnotherPeerCarriesWhatIsRelayedToTheAnsweredGuid() {
			Node b = Node.Create();
			try {
				IPEndPoint ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), b.Start(true, false, 0));
				a = new UnetMan();
				// The first entry carries B's Guid with no end points, and the second carries B's
				// end point with no Guid. UnetDateTime leaves MinValue only when a TimePacket
				// answer comes back, which shows the query travelled to B and back.
				a.AddLiveEntry(b.MyGuid, null, null);
				a.AddLiveEntry(ep);
				a.Start();
				Assert.True(Util.WaitFor(() => b.IsActive(a.MyGuid), 30));
				a.Relay(new QueryTimePacket());
				Assert.True(Util.WaitFor(() => a.UnetDateTime != DateTime.MinValue, 10));
			} finally {
				b.Stop();
			}
		}

		[Theory]
		[InlineData(ProxyType.Socks5)]
		[InlineData(ProxyType.Socks4)]
		[InlineData(ProxyType.Http)]
		public void PeersAreReachedThroughTheProxyOfTheOptions(ProxyType type) {
			ProxyServer proxy = new ProxyServer("user", "secret");
			// The values are stored as the options would store them, and GetProxy builds the
			// matching proxy from them. The entry for B uses a random Guid, so B is recognised by
			// the Guid it answers with. Connects proves the connection to B went through the
			// proxy.
			RegistryKey key = FormMain.UserAppRegistryKey.CreateSubKey("OptionsProxy");
			key.SetValue("ProxyType", (int)type);
			key.SetValue("Host", "127.0.0.1");
			key.SetValue("Port", proxy.EndPoint.Port);
			key.SetValue("Login", "user");
			key.SetValue("Password", "secret");
			Node b = Node.Create();
			try {
				a = new UnetMan();
				a.Proxy = AppClass.GetProxy();
				a.Start();
				int portB = b.Start(true, false, 0);
				a.AddLiveEntry(Guid.NewGuid(), new IPEndPoint(IPAddress.Parse("127.0.0.1"), portB), null);
				Assert.True(Util.WaitFor(() => b.IsActive(a.MyGuid), 30));
				Assert.True(proxy.Connects.Contains(new IPEndPoint(IPAddress.Parse("127.0.0.1"), portB)));
				// A question goes to B over the proxied connection and B's answer comes back on it.
				a.Relay(new QueryTimePacket());
				Assert.True(Util.WaitFor(() => a.UnetDateTime != DateTime.MinValue, 10));
			} finally {
				FormMain.UserAppRegistryKey.DeleteSubKeyTree("OptionsProxy");
				b.Stop();
			}
		}

		/// <summary>
		/// Default connects directly through the IeProxy, Direct without a proxy.
		/// </summary>
		[Theory]
		[InlineData(ProxyType.Default)]
		[InlineData(ProxyType.Direct)]
		public void AnOutgoingConnectionNamesItsPeerAndIsClosedWhenThePeerCloses(ProxyType type) {
			FormMain.UserAppRegistryKey.CreateSubKey("OptionsProxy").SetValue("ProxyType", (int)type);
			// The listener plays the peer. Even without a proxy, the node names the peer's end
			// point in its request line. The Guid in the answer is not the one given to
			// AddLiveEntry, so the node must take the answered Guid as active.
			TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
			listener.Start();
			try {
				IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
				a = new UnetMan();
				a.Proxy = AppClass.GetProxy();
				a.Start();
				a.AddLiveEntry(Guid.NewGuid(), ep, null);
				Assert.True(Util.WaitFor(() => listener.Pending(), 30));
				using (Socket peer = listener.AcceptSocket()) {
					peer.ReceiveTimeout = 10000;
					NetworkStream stm = new NetworkStream(peer);
					Assert.Equal("POST http://" + ep + " HTTP/1.1", Utils.Ut.ReadOneLineFromStream(stm));
					Utils.Ut.ReadHttpHeader(stm);
					Guid guid = Guid.NewGuid();
					byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200\r\nUnet-Guid: " + guid + "\r\n\r\n");
					stm.Write(answer, 0, answer.Length);
					Assert.True(Util.WaitFor(() => Util.IsActive(a, guid), 10));
					// Once this end stops sending, the node closes its socket: what it still sends
					// is followed by the end of the stream.
					peer.Shutdown(SocketShutdown.Send);
					// The loop ends only when the node closes its side. If it does not, the 10 s
					// ReceiveTimeout makes Read throw.
					while (stm.Read(new byte[256], 0, 256) > 0) {}
				}
			} finally {
				listener.Stop();
				FormMain.UserAppRegistryKey.DeleteSubKeyTree("OptionsProxy");
			}
		}

		[Fact]
		public void TheSocks5UdpAssociationFindsThePublicPortAndUnwrapsWhatComesThroughIt() {
			ProxyServer proxy = new ProxyServer("user", "secret");
			Socks5Proxy socks5 = new Socks5Proxy(proxy.EndPoint);
			socks5.Login = "user";
			socks5.Password = "secret";
			a = new UnetMan();
			a.Proxy = socks5;
			a.Start();
			// The probe sent through the association tells the node its public UDP port.
			Assert.True(Util.WaitFor(() => proxy.RelayPort != 0 && a.TUClient.UdpClient.publicPort == proxy.RelayPort, 10));
			using (UdpClient raw = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0))) {
				a.AddLiveEntry(Guid.NewGuid(), null, (IPEndPoint)raw.Client.LocalEndPoint);
				raw.Client.ReceiveTimeout = 10000;
				MemoryStream ms = new MemoryStream();
				new QueryTimePacket().ToMsg().Write(new BinaryWriter(ms));
				raw.Send(ms.ToArray(), (int)ms.Length, new IPEndPoint(IPAddress.Parse("127.0.0.1"), proxy.RelayPort));
				// The relay wraps the query; the answer goes to the sender its header names.
				while (!(Util.Receive(raw) is TimePacket)) {}
			}
		}

		[Fact]
		public void ProxyRefusalsThrowTheirExceptions() {
			ProxyServer proxy = new ProxyServer("user", "secret");
			Socks5Proxy wrong = new Socks5Proxy(proxy.EndPoint);
			wrong.Login = "user";
			wrong.Password = "wrong";
			// A wrong password is refused during authentication. SOCKS4 to loopback port 1 is
			// expected to be refused by the proxy with code 91.
			Assert.Throws<ProxyException>(() => wrong.ConnectAndAuthenticate(new TcpClient()));
			Socks4Proxy socks4 = new Socks4Proxy();
			socks4.HostPort = new HostPort(proxy.EndPoint);
			Assert.Throws<ProxyException>(() => socks4.ConnectAndAuthenticate(new TcpClient(), new HostPort(new IPEndPoint(IPAddress.Loopback, 1))));

			Type[] expected = {typeof(Socks5GeneralFailureException), typeof(Socks5NotAllowedByRulesetException), typeof(Socks5NetworkUnreachableException),
				typeof(Socks5HostUnreachableException), typeof(Socks5RefusedException), typeof(Socks5TTLExpiredException),
				typeof(Socks5CommandNotSupportedException), typeof(Socks5AddressTypeNotSupportedException), typeof(Socks5Exception)};
			// Reply codes 1 to 8 map, in order, to the specific exceptions, and code 9 falls back
			// to plain Socks5Exception. A reply with version 4 also gives Socks5Exception. In the
			// success case, bytes 0x16, 0x91 make port 5777.
			for (int code = 1; code <= expected.Length; code++)
				Assert.IsType(expected[code - 1], Record.Exception(() => wrong.ReadReply(new BinaryReader(new MemoryStream(new byte[] {5, (byte)code, 0, 1})))));
			Assert.IsType<Socks5Exception>(Record.Exception(() => wrong.ReadReply(new BinaryReader(new MemoryStream(new byte[] {4, 0, 0, 1})))));
			Assert.Equal("127.0.0.1:5777", wrong.ReadReply(new BinaryReader(new MemoryStream(new byte[] {5, 0, 0, 1, 127, 0, 0, 1, 0x16, 0x91}))).ToString());
		}

		[Fact]
		public void ConnectionsToTheOwnGuidOrASecondOneAreRefused() {
			Start(true);
			// The node refuses its own Guid, and it refuses a second connection from a Guid that
			// is already active.
			using (RawPeer self = new RawPeer(port, a.MyGuid))
				Assert.Equal("HTTP/1.0 400", self.Status);
			using (RawPeer x = new RawPeer(port)) {
				Assert.True(Util.WaitFor(() => Util.IsActive(a, x.Guid), 10));
				using (RawPeer second = new RawPeer(port, x.Guid))
					Assert.Equal("HTTP/1.0 400", second.Status);
			}
			// Another loopback address on the node's own port leads the node to itself. That peer
			// is marked Bad, and the node's own Guid never becomes active.
			Peer peer = a.AddLiveEntry(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
			Assert.True(Util.WaitFor(() => peer.Bad, 30));
			Assert.False(Util.IsActive(a, a.MyGuid));
		}

		[Fact]
		public void QueriesAreAnsweredAndAMessageSeenTwiceIsProcessedOnce() {
			Start(false);
			Guid known = Guid.NewGuid();
			// The dummy end points on port 1 only serve to put this peer in the QueryPeers answer.
			a.AddLiveEntry(known, new IPEndPoint(IPAddress.Loopback, 1), new IPEndPoint(IPAddress.Loopback, 1));
			using (RawPeer x = new RawPeer(port)) {
				Msg query = x.Send(new QueryTimePacket());
				// The same Msg is sent twice. The next non-ping packet after the single TimePacket
				// must be the VersionPacket, which shows the repeated query was not answered
				// again.
				x.Send(query);
				x.Send(new QueryVersionPacket());
				Assert.IsType<TimePacket>(x.ReadNext());
				Assert.IsType<VersionPacket>(x.ReadNext());
				x.Send(new QueryStatPacket());
				Assert.Contains(a.MyGuid.ToString(), x.Read<StatPacket>().Stat);
				x.Send(new QueryPeersPacket());
				while (x.Read<PeerPacket>().ID != known) {}
			}
		}

		[Fact]
		public void APacketIsForwardedOnlyWhileItHasTTLLeft() {
			Start(true);
			using (RawPeer x = new RawPeer(port))
			using (RawPeer y = new RawPeer(port)) {
				Assert.True(Util.WaitFor(() => Util.IsActive(a, x.Guid) && Util.IsActive(a, y.Guid), 10));
				// "one" is sent first with TTL 1 and must not be forwarded. "seven" reaches y with
				// TTL 6 and Hops 1, one step of each for the single forwarding. It is the first
				// StatPacket y receives.
				StatPacket one = new StatPacket(), seven = new StatPacket();
				one.Stat = "ttl 1";
				one.Msg.TTL = 1;
				seven.Stat = "ttl 7";
				x.Send(one);
				x.Send(seven);
				StatPacket got = y.Read<StatPacket>();
				Assert.Equal("ttl 7", got.Stat);
				Assert.Equal(6, got.Msg.TTL);
				Assert.Equal(1, got.Msg.Hops);
			}
		}

		[Fact]
		public void InUdpModeANewPeerIsPingedFirstAndKeptActiveByPings() {
			Node b = Node.Create();
			try {
				// B runs in UDP mode. The raw socket is registered only by its UDP end point, and
				// the relay to it must begin with a ping.
				int portB = b.Start(false, false, 0);
				Start(false);
				using (UdpClient raw = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0))) {
					a.AddLiveEntry(Guid.NewGuid(), null, (IPEndPoint)raw.Client.LocalEndPoint);
					a.Relay(new QueryTimePacket());
					Assert.IsType<PingPacket>(Util.Receive(raw));
				}
				// B is given A's port. The assertion then finds B among A's active peers by a UDP
				// end point on the port B.Start returned.
				b.AddPeer(port);
				// A peer not heard from for three ping periods is dropped: only B's pings keep it.
				Thread.Sleep(3 * Params.PingPeriod * 1000 + 2000);
				lock (a.PeerMan)
					Assert.Contains(a.PeerMan.ActivePeers.ToArray(), p => ((Peer)p).UdpEndPoint != null && ((Peer)p).UdpEndPoint.Port == portB);
			} finally {
				b.Stop();
			}
		}
	}
}
