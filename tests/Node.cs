/*
 * Helpers for tests that need more than one node. Node runs a second UnetMan, with a Messenger if
 * asked, in a separate AppDomain. Because Node is a MarshalByRefObject, the test's calls reach it
 * through a proxy, and its methods pass only serialisable values. Util polls conditions while
 * pumping window messages and reads single datagrams. RawPeer plays a peer by hand over TCP. The
 * assembly attribute runs the tests one at a time, since several of them expect the default port
 * to be free.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Mess;
using Unet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	/// <summary>
	/// A second node, in an AppDomain of its own, started as FormMain starts one.
	/// </summary>
	public class Node : MarshalByRefObject {
		UnetMan unetMan;
		Mess.Messenger messenger;

		public static Node Create() {
			// The unique name keeps domains apart, and the copied setup information lets the new
			// domain load this test assembly. The node in it has its own static fields, such as
			// WebRequest.DefaultWebProxy and Messenger.Instance.
			AppDomain domain = AppDomain.CreateDomain("B" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
			return (Node)domain.CreateInstanceAndUnwrap(typeof(Node).Assembly.FullName, typeof(Node).FullName);
		}

		public int Start(bool useTcp, bool withMessenger, int webProxyPort) {
			if (webProxyPort != 0)
				WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", webProxyPort);
			unetMan = new UnetMan();
			unetMan.UseTcp = useTcp;
			if (withMessenger)
				messenger = new Mess.Messenger(unetMan);
			unetMan.Start();
			if (withMessenger)
				messenger.Create();
			return ((IPEndPoint)unetMan.TUClient.TcpClient.TcpListener.LocalEndpoint).Port;
		}

		public Guid MyGuid { get { return unetMan.MyGuid; } }

		public void AddPeer(int port) {
			// Only an end point is given, with no Guid, so the node learns the Guid from the
			// handshake.
			unetMan.AddLiveEntry(new IPEndPoint(IPAddress.Parse("127.0.0.1"), port));
		}

		/// <summary>
		/// Whether the peer at this port came from the web peer list.
		/// </summary>
		public bool IsServerPeer(int port) {
			// Locks the same PeerMan object that UnetMan code and Util.IsActive lock while walking
			// its lists.
			lock (unetMan.PeerMan)
				foreach (Peer p in unetMan.PeerMan.Peers)
					if (p.IsServer && p.TcpEndPoint.Port == port)
						return true;
			return false;
		}

		public bool IsActive(Guid id) {
			return Util.IsActive(unetMan, id);
		}

		public void CreateAccount(string nickName) {
			AccountInfo ai = new AccountInfo();
			ai.NickName = ai.FirstName = ai.LastName = ai.Email = ai.Homepage = ai.Country = ai.State = ai.City = "";
			ai.NickName = nickName;
			messenger.CreateAccount(ai);
		}

		public bool SendMessage(Guid account, string text) {
			// This returns false until this node holds the account's record, so callers retry it
			// inside WaitFor.
			DataForAccount data = (DataForAccount)messenger.AccountMan.HtAccount[account];
			if (data == null)
				return false;
			messenger.SendMessage(new ContactInfo(data.AccountInfo), text);
			return true;
		}

		public AccountState StateOf(Guid account) {
			// Throws if this node has no record for the account.
			return ((DataForAccount)messenger.AccountMan.HtAccount[account]).AccountInfo.AccountState;
		}

		public void Stop() {
			unetMan.Stop();
		}
	}

	public static class Util {
		public static bool IsActive(UnetMan man, Guid id) {
			lock (man.PeerMan)
				foreach (Peer p in man.PeerMan.ActivePeers)
					if (p.ID == id)
						return true;
			return false;
		}

		/// <summary>
		/// Waits for a condition, pumping this thread's window messages meanwhile.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds) {
			// The condition is checked at least once. After each miss, the deadline is checked,
			// then events are pumped and the thread waits 50 ms. DoEvents lets a FormMain on this
			// thread handle what the network threads post to it.
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition()) {
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return true;
		}

		/// <summary>
		/// The packet in the next datagram.
		/// </summary>
		public static Packet Receive(UdpClient udp) {
			IPEndPoint from = null;
			Msg m = new Msg();
			// Blocks until a datagram arrives or the socket's ReceiveTimeout ends the wait. Each
			// datagram holds one Msg.
			m.Read(new BinaryReader(new MemoryStream(udp.Receive(ref from))));
			return m.ToPacket();
		}

		public static string NewDataDir() {
			// Each call makes a new directory and points XDG_CONFIG_HOME at it. WindowTests
			// searches this directory for the program's .dat files.
			string dir = Path.Combine(Path.GetTempPath(), "mess-tests-" + Guid.NewGuid());
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
			return dir;
		}
	}

	/// <summary>
	/// A peer that speaks the wire protocol by hand: the Unet-Guid handshake, then messages.
	/// </summary>
	public class RawPeer : IDisposable {
		public Guid Guid = Guid.NewGuid();
		TcpClient client = new TcpClient();
		BinaryReader reader;
		BinaryWriter writer;
		public string Status;

		public RawPeer(int port) : this(port, Guid.NewGuid()) {}

		/// <summary>
		/// The handshake is an HTTP GET carrying a Unet-Guid header. The node answers with a status
		/// line, which is kept in Status (tests expect "HTTP/1.0 400" on refusal), and then a
		/// header. Reading that header leaves the stream at the first message. The 20 s timeout
		/// makes a read from a silent node throw instead of hanging.
		/// </summary>
		public RawPeer(int port, Guid guid) {
			Guid = guid;
			client.Connect(IPAddress.Loopback, port);
			client.ReceiveTimeout = 20000;
			Stream stm = client.GetStream();
			ProxyUtils.Proxy.WriteHTTPGet(stm, null, new string[] {"Unet-Guid: " + guid});
			Status = Utils.Ut.ReadOneLineFromStream(stm);
			Utils.Ut.ReadHttpHeader(stm);
			reader = new BinaryReader(stm);
			writer = new BinaryWriter(stm);
		}

		public Msg Send(Packet p) {
			Msg m = p.ToMsg();
			m.Write(writer);
			return m;
		}

		public void Send(Msg m) {
			m.Write(writer);
		}

		/// <summary>
		/// The next received packet that is not a ping.
		/// </summary>
		public Packet ReadNext() {
			for (;;) {
				Msg m = new Msg();
				m.Read(reader);
				Packet p = m.ToPacket();
				// The Msg is kept on the packet so that tests can check TTL and Hops.
				p.Msg = m;
				if (!(p is PingPacket))
					return p;
			}
		}

		/// <summary>
		/// Discards every packet of another type until one of type T arrives.
		/// </summary>
		public T Read<T>() where T : Packet {
			for (;;) {
				Packet p = ReadNext();
				if (p is T)
					return (T)p;
			}
		}

		public void Dispose() {
			client.Close();
		}
	}
}
