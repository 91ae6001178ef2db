/*
 * Names the three cipher choices: RSA, which is asymmetric, and the symmetric Rijndael and
 * TripleDES.
 */
using System.Security.Cryptography;

namespace Crypto {
	public enum Scheme {
		RSA, Rijndael, TripleDES
	}
}
