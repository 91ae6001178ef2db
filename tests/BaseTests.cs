/*
 * Unit tests of pieces that need no running network. Packets and account records are written with
 * Ut.ToArray and read back through Reader. Headers are parsed from an in-memory stream, addresses
 * are classified with Ut.IsGlobal, and signatures and encryption go through Cryptor. A small
 * threadable is run by a ThreadMan and fails on its first step.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Crypto;
using Mess;
using Unet;
using Utils;
using Xunit;

namespace Tests {
	public class BaseTests {
		/// <summary>
		/// Wraps bytes so that Packet.Deserialize or AccountInfo.Read consumes them from the first
		/// byte.
		/// </summary>
		static BinaryReader Reader(byte[] data) {
			return new BinaryReader(new MemoryStream(data));
		}

		[Fact]
		public void PacketsAndAccountInfoSurviveARoundTripWithNulls() {
			Guid id = Guid.NewGuid();
			// The null TCP end point checks that an absent field is read back as null.
			PeerPacket p = new PeerPacket(id, null, new IPEndPoint(IPAddress.Loopback, 5777));
			PeerPacket q = (PeerPacket)Packet.Deserialize(Reader(Ut.ToArray(p)));
			Assert.Equal(id, q.ID);
			Assert.Null(q.TcpEndPoint);
			Assert.Equal(p.UdpEndPoint, q.UdpEndPoint);

			AccountInfo ai = new AccountInfo();
			// Every string field gets a value so that only Data and Signature are left null for
			// the last two assertions.
			ai.FirstName = ai.LastName = ai.Email = ai.Homepage = ai.Country = ai.State = ai.City = "";
			ai.NickName = "Alice";
			ai.Birthday = new DateTime(1990, 5, 6);
			ai.PublicKey = new byte[] {1, 2, 3};
			AccountInfo back = new AccountInfo();
			back.Read(Reader(Ut.ToArray(ai)));
			Assert.Equal(ai.Guid, back.Guid);
			Assert.Equal("Alice", back.NickName);
			Assert.Equal(ai.Birthday, back.Birthday);
			Assert.Equal(ai.PublicKey, back.PublicKey);
			Assert.Null(back.Data);
			Assert.Null(back.Signature);
		}

		[Fact]
		public void ReadingTheHeaderLeavesTheFollowingBytesInTheStream() {
			// The X-Two line ends in a bare "\n" and its value holds a space. The blank line
			// "\r\n" ends the header, so the byte 7 after it must still be unread.
			MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes("HTTP/1.0 200\r\nUnet-Guid: abc\r\nX-Two: y z\n\r\n\u0007rest"));
			Assert.Equal("HTTP/1.0 200", Ut.ReadOneLineFromStream(ms));
			WebHeaderCollection headers = Ut.ReadHttpHeader(ms);
			Assert.Equal("abc", headers["Unet-Guid"]);
			Assert.Equal("y z", headers["X-Two"]);
			Assert.Equal(7, ms.ReadByte());
		}

		[Fact]
		public void OnlyPublicAddressesAreGlobal() {
			foreach (string s in new string[] {"127.0.0.1", "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.1.1", "169.254.1.1", "0.0.0.0", "255.255.255.255", "224.0.0.1"})
				Assert.False(Ut.IsGlobal(IPAddress.Parse(s)), s);
			foreach (string s in new string[] {"8.8.8.8", "172.32.0.1", "193.0.0.1"})
				Assert.True(Ut.IsGlobal(IPAddress.Parse(s)), s);
		}

		[Fact]
		public void ASignatureOverTamperedDataFails() {
			CryptoKeys keys = Cryptor.GenerateKeys();
			byte[] data = Encoding.UTF8.GetBytes("signed record");
			byte[] signature = Cryptor.Sign(keys.PrivateKey, data);
			Assert.True(Cryptor.Verify(keys.PublicKey, data, signature));
			// Flipping the lowest bit of one byte is enough to make verification fail.
			data[0] ^= 1;
			Assert.False(Cryptor.Verify(keys.PublicKey, data, signature));
		}

		[Fact]
		public void LongDataIsEncryptedAndOnlyTheRightKeyDecryptsIt() {
			CryptoKeys keys = Cryptor.GenerateKeys(), other = Cryptor.GenerateKeys();
			// The fixed seed makes the 5000 bytes the same on every run. Decrypting with another
			// key pair must throw a CryptographicException or a subclass of it.
			byte[] data = new byte[5000];
			new Random(1).NextBytes(data);
			byte[] encrypted = Cryptor.Encrypt(keys.PublicKey, data);
			Assert.Equal(data, Cryptor.Decrypt(keys.PrivateKey, encrypted));
			Assert.ThrowsAny<CryptographicException>(() => Cryptor.Decrypt(other.PrivateKey, encrypted));
		}

		/// <summary>
		/// The first VExecute throws and later ones return. ExceptionRaised collects what the
		/// ThreadMan reports, and the low SleepTime lets several steps pass within the wait.
		/// </summary>
		class FailingOnce : IThreadable, IExceptable {
			public int Steps;
			public ArrayList Errors = new ArrayList();

			public FailingOnce() {
				SleepTime = 10;
			}

			protected override void VExecute() {
				if (++Steps == 1)
					throw new InvalidOperationException("first step");
			}

			public void ExceptionRaised(Exception e) {
				Errors.Add(e);
			}
		}

		[Fact]
		public void AThreadableGoesOnAfterAStepThrowsAndReportsIt() {
			ThreadMan threadMan = new ThreadMan();
			FailingOnce t = new FailingOnce();
			threadMan.Add(t);
			// More than three steps show that stepping went on after the throw in step 1.
			Assert.True(Util.WaitFor(() => t.Steps > 3, 10));
			threadMan.Stop();
			// Exactly one error is reported, and it is the one thrown in step 1.
			Assert.Equal("first step", Assert.IsType<InvalidOperationException>(Assert.Single(t.Errors)).Message);
		}
	}
}
