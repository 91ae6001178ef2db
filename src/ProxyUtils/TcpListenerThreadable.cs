/*
 * Runs the accept loop for ProxyTcpClient: each accepted socket is wrapped and raised through
 * Incoming. Stop halts the listener, so a blocked accept ends with a SocketException, which is
 * swallowed.
 */
namespace ProxyUtils {
	using System.Net.Sockets;

	using Utils;


	class TcpListenerThreadable : IThreadable {
		ProxyTcpClient ProxyTcpClient;
			public TcpListenerThreadable(ProxyTcpClient client) {
			ProxyTcpClient = client;
			SleepTime = 0;
			}

		public override void Stop() {
			base.Stop();
			ProxyTcpClient.TcpListener.Stop();
			}

		protected override void VExecute() {
			Socket sok;
			try {		
				sok = ProxyTcpClient.TcpListener.AcceptSocket();
				} 
			catch (SocketException) {
				return;
				}
			ProxyTcpClient.Incoming(new TcpClientEx(sok));
			}

		}
	}
