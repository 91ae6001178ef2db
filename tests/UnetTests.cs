using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Unet;
using Xunit;

namespace Tests {
	public class UnetTests : IDisposable {
		UnetMan a;
		int port;

		UnetMan Start(bool useTcp) {
			a = new UnetMan();
			a.UseTcp = useTcp;
			a.Start();
			port = ((IPEndPoint)a.TUClient.TcpClient.TcpListener.LocalEndpoint).Port;
			return a;
		}

		public void Dispose() {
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
					Assert.True(Util.WaitFor(() => Util.IsActive(a, b.MyGuid) && b.IsActive(a.MyGuid), 60));
				} finally {
					b.Stop();
					web.Kill();
				}
			}
		}

		[Fact]
		public void AConnectionToTheOwnGuidIsRefusedAndThePeerMarkedBad() {
			Start(true);
			using (RawPeer self = new RawPeer(port, a.MyGuid))
				Assert.Equal("HTTP/1.0 400", self.Status);
			Peer peer = a.AddLiveEntry(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
			Assert.True(Util.WaitFor(() => peer.Bad, 30));
			Assert.False(Util.IsActive(a, a.MyGuid));
		}

		[Fact]
		public void QueriesAreAnsweredAndAMessageSeenTwiceIsProcessedOnce() {
			Start(false);
			Guid known = Guid.NewGuid();
			a.AddLiveEntry(known, new IPEndPoint(IPAddress.Loopback, 1), new IPEndPoint(IPAddress.Loopback, 1));
			using (RawPeer x = new RawPeer(port)) {
				Msg query = x.Send(new QueryTimePacket());
				x.Send(query);
				x.Send(new QueryVersionPacket());
				Assert.IsType<TimePacket>(x.ReadNext());
				Assert.IsType<VersionPacket>(x.ReadNext());
				x.Send(new QueryStatPacket());
				Assert.Contains(a.MyGuid.ToString(), x.Read<StatPacket>().Stat);
				x.Send(new QueryPeersPacket());
				Assert.Equal(known, x.Read<PeerPacket>().ID);
			}
		}

		[Fact]
		public void APacketIsForwardedOnlyWhileItHasTTLLeft() {
			Start(true);
			using (RawPeer x = new RawPeer(port))
			using (RawPeer y = new RawPeer(port)) {
				Assert.True(Util.WaitFor(() => Util.IsActive(a, x.Guid) && Util.IsActive(a, y.Guid), 10));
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
		public void InUdpModeAPeerIsActivatedByPing() {
			Start(false);
			Node b = Node.Create();
			try {
				b.Start(false, false, 0);
				b.AddPeer(port);
				Assert.True(Util.WaitFor(() => Util.IsActive(a, b.MyGuid), 30));
			} finally {
				b.Stop();
			}
		}
	}
}
