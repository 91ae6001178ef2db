/*
 * Handles background discovery and keep-alive. BroadcastClient sends a one-shot local broadcast of
 * our endpoints. MsgExecutor processes queued messages, tracks whether anything is arriving, and
 * pings or deactivates active peers. WebExecutor refreshes MyEndPoints from DNS, fetches peer
 * lists over HTTP, and on a new global address announces our public endpoints.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Utils;

namespace Unet {
 class BroadcastClient : UdpClient {
 	internal BroadcastClient() {
		Client.Bind(new IPEndPoint(0, 0));	//UdpClient.Client
 		}

	internal void Broadcast() {
		MemoryStream ms = new MemoryStream();
		BinaryWriter wr = new BinaryWriter(ms);
		// The layout is one marker byte, the endpoint count as an int, then each endpoint.
		wr.Write((byte)0xff);
		ArrayList adrs = UnetMan.Instance.MyEndPoints;	
		wr.Write(adrs.Count);
		foreach (IPEndPoint ep in adrs) 
			Ut.Write(wr, ep);
		byte[] bf = ms.ToArray();
		try {
			// Sent to NumberOfAlternatePorts consecutive ports from DefaultPort, so with 3 it goes
			// to DefaultPort, +1 and +2; the client is then closed, so it is used once.
			for (int i=0; i<Params.NumberOfAlternatePorts; i++) 
				Send(bf, bf.Length, new IPEndPoint(IPAddress.Broadcast, Params.DefaultPort+i));						
			}
		finally {
			Close();
			}
		}
	}

 class MsgExecutor : IThreadable {		
		internal MsgExecutor() {
			SleepTime = Params.PingPeriod * 1000;
			}

		protected override void VExecuteNonLoop() {			
			while (!bStop) {
				lock (UnetMan.Instance.QueueMsg)
					Monitor.Wait(UnetMan.Instance.QueueMsg, SleepTime);
				while (UnetMan.Instance.QueueMsg.Count != 0)
					UnetMan.Instance.Process((Msg)UnetMan.Instance.QueueMsg.Dequeue());

				// With PingPeriod 10, the node counts as connected if anything arrived within 30
				// s. A peer silent over 30 s is deactivated, and one not heard from or sent to in
				// 10 s is pinged.
				DateTime timeNotInactive = DateTime.Now - TimeSpan.FromMilliseconds(SleepTime);				
				DateTime timeInactive = DateTime.Now - TimeSpan.FromMilliseconds(SleepTime*3);
				bool connected = UnetMan.Instance.TimeLastReceived > timeInactive;
				if (UnetMan.Instance.Connected != connected)
					UnetMan.Instance.ConnectionStateChanged(connected);

				PeerMan pm = UnetMan.Instance.PeerMan;
				lock (pm) {
					// Backward iteration because Deactivate can remove the peer from ActivePeers.
					for (int i=pm.ActivePeers.Count-1; i >= 0; --i) {
						Peer p = (Peer)pm.ActivePeers[i];
						if (p.TimeLastReceived < timeInactive)
							p.Deactivate();
						else if (p.TimeLastReceived < timeNotInactive || p.TimeLastSent < timeNotInactive)
							p.Send(new PingPacket());
						}
					}
				}
			}		
		}

 class WebExecutor : IThreadable {
	DateTime dtPrev;
	bool bDownloaded, bBroadcasted;
	internal WebExecutor() {
		SleepTime = 5000;
		}

	void ReadFrom(string url) {
		bDownloaded = false;
		try {
			using (WebResponse response = UnetMan.RequestUrl(url))
			using (StreamReader rd = new StreamReader(response.GetResponseStream())) {
				string s;
				// Each listed host:port line becomes a live entry marked as a server, and
				// bDownloaded is set only if the whole read succeeds.
				while ((s = rd.ReadLine()) != null) 
					UnetMan.Instance.AddLiveEntry(Ut.ParseHostPort(s)).IsServer = true;
				}
			bDownloaded = true;
			}	
		catch (Exception) {
			if (bStop)
				Thread.Abort();
			}
		}
	
	protected override void VExecute() {
		int port = ((IPEndPoint)UnetMan.Instance.TUClient.UdpClient.Client.LocalEndPoint).Port;

		ArrayList newAddresses = new ArrayList();
		ArrayList endPoints = new ArrayList();
		foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
			endPoints.Add(new IPEndPoint(address, port));
			bool known = false;
			foreach (IPEndPoint ep in UnetMan.Instance.MyEndPoints)
				if (ep.Address.Equals(address)) {
					known = true;
					break;
					}
			if (!known)
				newAddresses.Add(address);
			}
		UnetMan.Instance.MyEndPoints = endPoints;

		if (!bBroadcasted) {
			bBroadcasted = true;
			new BroadcastClient().Broadcast();
			}

		// Reads as (new addresses and no successful download) or period elapsed; dtPrev starts at
		// DateTime.MinValue, so the first run always fetches.
		if (newAddresses.Count != 0 && !bDownloaded || DateTime.Now - dtPrev > TimeSpan.FromSeconds(Params.WebRequestPeriod)) {
			UnetMan.Instance.PeerMan.MakeAllGood();
			dtPrev = DateTime.Now;

			ReadFrom("http://www.peerlist.example/p2p/peers.txt");
			ReadFrom("http://www.peerhub.example/p2p/peers.txt");
			}
		
		foreach (IPAddress address in newAddresses) {
			if (Ut.IsGlobal(address)) {
				IPEndPoint ep = UnetMan.Instance.TUClient.TcpClient.PublicEndPoint,
					       epUdp = UnetMan.Instance.TUClient.UdpClient.PublicEndPoint;
				if (ep != null && epUdp != null) {
					// One of the two hosts is chosen with roughly even odds, and our public TCP
					// endpoint is sent in the query string.
					string url = new Random((int)DateTime.Now.Ticks).Next() < int.MaxValue/2 ? "http://www.peerlist.example" : "http://www.peerhub.example";
						url = string.Format("{0}/p2p/addpeer.cgi?{1}", url, ep);

					UnetMan.Instance.Relay(new PeerPacket(UnetMan.Instance.MyGuid, ep, epUdp));
					try {
						UnetMan.RequestUrl(url).Close();
						}
					catch (WebException) {
						if (bStop)
							Thread.Abort();
						}
					}
				}
			}
		}
	}
}
