/*
 * Holds the persisted account data: the own profile with its keys, contacts and SHA-1 hashes of
 * handled payloads, plus the table of known accounts. Profile.Process decrypts a payload meant for
 * this account and runs the packet inside it. Only after that succeeds is the hash recorded, so a
 * repeated payload is answered with a signed confirmation and not handled again.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using Crypto;


using Unet;

namespace Mess {

[Serializable]
class BlobComparer : IEqualityComparer {
	bool IEqualityComparer.Equals(object x, object y) {
		byte[] xx = (byte[])x, yy = (byte[])y;
		if (xx.Length != yy.Length)
			return false;
		for (int i=0; i<xx.Length; ++i)  
			if (xx[i] != yy[i])
				return false;
        return true;
	}

    public int GetHashCode(object x) {
		int sum = 0;
		byte[] xx = (byte[])x;
		for (int i=0; i<xx.Length; ++i) 
			sum += xx[i];
		return sum;		
	}
}		

[Serializable]
public class Profile {
	public AccountInfo AccountInfo;
	internal Scheme Scheme;
	internal byte[] PrivateKey;

	internal int CurrentHashNumber = 0;
	internal void Process(byte[] data, Messenger mess) {
		SHA1 sha1 = new SHA1Managed();
		byte[] hash = sha1.ComputeHash(data);
		lock (mess) {
			if (ReceivedHashes.Contains(hash)) 
				mess.UnetMan.Relay(new SignedPacket(new ConfirmationData(hash)));
			else {
                byte[] raw = Cryptor.Decrypt(PrivateKey, data);
				try {
					MessengerPacket packet = (MessengerPacket)Packet.Deserialize(new BinaryReader(new MemoryStream(raw)));
					packet.Process(mess);
					ReceivedHashes[hash] = ++CurrentHashNumber;
				} catch (NoAccountInfoException) {}
			}
		}
	}
	internal Hashtable ReceivedHashes = new Hashtable(new BlobComparer());
	public ArrayList ContactList = new ArrayList();
}

[Serializable]
public class AccountMan {
	internal Profile Profile;
	internal Hashtable HtAccount = new Hashtable();
}
}
