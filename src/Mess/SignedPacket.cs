/*
 * Wraps a serialized payload with the sender's Guid and a signature, and dispatches it on receipt.
 * Process decodes the payload by its leading type byte. For anything but account records, it looks
 * up the sender, requests the sender's record if it is unknown, verifies the signature against the
 * stored public key, and applies the payload to the sender's DataForAccount. Account records are
 * verified inside AccountInfoData instead.
 */
using System;
using System.Collections;
using System.IO;
using Crypto;
using Utils;

namespace Mess {

class SignedPacket : MessengerPacket {
	internal byte[] Data;
	internal Guid GuidFrom;
	internal byte[] Signature;

	public SignedPacket() {}
	/// <summary>
	/// Data holds the serialized payload, and Signature is made over exactly those bytes with the
	/// own private key.
	/// </summary>
	void Sign(FromData fromData) {
		Profile profile = Messenger.Instance.AccountMan.Profile;
        Signature = Cryptor.Sign(profile.PrivateKey, Data = Ut.ToArray(fromData));
	}
	internal SignedPacket(FromData fromData) {
		Profile profile = Messenger.Instance.AccountMan.Profile;
		GuidFrom = profile.AccountInfo.Guid;
		Sign(fromData);
	}
	/// <summary>
	/// Reuses the record's stored Data and Signature unchanged, so no private key is needed; this
	/// is how stored records of other accounts are resent.
	/// </summary>
	internal SignedPacket(AccountInfo ai) {
		Data = ai.Data;
		GuidFrom = ai.Guid;
		Signature = ai.Signature;
	}

	public override void Read(BinaryReader r) {
		base.Read(r);

		Data = Ut.ReadByteArray(r);		
		GuidFrom = Ut.ReadGuid(r);
		Signature = Ut.ReadByteArray(r);
	}

	public override void Write(BinaryWriter w) {
		w.Write(Messenger.PACKET_SIGNED);

		Ut.Write(w, Data);
		Ut.Write(w, GuidFrom);
		Ut.Write(w, Signature);
	}

	/// <summary>
	/// The type byte is consumed here, before fromData.Read; an unknown type byte yields null.
	/// </summary>
	FromData GetFromData() {
		BinaryReader r = new BinaryReader(new MemoryStream(Data));

		byte typ = r.ReadByte();
		FromData fromData;
		switch (typ) {
		case FromData.TEXT_DATA:
			fromData = new TextData();
			break;
		case FromData.ACCOUNTINFO_DATA:
			fromData = new AccountInfoData();
			break;
		case FromData.STATE_DATA:
			fromData = new StateData();
			break;
		case FromData.CONFIRMATION_DATA:
			fromData = new ConfirmationData();
			break;
		default:
			return null;
		}		
		fromData.Read(r);
		return fromData;
	}

	internal override void Process(Messenger mess) {
		FromData fromData = GetFromData();
		// An unknown payload type is dropped, as UnetMan drops an unknown packet.
		if (fromData == null)
			return;
		if (!(fromData is AccountInfoData)) {
			DataForAccount data;
			lock (mess)
				data = (DataForAccount)mess.AccountMan.HtAccount[GuidFrom];
			// Requests the sender's record and throws. Profile.Process catches the exception
			// without recording the hash, so a later copy of the payload can be handled again.
			if (data == null) {
				mess.UnetMan.Relay(new QueryAccountInfoPacket(GuidFrom));
				throw new NoAccountInfoException();
			}

			AccountInfo ai = data.AccountInfo;
			// Set before verification, so even a packet that later fails the signature check
			// updates this time, and the account is no longer waiting for a ping answer.
			ai.TimeLastReceived = DateTime.Now;
			ai.Pinged = false;

            if (!Cryptor.Verify(ai.PublicKey, Data, Signature))
				throw new Exception("Invalid signature");

			// Sender-specific work such as state and confirmations runs first, then the
			// payload-level work below.
			lock (mess)
				fromData.Process(data);
		}
		lock (mess)
			fromData.Process(this);

		base.Process(mess);
	}
}

/// <summary>
/// Subclasses override Process(SignedPacket) for per-packet work or Process(DataForAccount) for
/// work on the sender's entry; the latter is never called for AccountInfoData.
/// </summary>
[Serializable]
abstract class FromData : IWritable {
	public const byte TEXT_DATA = 0;
	public const byte ACCOUNTINFO_DATA = 1;
	public const byte STATE_DATA = 2;
	public const byte CONFIRMATION_DATA = 3;

	internal virtual void Process(SignedPacket signedPacket) {}
	internal virtual void Process(DataForAccount dfa) {}
}

[Serializable]
class TextData : FromData {
	internal DateTime DateTime;
	internal string Text;
	internal Guid GuidTo;

	public override void Read(BinaryReader r) {
		base.Read(r);
		
		DateTime = Ut.ReadDateTime(r);		
		Text = r.ReadString();
		GuidTo = Ut.ReadGuid(r);
	}

	public override void Write(BinaryWriter w) {
		w.Write(TEXT_DATA);
		Ut.Write(w, DateTime);
		w.Write(Text);
		Ut.Write(w, GuidTo);
	}

