// Stand-in for the web servers the program asks for, which are not on this machine: the peer
// lists (/p2p/peers.txt, /p2p/addpeer.cgi?host:port) and the update feed (/xml/p2pmess.xml).
// It serves them on a loopback port for whatever host a request names, so the program reaches
// it as an HTTP proxy through the http_proxy setting.
// Usage: WebStandIn.exe PORT [--peer host:port]... [--version 1.2.3] [--download URL]
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

class WebStandIn {
	static ArrayList Peers = new ArrayList();
	static string Version = "1.0.0", Download = "http://localhost/";

	static void Main(string[] args) {
		for (int i=1; i+1<args.Length; i+=2) {
			if (args[i] == "--peer")
				Peers.Add(args[i+1]);
			else if (args[i] == "--version")
				Version = args[i+1];
			else if (args[i] == "--download")
				Download = args[i+1];
		}
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		for (;;) {
			using (TcpClient client = listener.AcceptTcpClient()) {
				try {
					Serve(client.GetStream());
				} catch (Exception e) {
					Console.WriteLine(e.Message);
				}
			}
		}
	}

	/// <summary>
	/// Answers one request; the request line may name the whole URL, as it does through a proxy.
	/// </summary>
	static void Serve(NetworkStream stm) {
		StreamReader r = new StreamReader(stm, Encoding.ASCII);
		string[] request = r.ReadLine().Split(' ');
		while (r.ReadLine() != "") {}
		string path = request[1];
		if (path.StartsWith("http://"))
			path = path.Substring(path.IndexOf('/', 7));
		Console.WriteLine(path);
		string body, type = "text/plain";
		if (path.StartsWith("/p2p/addpeer.cgi?")) {
			lock (Peers)
				if (!Peers.Contains(path.Substring(17)))
					Peers.Add(path.Substring(17));
			body = "OK\n";
		} else if (path == "/p2p/peers.txt") {
			lock (Peers)
				body = string.Join("\n", (string[])Peers.ToArray(typeof(string))) + "\n";
		} else if (path == "/xml/p2pmess.xml") {
			type = "text/xml";
			body = "<?xml version=\"1.0\"?>\n<XML_DIZ_INFO><Program_Info><Program_Version>" + SecurityElement(Version)
				+ "</Program_Version></Program_Info><Web_Info><Download_URLs><Primary_Download_URL>" + SecurityElement(Download)
				+ "</Primary_Download_URL></Download_URLs></Web_Info></XML_DIZ_INFO>\n";
		} else {
			Write(stm, "404 Not Found", type, "Not found\n");
			return;
		}
		Write(stm, "200 OK", type, body);
	}

	static string SecurityElement(string s) {
		return System.Security.SecurityElement.Escape(s);
	}

	static void Write(Stream stm, string status, string type, string body) {
		byte[] data = Encoding.ASCII.GetBytes(body);
		byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: " + type
			+ "\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
		stm.Write(head, 0, head.Length);
		stm.Write(data, 0, data.Length);
	}
}
