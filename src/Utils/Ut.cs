/*
 * Shared helpers for the binary wire format, for reading lines and HTTP-style headers from a raw
 * stream, and for IP addresses. Each Read and Write pair must match byte for byte. Guids take 16
 * bytes and DateTime a 64-bit ToBinary value. Byte arrays carry an int32 length, and end points an
 * address-length byte, then the address and a 16-bit port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Utils {
	public class Ut {
		public static Guid ReadGuid(BinaryReader r) {
			return new Guid(r.ReadBytes(16));
			}

		public static void Write(BinaryWriter w, Guid g) {
			w.Write(g.ToByteArray());
			}

		public static DateTime ReadDateTime(BinaryReader r) {
			return DateTime.FromBinary(r.ReadInt64());
			}

		public static void Write(BinaryWriter w, DateTime dt) {
			w.Write(dt.ToBinary());
			}

		/// <summary>
		/// A length of -1 stands for null.
		/// </summary>
		public static byte[] ReadByteArray(BinaryReader r) {
			int n = r.ReadInt32();
			// Any negative length reads as null, not only -1.
			return n < 0 ? null : r.ReadBytes(n);
			}

		public static void Write(BinaryWriter w, byte[] ar) {
			if (ar == null)
				w.Write(-1);
			else {
				w.Write(ar.Length);
				w.Write(ar);
				}
			}

		/// <summary>
		/// The address length comes first; 0 stands for null.
		/// </summary>
		public static IPEndPoint ReadEndPoint(BinaryReader r) {
			byte n = r.ReadByte();
			if (n == 0)
				return null;
			IPAddress address = new IPAddress(r.ReadBytes(n));
			return new IPEndPoint(address, r.ReadUInt16());
			}

		public static void Write(BinaryWriter w, IPEndPoint ep) {
			if (ep == null) {
				w.Write((byte)0);
				return;
				}
			byte[] ar = ep.Address.GetAddressBytes();
			w.Write((byte)ar.Length);
			w.Write(ar);
			w.Write((ushort)ep.Port);
			}

		public static byte[] ToArray(IWritable o) {
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			o.Write(w);
			// Flush pushes the writer's buffered bytes into ms before they are copied out.
			w.Flush();
			return ms.ToArray();
			}

		public static void Throw() {
			throw new InvalidOperationException("Assertion failed");
			}

		public static bool Equals(byte[] a, byte[] b) {
			// Two nulls also compare as unequal.
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i=0; i<a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
			}

		/// <summary>
		/// Reads byte by byte, so whatever follows the line stays in the stream.
		/// </summary>
		public static string ReadOneLineFromStream(Stream stm) {
			StringBuilder sb = new StringBuilder();
			for (;;) {
				int b = stm.ReadByte();
				// A stream that ends before a newline throws rather than returning a partial line.
				if (b == -1)
					throw new EndOfStreamException();
				if (b == '\n')
					return sb.ToString();
				// Carriage returns are dropped, so both "\r\n" and "\n" end a line; each byte
				// becomes one char as it stands.
				if (b != '\r')
					sb.Append((char)b);
				}
			}

		public static WebHeaderCollection ReadHttpHeader(Stream stm) {
			WebHeaderCollection headers = new WebHeaderCollection();
			string s;
			// Reads up to the empty line that ends the header; a line with no colon, or one
			// starting with a colon, is skipped.
			while ((s = ReadOneLineFromStream(stm)) != "") {
				int i = s.IndexOf(':');
				if (i > 0)
					headers.Add(s.Substring(0, i).Trim(), s.Substring(i+1).Trim());
				}
			return headers;
			}

		public static bool IsGlobal(IPAddress address) {
			if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
				return false;
			if (address.AddressFamily == AddressFamily.InterNetworkV6)
				return !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6Multicast && !address.Equals(IPAddress.IPv6Any);
			byte[] ar = address.GetAddressBytes();
			// Rejects the IPv4 private and special ranges. These are 10/8, 172.16/12 (second byte
			// 16 to 31: 172.20 gives 20 & 0xf0 = 16, while 172.32 passes), 192.168/16, link-local
			// 169.254/16, and any first byte of 224 or more.
			return !(ar[0] == 10 || ar[0] == 172 && (ar[1] & 0xf0) == 16 || ar[0] == 192 && ar[1] == 168
				|| ar[0] == 169 && ar[1] == 254 || ar[0] >= 224);
			}

		public static IPAddress GetGlobalIPAddress() {
			// Returns the first address of this host that IsGlobal accepts, or null when none
			// does.
			foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
				if (IsGlobal(address))
					return address;
			return null;
			}

		/// <summary>
		/// Turns a "host:port" line of the peer list into an end point.
		/// </summary>
		public static IPEndPoint ParseHostPort(string s) {
			// Splitting at the last colon leaves any earlier colons in the host part; a string
			// with no colon gives i = -1, and Substring throws.
			int i = s.LastIndexOf(':');
			IPAddress address;
			if (!IPAddress.TryParse(s.Substring(0, i), out address))
				address = Dns.GetHostEntry(s.Substring(0, i)).AddressList[0];
			return new IPEndPoint(address, int.Parse(s.Substring(i+1)));
			}
		}
	}
