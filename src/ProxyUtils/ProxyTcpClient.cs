/*
 * Accepts inbound TCP connections and opens outbound ones, optionally through a proxy, using an
 * HTTP GET handshake. Bind starts a listener on all local addresses and hands it to a worker. The
 * worker's accepted sockets come back through Incoming to OnIncoming subscribers. ConnectGet
 * performs the outbound handshake and returns the reply headers, and SignalStop then Join shut the
 * worker down.
 */
namespace ProxyUtils {
	using System;
	using System.Net;
	using System.Net.Sockets;
	using Utils;
	using System.Runtime.CompilerServices;

	public class ProxyTcpClient : TcpClient {
		public Proxy Proxy;

		ThreadMan ThreadMan = new ThreadMan();

		internal TcpListener TcpListener;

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
			
		public delegate void IncomingHandler(TcpClientEx client);
		event IncomingHandler onIncoming;
		public event IncomingHandler OnIncoming {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				onIncoming += value;
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				onIncoming -= value;
				}
			}	

		internal void Incoming(TcpClientEx client) {		
			if (onIncoming != null)
				onIncoming(client );
			}


		/// <summary>
		/// Succeeds only when the status line's second field, split on spaces or tabs, is "200", as
		/// in "HTTP/1.0 200"; otherwise it throws ConnectException, and on success the rest of the
		/// header block is read and returned.
		/// </summary>
		public WebHeaderCollection ConnectGet(TcpClient tc, IPEndPoint ep, string[] headers) {
			if (Proxy != null)
				Proxy.ConnectHTTPGet(tc, new HostPort(ep), headers);
			else {
				tc.Connect(ep);
				Proxy.WriteHTTPGet(tc.GetStream() , new HostPort(ep), headers);
				}	
			NetworkStream rd = tc.GetStream();
			string[] ss = Ut.ReadOneLineFromStream(rd).Split(' ', '\t');
			if (ss.Length < 2 || ss[1] != "200")
				throw new ConnectException();
			return Ut.ReadHttpHeader(rd);
			}
		
		
		public void Bind(int port) {
			TcpListener = new TcpListener(IPAddress.Any, port);
			TcpListener.Start();
			ThreadMan.Add(new TcpListenerThreadable(this));
			}


		/// <summary>
		/// Needs Bind to have run, since the port comes from the listener; returns null when no
		/// global address is found.
		/// </summary>
		public IPEndPoint PublicEndPoint {
			get {		
				IPAddress addr = Ut.GetGlobalIPAddress();
				return addr != null ? new IPEndPoint(addr, ((IPEndPoint)TcpListener.LocalEndpoint).Port) : null;
				}
			}

		internal void ExceptionRaised(Exception e) {
			if (onException != null)
				onException(e);
			}

		public void SignalStop() {
			ThreadMan.SignalStop();
			}

		public void Join() {
			ThreadMan.Join();
			}

		}
	}
