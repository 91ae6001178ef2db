/*
 * A test proxy whose port comes from the system. The constructor starts an accept loop, and each
 * connection is then served on its own background thread. Every thread swallows its exceptions, so
 * a closed socket ends only that thread, and none of them keeps the process alive. Connects
 * records each target reached on a client's behalf, so tests can prove traffic went through the
 * proxy. RelayPort is set once a UDP association opens.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests {
	/// <summary>
	/// A proxy on loopback for the tests, told by the first byte: SOCKS4 CONNECT; SOCKS5 with user
	/// name and password, CONNECT, BIND and UDP ASSOCIATE; else an HTTP request line naming the
	/// whole URL, whose request goes on to that host and port.
	/// </summary>
	public class ProxyServer {
		TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
		string login, password;
		public ArrayList Connects = ArrayList.Synchronized(new ArrayList());
		public int RelayPort;

		public ProxyServer(string login, string password) {
			this.login = login;
			this.password = password;
			listener.Start();
			Run(() => { for (;;) { TcpClient c = listener.AcceptTcpClient(); Run(() => Serve(c)); } });
		}

		public IPEndPoint EndPoint { get { return (IPEndPoint)listener.LocalEndpoint; } }

		static void Run(ThreadStart body) {
			Thread t = new Thread(() => { try { body(); } catch (Exception) {} });
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// Writes a SOCKS5 success reply: version 5, status 0, a reserved byte, address type 1
		/// (IPv4), the four address bytes and the port high byte first. For example, port 5777
		/// becomes 0x16, 0x91.
		/// </summary>
		static void Reply(BinaryWriter w, IPEndPoint ep) {
			w.Write(new byte[] {5, 0, 0, 1});
			w.Write(ep.Address.GetAddressBytes());
			w.Write(new byte[] {(byte)(ep.Port >> 8), (byte)ep.Port});
		}

		TcpClient Connect(IPEndPoint target) {
			TcpClient t = new TcpClient();
			t.Connect(target);
			Connects.Add(target);
			return t;
		}

		static void Pipe(Stream s, TcpClient t) {
			// Target-to-client copying runs on a new thread, and client-to-target copying runs
			// here until the client stops sending.
			Run(() => t.GetStream().CopyTo(s));
			s.CopyTo(t.GetStream());
		}

		void Serve(TcpClient client) {
			Stream s = client.GetStream();
			BinaryReader r = new BinaryReader(s);
			BinaryWriter w = new BinaryWriter(s);
			int version = s.ReadByte();
			if (version == 4) {
				// After the version byte, SOCKS4 sends the command, a two-byte port and four IPv4
				// bytes. The null-terminated user id that follows is skipped. request[0] is never
				// read, so every request is handled as CONNECT. The 8-byte reply carries 90 if the
				// connection was made and 91 if it was not.
				byte[] request = r.ReadBytes(7);
				while (r.ReadByte() != 0) {}
				TcpClient t = null;
				try {
					t = Connect(new IPEndPoint(new IPAddress(new byte[] {request[3], request[4], request[5], request[6]}), request[1] << 8 | request[2]));
				} catch (SocketException) {}
				w.Write(new byte[] {0, (byte)(t != null ? 90 : 91), 0, 0, 0, 0, 0, 0});
				if (t != null)
					Pipe(s, t);
				return;
			}
			if (version != 5) {
				string head = (char)version + Utils.Ut.ReadOneLineFromStream(s) + "\r\n" + Utils.Ut.ReadHttpHeader(s);
				string[] hostPort = head.Split(' ')[1].Substring(7).Split(':');
				TcpClient t = Connect(new IPEndPoint(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1])));
				byte[] data = Encoding.ASCII.GetBytes(head);
				t.GetStream().Write(data, 0, data.Length);
				Pipe(s, t);
				return;
			}
			// The greeting's method list is skipped, and method 2 (user name and password) is
			// always chosen. The non-short-circuit & reads the password even after a wrong login,
			// which keeps the stream in step.
			r.ReadBytes(r.ReadByte());
			w.Write(new byte[] {5, 2});
			r.ReadByte();
			bool ok = new string(r.ReadChars(r.ReadByte())) == login & new string(r.ReadChars(r.ReadByte())) == password;
			w.Write(new byte[] {1, (byte)(ok ? 0 : 1)});
			if (!ok) {
				client.Close();
				return;
			}
			// The request is version, command, reserved and address type, followed by only an IPv4
			// address and a two-byte port. Command 1 is CONNECT, 2 is BIND, and anything else is
			// UDP ASSOCIATE.
			byte cmd = r.ReadBytes(4)[1];
			IPEndPoint target = new IPEndPoint(new IPAddress(r.ReadBytes(4)), r.ReadByte() << 8 | r.ReadByte());
			if (cmd == 1) {
				TcpClient t = Connect(target);
				Reply(w, (IPEndPoint)t.Client.LocalEndPoint);
				Pipe(s, t);
			} else if (cmd == 2) {
				// Replies with the address of a fresh listener, then reads one more byte from the
				// client.
				TcpListener bound = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
				bound.Start();
				Reply(w, (IPEndPoint)bound.LocalEndpoint);
				r.ReadByte();
			} else
				Relay(w);
		}

		/// <summary>
		/// The first sender is the client: its datagrams go, unwrapped, where their header says;
		/// all others come back to it wrapped.
		/// </summary>
		void Relay(BinaryWriter w) {
			// A SOCKS5 UDP header for IPv4 is 10 bytes: two reserved, fragment, address type, four
			// address bytes and a two-byte port. That is why the destination is read from bytes
			// 4–9. The loop keeps this thread, so the TCP control connection is never closed.
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0));
			RelayPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
			Reply(w, (IPEndPoint)udp.Client.LocalEndPoint);
			IPEndPoint clientEP = null;
			for (;;) {
				IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
				byte[] data = udp.Receive(ref from);
				if (clientEP == null)
					clientEP = from;
				if (from.Equals(clientEP)) {
					byte[] payload = new byte[data.Length - 10];
					Array.Copy(data, 10, payload, 0, payload.Length);
					udp.Send(payload, payload.Length, new IPEndPoint(new IPAddress(new byte[] {data[4], data[5], data[6], data[7]}), data[8] << 8 | data[9]));
				} else {
					byte[] wrapped = ProxyUtils.Socks5Proxy.CreatePacket(data, from);
					udp.Send(wrapped, wrapped.Length, clientEP);
				}
			}
		}
	}
}
