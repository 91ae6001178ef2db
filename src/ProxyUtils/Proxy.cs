/*
 * Base for the proxy kinds. It holds the proxy's address and credentials, caches the proxy
 * endpoint, and provides the request writer that every subclass calls once its connection is
 * ready.
 */
using System.Net;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ProxyUtils
{
    public abstract class Proxy
    {
        public static Proxy DefaultProxy;

        public string Login = "";
        public string Password = "";
        public HostPort HostPort;

        protected Proxy() : base()
        {
        }

        protected IPEndPoint endPoint;
        public IPEndPoint EndPoint
        {
            get
            {
                // Resolved once on first use and then cached, so later changes to HostPort are not
                // picked up. Socks5Proxy(IPEndPoint) fills endPoint directly, so HostPort may stay
                // null there.
                if (endPoint == null)
                    endPoint = HostPort.GetEndPoint();

                return endPoint;
            }
        }

        public abstract void ConnectHTTPGet(TcpClient client, HostPort hp, string[] headers);

        public static void WriteHTTPGet(Stream stm, HostPort hp, string[] headers)
        {
            // Flush sends the buffered text; the writer is never disposed, which leaves the stream
            // open for the response.
            StreamWriter sw = new StreamWriter(stm);
            sw.WriteLine("POST http://{0} HTTP/1.1", hp);
            foreach (string h in headers)
                sw.WriteLine(h);
            sw.WriteLine("Cache-control: no-store, no-cache");
            // The blank line ends the header block.
            sw.WriteLine();
            sw.Flush();
        }
    }
}
