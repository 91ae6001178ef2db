/*
 * Keeps RSA keys as exported CSP blobs, signs and verifies with SHA-1, and encrypts data of any
 * length into one self-contained output. Encrypt and Decrypt must agree on its layout: a 32-bit
 * length, the RSA-sealed Rijndael key and IV joined into one array, then the Rijndael ciphertext.
 * The private blob from GenerateKeys goes to Sign and Decrypt, the public one to Verify and
 * Encrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Crypto {
	public class CryptoKeys {
		public Scheme Scheme;
		public byte[] PrivateKey;
		public byte[] PublicKey;
	}

	/// <summary>
	/// RSA key pairs kept as CSP blobs, SHA-1 signatures, and encryption of data of any length: a
	/// fresh Rijndael key sealed with RSA, the data with that key.
	/// </summary>
	public class Cryptor {
		/// <summary>
		/// The caller owns the returned provider and must dispose it; each public method wraps it
		/// in using.
		/// </summary>
		static RSACryptoServiceProvider CreateRSA(byte[] key) {
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportCspBlob(key);
			return rsa;
		}

		public static CryptoKeys GenerateKeys() {
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
				CryptoKeys keys = new CryptoKeys();
				keys.Scheme = Scheme.RSA;
				// true includes the private parameters; false exports only the public ones.
				keys.PrivateKey = rsa.ExportCspBlob(true);
				keys.PublicKey = rsa.ExportCspBlob(false);
				return keys;
			}
		}

		public static byte[] Sign(byte[] privateKey, byte[] data) {
			using (RSACryptoServiceProvider rsa = CreateRSA(privateKey))
				return rsa.SignData(data, new SHA1CryptoServiceProvider());
		}

		public static bool Verify(byte[] publicKey, byte[] data, byte[] signature) {
			using (RSACryptoServiceProvider rsa = CreateRSA(publicKey))
				return rsa.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
		}

		public static byte[] Encrypt(byte[] publicKey, byte[] data) {
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			using (RijndaelManaged aes = new RijndaelManaged())
			using (RSACryptoServiceProvider rsa = CreateRSA(publicKey)) {
				// A fresh key and IV are made on each call; with the default 256-bit key and
				// 128-bit block the joined array is 32 + 16 = 48 bytes, sealed with OAEP padding
				// (the true).
				byte[] sealedKey = rsa.Encrypt(Combine(aes.Key, aes.IV), true);
				// The length prefix tells Decrypt where the sealed key ends, since its size
				// follows the RSA key size.
				w.Write(sealedKey.Length);
				w.Write(sealedKey);
				w.Write(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
			}
			return ms.ToArray();
		}

		public static byte[] Decrypt(byte[] privateKey, byte[] data) {
			BinaryReader r = new BinaryReader(new MemoryStream(data));
			byte[] keyIV;
			// Reads the length prefix, then that many bytes, and unseals them with the same OAEP
			// setting.
			using (RSACryptoServiceProvider rsa = CreateRSA(privateKey))
				keyIV = rsa.Decrypt(r.ReadBytes(r.ReadInt32()), true);
			using (RijndaelManaged aes = new RijndaelManaged()) {
				// The last 16 bytes are the IV, matching the 128-bit block; everything before them
				// is the key, 32 bytes for a 48-byte keyIV.
				byte[] key = new byte[keyIV.Length - 16], iv = new byte[16];
				Array.Copy(keyIV, key, key.Length);
				Array.Copy(keyIV, key.Length, iv, 0, 16);
				// Asking for data.Length bytes is more than can remain, so this returns all of the
				// ciphertext after the sealed key.
				byte[] rest = r.ReadBytes(data.Length);
				return aes.CreateDecryptor(key, iv).TransformFinalBlock(rest, 0, rest.Length);
			}
		}

		static byte[] Combine(byte[] a, byte[] b) {
			byte[] c = new byte[a.Length + b.Length];
			a.CopyTo(c, 0);
			b.CopyTo(c, a.Length);
			return c;
		}
	}
}
