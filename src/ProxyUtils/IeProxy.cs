/*
 * Connects to the target host's own endpoint, resolved by HostPort.GetEndPoint, and writes the
 * request on that connection. The other branch instead connects to the host and port of a proxy
 * URI.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ProxyUtils
{
    public class IeProxy : Proxy
    {
        public override void ConnectHTTPGet(TcpClient client, HostPort hp, string[] headers)
        {
            Uri uri = null;
            if (uri != null)
            {
                // IPAddress.Parse accepts only a literal address, so a proxy URI naming its host
                // by name would throw here.
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port);
                client.Connect(ep);
                WriteHTTPGet(client.GetStream(), hp, headers);
            }
            else
            {
                client.Connect(hp.GetEndPoint());
                WriteHTTPGet(client.GetStream(), hp, headers);
            }

        }
    }
}
