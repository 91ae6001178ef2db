/*
 * Carries a payload encrypted for one account. The node that owns the account decrypts it through
 * its profile. Every other node that knows the target account stores the payload under its SHA-1
 * hash, so that StateData can resend it when that account comes Online.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Utils;

namespace Mess {

class EncryptedPacket : MessengerPacket {
	internal Guid GuidTo;
	internal byte[] Data;

	public EncryptedPacket() {}
	internal EncryptedPacket(Guid guid, byte[] data) {
		GuidTo = guid;
		Data = data;
	}

	public override void Read(BinaryReader r) {
		base.Read(r);

		Data = Ut.ReadByteArray(r);
		GuidTo = Ut.ReadGuid(r);
	}

	public override void Write(BinaryWriter w) {
		w.Write(Messenger.PACKET_ENCRYPTED);

		Ut.Write(w, Data);
		Ut.Write(w, GuidTo);
	}


	internal override void Process(Messenger mess) {
		if (mess.AccountMan.Profile != null && mess.AccountMan.Profile.AccountInfo.Guid == GuidTo)  {			
			Msg.DisableRelay = true;			
			mess.AccountMan.Profile.Process(Data, mess);
		} else {
			DataForAccount dfa;
			lock (mess) {
				dfa = (DataForAccount)mess.AccountMan.HtAccount[GuidTo];
				if (dfa != null) {
					SHA1 sha1 = new SHA1Managed();
					byte[] h = sha1.ComputeHash(Data);
					if (dfa.HtData.Contains(h)) {
						// A null entry was set by ConfirmationData, which means this payload is
						// already delivered.
						if (dfa.HtData[h] == null)
							Msg.DisableRelay = true;
					} else {
						dfa.HtData[h] = Data;
					}
				}
			}
		}
		base.Process(mess);
	}
}
}
