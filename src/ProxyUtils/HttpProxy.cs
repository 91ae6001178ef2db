/*
 * Sends the request through an HTTP proxy by connecting to the proxy's endpoint and writing a
 * request line that carries the full target.
 */
using System.Net;
using System.Net.Sockets;

namespace ProxyUtils
{
    public class HttpProxy : Proxy
    {
        public override void ConnectHTTPGet(TcpClient client, HostPort hp, string[] headers)
        {
            client.Connect(EndPoint);
            WriteHTTPGet(client.GetStream(), hp, headers);
        }
    }
}