	/// <summary>
	/// Rejects text whose signed recipient Guid is not this account. A sender not yet among the
	/// contacts is added as a temporary contact, which DeleteOldAccounts removes at the next start.
	/// </summary>
	internal override void Process(SignedPacket signedPacket) {
		Messenger mess = Messenger.Instance;
		if (GuidTo != mess.AccountMan.Profile.AccountInfo.Guid) 
			throw new Exception("Faked GuidTo");

		ContactInfo contactInfo = null;		
		ArrayList contactList = mess.AccountMan.Profile.ContactList;
		lock (mess) {			
			foreach (ContactInfo ci in contactList)
				if (ci.AccountInfo.Guid == signedPacket.GuidFrom) {
					contactInfo = ci;
					break;
				}
			if (contactInfo == null) {
				DataForAccount data = (DataForAccount)mess.AccountMan.HtAccount[signedPacket.GuidFrom];
				AccountInfo ai = data.AccountInfo;
				contactList.Add(contactInfo = new ContactInfo(ai));
				contactInfo.Temporary = true;
				mess.UpdateView();
			}
		}
		MessageHistoryItem item = new MessageHistoryItem();
		item.Text = Text;
		item.DateTime = DateTime;
		item.ReceivedItem = true;
		contactInfo.UnreadMessages.Add(item);
		mess.NotifyAboutMessage();
	}
}

[Serializable]
class AccountInfoData : FromData { 
	AccountInfo AccountInfo;

	public AccountInfoData() {}
	internal AccountInfoData(AccountInfo ai) {
		AccountInfo = ai;
	}

	public override void Read(BinaryReader r) {
		base.Read(r);

		AccountInfo = new AccountInfo();
		AccountInfo.Read(r);
	}

	public override void Write(BinaryWriter w) {
		w.Write(ACCOUNTINFO_DATA);
		AccountInfo.Write(w);
	}

	/// <summary>
	/// When the account is known, the record is verified with the stored public key, so a record
	/// signed with another key is rejected; an unknown account is checked against its own key. A
	/// known record is updated in place only if its UpdateTime is later. A new account is sent this
	/// node's current state.
	/// </summary>
	internal override void Process(SignedPacket signedPacket) {
		if (!signedPacket.GuidFrom.Equals(AccountInfo.Guid))
			throw new Exception("Faked AccountInfo");
		AccountInfo.Data = signedPacket.Data;
		AccountInfo.Signature = signedPacket.Signature;

		Messenger mess = Messenger.Instance;
		AccountInfo savedAccInfo = null;
		lock (mess) {
			DataForAccount data = (DataForAccount)mess.AccountMan.HtAccount[AccountInfo.Guid];
			if (!Cryptor.Verify(data != null ? data.AccountInfo.PublicKey : AccountInfo.PublicKey, signedPacket.Data, signedPacket.Signature))
				throw new Exception("Invalid signature");
			if (data != null) {
				if (AccountInfo.UpdateTime > data.AccountInfo.UpdateTime)
					(savedAccInfo = data.AccountInfo).CopyFrom(AccountInfo);
			} else {
				mess.AccountMan.HtAccount[AccountInfo.Guid] = new DataForAccount(savedAccInfo = AccountInfo);
				Profile prof = mess.AccountMan.Profile;
				if (prof != null) 
					mess.UnetMan.Relay(new SignedPacket(new StateData(prof.AccountInfo.AccountState)));
			}
		}
		if (savedAccInfo != null) 
			mess.AccountInfoReceived(savedAccInfo);		
	}
}

[Serializable]
class StateData : FromData {
	internal AccountState AccountState;

	public StateData() {}
	internal StateData(AccountState state) {
		AccountState = state;
	}

	public override void Read(BinaryReader r) {
		base.Read(r);

		AccountState = (AccountState)r.ReadByte();
	}

	public override void Write(BinaryWriter w) {
		w.Write(STATE_DATA);
		w.Write((byte)AccountState);
	}

	/// <summary>
	/// Stores the sender's new state. When that state is Online, every payload stored for the
	/// sender whose HtData value is not null is relayed again.
	/// </summary>
	internal override void Process(DataForAccount dfa) {
		Messenger mess = Messenger.Instance;

		dfa.AccountInfo.AccountState = AccountState;
		mess.StateChanged(dfa.AccountInfo);

		if (dfa.AccountInfo.AccountState == Mess.AccountState.Online)
			lock (mess) 
				foreach (DictionaryEntry entry in dfa.HtData)					
					if (entry.Value != null) 
						mess.UnetMan.Relay(new EncryptedPacket(dfa.AccountInfo.Guid, (byte[])entry.Value));			
	}
}

[Serializable]
class ConfirmationData : FromData { 
	byte[] Hash;

	internal ConfirmationData() {}
	internal ConfirmationData(byte[] hash) {
		Hash = hash;
	}

	public override void Read(BinaryReader r) {
		base.Read(r);

		Hash = Ut.ReadByteArray(r);
	}

	public override void Write(BinaryWriter w) {
		w.Write(CONFIRMATION_DATA);
		Ut.Write(w, Hash);
	}

	/// <summary>
	/// Marks the payload with this hash as delivered by nulling its HtData entry, which StateData
	/// then skips on resend.
	/// </summary>
	internal override void Process(DataForAccount dfa) {
		dfa.HtData[Hash] = null;
	}
}
}
