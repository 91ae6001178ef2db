/*
 * Runs the messenger on top of UnetMan: it registers itself as a service, restores saved accounts
 * and known peers from disk, maps packet type bytes to packet classes, and sends signed or
 * encrypted packets through UnetMan.Relay. Account state lives in AccountMan, and changes to it
 * are mostly made under a lock on this instance, which the packet classes also take. Create must
 * be called after construction to hook the events, and Dispose unhooks them.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using Crypto;
using Unet;
using Utils;

namespace Mess {
/// <summary>
/// Sorts oldest UpdateTime first, so DeleteOldAccounts considers the least recently updated
/// accounts first.
/// </summary>
internal class AccountUpdateDateComparer : IComparer {
	public int Compare(object x, object y) {
		return DateTime.Compare(((AccountInfo)x).UpdateTime, ((AccountInfo)y).UpdateTime);
	}
}

public class Messenger : IDisposable {	
	string GetDataFileDir() {
		// The trailing separator is needed because callers append file names by string
		// concatenation.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Sydevio\P2PMess\");						
	}
	internal AccountMan AccountMan = new AccountMan();

	public delegate void AccountInfoHandler(object o, AccountInfo ai);
	public delegate void ChangeContactStateHandler(object o, EventArgs e);

	/// <summary>
	/// Set in the constructor; the packet and payload classes reach the messenger through this
	/// static, so they see the instance constructed last.
	/// </summary>
	public static Messenger Instance;
	public UnetMan UnetMan;

	public Messenger(UnetMan unetMan) {
		(UnetMan = unetMan).Services.Add(Instance = this);

		// Tries p2pmess.dat first, which holds AccountMan and then the peer list. If any step
		// fails, it falls back to account.dat and registers the own account in HtAccount. If both
		// fail, the exceptions are swallowed.
		BinaryFormatter binaryf = new BinaryFormatter();	
		FileStream fs = null;
		try {
			fs = new FileStream(GetDataFileDir()+"p2pmess.dat", FileMode.Open, FileAccess.Read);
			
			AccountMan = (AccountMan)binaryf.Deserialize(fs);
			ArrayList peerList = (ArrayList)binaryf.Deserialize(fs);			
			foreach (Peer peer in peerList)  
				UnetMan.AddLiveEntry(peer.ID, peer.TcpEndPoint, peer.UdpEndPoint);
		} catch (Exception) {
			// Closed here because fs is reassigned below, and finally only closes the last stream.
			if (fs != null)
				fs.Close();
			try {
				fs = new FileStream(GetDataFileDir()+"account.dat", FileMode.Open, FileAccess.Read);
				AccountMan.Profile = (Profile)binaryf.Deserialize(fs);
				AccountMan.HtAccount[AccountMan.Profile.AccountInfo.Guid] = new DataForAccount(AccountMan.Profile.AccountInfo);
			} catch (Exception) {}
		} finally {
			if (fs != null)
				fs.Close();
		}		

		DeleteOldAccounts();	
		if (AccountMan.Profile != null)
			AccountMan.Profile.AccountInfo.AccountState = AccountState.Connecting;
	}

	/// <summary>
	/// Drops temporary contacts, then removes the oldest (Count minus Params.MaxSavedAccounts)
	/// accounts, skipping the own account and contacts without picking replacements. Example: 12
	/// accounts with a limit of 10 make the two oldest candidates; if one of them is a contact, 11
	/// remain.
	/// </summary>
	void DeleteOldAccounts() {
		ArrayList accInfos = new ArrayList();
		foreach (DictionaryEntry entry in AccountMan.HtAccount)
			accInfos.Add(((DataForAccount)entry.Value).AccountInfo);
		accInfos.Sort(new AccountUpdateDateComparer());
		if (AccountMan.Profile != null)
			for (int i=AccountMan.Profile.ContactList.Count-1; i>=0; --i) {
				ContactInfo ci = (ContactInfo)AccountMan.Profile.ContactList[i];
				if (ci.Temporary) 
					AccountMan.Profile.ContactList.RemoveAt(i);
			}
		for (int i=0; i<accInfos.Count-Params.MaxSavedAccounts; ++i) {
			AccountInfo ai = (AccountInfo)accInfos[i];
			if (AccountMan.Profile != null) {
				if (AccountMan.Profile.AccountInfo == ai)
					continue;
				bool isContact = false;
				foreach (ContactInfo ci in AccountMan.Profile.ContactList) 
					if (ci.AccountInfo == ai) {
						isContact = true;
						break;
					}
				if (isContact)
					continue;
			}
			AccountMan.HtAccount.Remove(ai.Guid);
		}
	}
	/// <summary>
	/// Writes p2pmess.dat in the order the constructor reads it, then account.dat as the fallback.
	/// AccountMan.Profile must not be null.
	/// </summary>
	public void Save() {
		String dir = GetDataFileDir();
		Directory.CreateDirectory(dir);

		BinaryFormatter binaryf = new BinaryFormatter();
		using (FileStream fs = new FileStream(dir+"p2pmess.dat", FileMode.Create, FileAccess.Write)) {
			lock (this)
				binaryf.Serialize(fs, AccountMan);
			ArrayList peerList = new ArrayList();
			// Only peers not marked Bad are saved; the list is built under the PeerMan lock.
			lock (UnetMan.Instance.PeerMan) 
				foreach (Peer peer in UnetMan.Instance.PeerMan.ActivePeers) 
					if (!peer.Bad)
						peerList.Add(peer);
			binaryf.Serialize(fs, peerList);
		}

		Profile savedProfile = new Profile();
		using (FileStream fs = new FileStream(GetDataFileDir()+"account.dat", FileMode.Create, FileAccess.Write)) {
			lock (this) {
				savedProfile.AccountInfo = AccountMan.Profile.AccountInfo;
				savedProfile.PrivateKey = AccountMan.Profile.PrivateKey;
				binaryf.Serialize(fs, savedProfile);
			}
		}
	}

	internal void NotifyAboutMessage() {
		if (OnNotifyAboutMessage != null)
			OnNotifyAboutMessage();
	}

    public void AccountInfoReceived(AccountInfo ai) {	
		if (OnAccountInfo != null)
			OnAccountInfo(this, ai);
	}

	public void InitialOnAccountInfo() {
		foreach (DictionaryEntry entry in AccountMan.HtAccount) 
			AccountInfoReceived(((DataForAccount)entry.Value).AccountInfo);
	}
	/// <summary>
	/// On connect, a Connecting own account becomes Online and its state is broadcast. On
	/// disconnect, any state but Offline falls back to Connecting. Either way, each contact's state
	/// is queried again; an Offline account stays Offline on connect, yet Offline is still
	/// broadcast.
	/// </summary>
	void OnConnectionStateChanged(bool connected) {		
		lock (this) {
			Profile prof = AccountMan.Profile;
			if (prof != null) {
				AccountInfo ai = prof.AccountInfo;
				if (connected) {	
					if (ai.AccountState == AccountState.Connecting) 
						ai.AccountState = AccountState.Online;
					SetState(ai.AccountState);
				} else { 
					if (ai.AccountState != AccountState.Offline) 
						ai.AccountState = AccountState.Connecting;
				}				
				foreach (ContactInfo ci in AccountMan.Profile.ContactList)
					UnetMan.Relay(new QueryAccountStatePacket(ci.AccountInfo));
				UpdateView();
			}
		}
	}

	internal void UpdateView() {
		if (OnChangeContactState != null)
			OnChangeContactState(null, null);	
	}
	internal const byte PACKET_SIGNED = 8;
	internal const byte PACKET_ENCRYPTED = 9;
	internal const byte PACKET_QUERYACCOUNTSTATE = 10;
	internal const byte PACKET_QUERYACCOUNTINFO = 11;

	void OnDeserializePacket(byte typ, BinaryReader r, ref Packet pack) {
		switch (typ) {
		case PACKET_SIGNED:				
			pack = new SignedPacket();
			break;
		case PACKET_ENCRYPTED:
			pack = new EncryptedPacket();
			break;
		case PACKET_QUERYACCOUNTSTATE:
			pack = new QueryAccountStatePacket();
			break;
		case PACKET_QUERYACCOUNTINFO:
			pack = new QueryAccountInfoPacket();
			break;
		}
	}

	/// <summary>
	/// Applies the current connection state at once, since no change event comes for a connection
	/// that is already up.
	/// </summary>
	public void Create() {	
		UnetMan.OnConnectionStateChanged += OnConnectionStateChanged;		
		Packet.DeserializePacket += OnDeserializePacket;		
		
		OnConnectionStateChanged(UnetMan.Connected);
		UpdateView();		
	}	

	void IDisposable.Dispose() {			
		Packet.DeserializePacket -= OnDeserializePacket;		
		UnetMan.OnConnectionStateChanged -= OnConnectionStateChanged;
	}	

	/// <summary>
	/// Puts the new public key into the AccountInfo before Sign, and replaces any existing Profile.
	/// </summary>
	public void CreateAccount(AccountInfo ai) {
        CryptoKeys keys = Cryptor.GenerateKeys();
		Profile prof = AccountMan.Profile = new Profile();
		prof.AccountInfo = ai;
		prof.Scheme = keys.Scheme;
		prof.PrivateKey = keys.PrivateKey;
		ai.PublicKey = keys.PublicKey;
		ai.Sign();
		ai.AccountState = AccountState.Connecting;		
			
		lock (this) 
			AccountMan.HtAccount[ai.Guid] = new DataForAccount(ai);
		
		AfterUpdateAccount();		
		OnConnectionStateChanged(UnetMan.Connected);
	}

	public void AfterUpdateAccount() {						   
		Save();
		UpdateView();
		UnetMan.Relay(new SignedPacket(AccountMan.Profile.AccountInfo));
	}

	/// <summary>
	/// Skips the own account and contacts already listed, so a contact is never added twice.
	/// </summary>
	public void AddToProfile(AccountInfo ai) {
		if (AccountMan.Profile.AccountInfo == ai) 
			return;
		lock (this) {
			foreach (ContactInfo ci in AccountMan.Profile.ContactList) 
				if (ci.AccountInfo == ai) 
					return;
			AccountMan.Profile.ContactList.Add(new ContactInfo(ai));
		}
	}
	public void DeleteFromProfile(ContactInfo ci) {
		lock (this)
			AccountMan.Profile.ContactList.Remove(ci);
	}

	/// <summary>
	/// Only broadcasts; the own AccountState is not changed here.
	/// </summary>
	public void SetState(AccountState state) {
		if (AccountMan.Profile != null) 
			UnetMan.Relay(new SignedPacket(new StateData(state)));
	}
	
	internal void SendTo(AccountInfo ai, SignedPacket m) { 
        // The serialized signed packet is encrypted with the recipient's public key, and
        // Profile.Process on the recipient decrypts it with the matching private key.
        EncryptedPacket e = new EncryptedPacket(ai.Guid, Cryptor.Encrypt(ai.PublicKey, Ut.ToArray(m)));		
		UnetMan.Relay(e);		
		e.Process();
	}

	public void SendMessage(ContactInfo ci, string s) {
		TextData data = new TextData();
		data.GuidTo = ci.AccountInfo.Guid;
		data.DateTime = DateTime.Now;
		data.Text = s;
		SendTo(ci.AccountInfo, new SignedPacket(data));				
		// Reuses the timestamp sent in the TextData; ReceivedItem stays unset, unlike incoming
		// items.
		MessageHistoryItem item = new MessageHistoryItem();
		item.Text = s;
		item.DateTime = data.DateTime;
		lock (this) 
			ci.History.Add(item);		
	}

	public void StateChanged(AccountInfo ai) {
		if (OnChangeContactState != null)
			OnChangeContactState(this, null);
	}

	public event AccountInfoHandler OnAccountInfo;
	public event EL.SimpleDelegateHandler OnNotifyAboutMessage;
	public event ChangeContactStateHandler OnChangeContactState;
}
}
