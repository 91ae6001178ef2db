/*
 * Two request packets relayed through the network. One asks the named account to broadcast its
 * current state, and only the node owning that account answers it. The other asks any node for the
 * signed account records it holds.
 */
using System;
using System.Collections;
using System.IO;
using Utils;

namespace Mess {

class QueryAccountStatePacket : MessengerPacket {
	Guid Guid;

	/// <summary>
	/// The parameterless constructor is used by OnDeserializePacket before Read fills the Guid.
	/// </summary>
	public QueryAccountStatePacket() {}
	internal QueryAccountStatePacket(AccountInfo ai) {
		Guid = ai.Guid;
	}
	
	public override void Read(BinaryReader r) {
		base.Read(r);
		
		Guid = Ut.ReadGuid(r);
	}
	
	public override void Write(BinaryWriter w) {
		w.Write(Messenger.PACKET_QUERYACCOUNTSTATE);
		Ut.Write(w, Guid);
	}
	
	internal override void Process(Messenger mess) {
		Profile prof = mess.AccountMan.Profile;
		if (prof != null && prof.AccountInfo.Guid == Guid) {
			// The answer is signed with the own private key, so receivers verify it against their
			// stored public key for this account.
			mess.UnetMan.Relay(new SignedPacket(new StateData(prof.AccountInfo.AccountState)));
		}			
		base.Process(mess);
	}
}
class QueryAccountInfoPacket : MessengerPacket {
	internal Guid Guid;

	public override void Read(BinaryReader r) {
		base.Read(r);
		
		Guid = Ut.ReadGuid(r);
	}
	
	public override void Write(BinaryWriter w) {
		w.Write(Messenger.PACKET_QUERYACCOUNTINFO);
		Ut.Write(w, Guid);
	}

	internal QueryAccountInfoPacket() {}
	internal QueryAccountInfoPacket(Guid guid) {
		Guid = guid;
	}
	
	/// <summary>
	/// An empty Guid asks for every known account, answered in one packet each that holds a signed
	/// record.
	/// </summary>
	internal override void Process(Messenger mess) {
		lock (mess) {
			if (Guid == Guid.Empty) {
				foreach (DictionaryEntry entry in mess.AccountMan.HtAccount) {
					// Entries without Data have no signed form to resend and are skipped.
					if (((DataForAccount)entry.Value).AccountInfo.Data != null)
						mess.UnetMan.Relay(new SignedPacket(((DataForAccount)entry.Value).AccountInfo));
				}
			} else {
				DataForAccount data = (DataForAccount)mess.AccountMan.HtAccount[Guid];
				if (data != null) {
					AccountInfo ai = data.AccountInfo;
					if (ai.Data != null) 
						mess.UnetMan.Relay(new SignedPacket(ai));
				}
			}
		}
		base.Process(mess);
	}
}
}
