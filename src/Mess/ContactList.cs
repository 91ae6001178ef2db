/*
 * Holds per-contact data (history, unread messages, an optional local nickname) and per-account
 * data, and defines the base for messenger packets. Processing any messenger packet also sweeps
 * all known accounts: quiet online peers are pinged, and pinged peers still silent are marked
 * offline.
 */
using System;
using System.Collections;

using Utils;
using Unet;
using Crypto;

namespace Mess
{ 
	[Serializable]
	public abstract class HistoryItem
	{
		public DateTime DateTime;
		public bool ReceivedItem;

		protected HistoryItem ()
		{}
	}

	[Serializable]
	public class MessageHistoryItem : HistoryItem
	{
		public string Text;
		public MessageHistoryItem ()
		{}
	}

	/// <summary>
	/// Contains information about a person in the contact list
	/// </summary>
	[Serializable]
	public class ContactInfo
	{
		public AccountInfo AccountInfo;
		public ArrayList History = new ArrayList ();
		public ArrayList UnreadMessages = new ArrayList ();


		string nickName;
		public string NickName 
		{
			get 
			{
				// Example: local name null and profile name "Bob" gives "Bob"; a local name of ""
				// gives "Unknown"; if both are null, null is returned.
				string name = nickName != null? nickName: AccountInfo.NickName;
				if (name == "")
					name = "Unknown";
				return name;
			}
			set {nickName = value;}
		}

		public bool Temporary;
		
		public ContactInfo (AccountInfo ai)
		{
			this.AccountInfo = ai;
		}
	} 


	abstract class MessengerPacket : Packet
	{
		internal virtual void Process (Messenger mess)
		{
			// A peer silent longer than MessengerPingTimeOut seconds is pinged; once pinged, more
			// than 20 seconds since its last received data marks it offline.
			DateTime timeNotInactive = DateTime.Now - TimeSpan.FromSeconds (Params.MessengerPingTimeOut);
			DateTime timeInactive = DateTime.Now - TimeSpan.FromSeconds (20);

			// check all peer accounts
			try 
			{
				AccountInfo ai;
				// The messenger lock is held for the whole sweep so accounts and states don't
				// change mid-iteration.
				lock (mess)
				{
					foreach (DictionaryEntry de in mess.AccountMan.HtAccount)
					{
						ai = ((DataForAccount)de.Value).AccountInfo;
						
						if (mess.AccountMan.Profile != null && ai == mess.AccountMan.Profile.AccountInfo)
							continue; // do not ping myself
						if (ai.AccountState != AccountState.Online)
							continue;
						
						if (ai.Pinged) // it already has been pinged, just need to check ping response
						{
							if (ai.TimeLastReceived < timeInactive) // was inactive for too long -> offline
							{
								ai.Pinged = false;
								ai.AccountState = AccountState.Offline;
								mess.StateChanged (ai);
							}
						}
						else if (ai.TimeLastReceived < timeNotInactive) // was quiet for too long -> ping
						{
							mess.UnetMan.Relay (new QueryAccountStatePacket (ai));
							ai.Pinged = true;
						}
					}
				}
			}
			catch (NoAccountInfoException)
			{}
		}
		
		public override void Process () 
		{
			Process (Messenger.Instance);
		}
	}

	[Serializable]
	public class DataForAccount
	{
		internal AccountInfo AccountInfo;
		/// <summary>
		/// Per-account data table whose keys are compared through BlobComparer.
		/// </summary>
		internal Hashtable HtData = new Hashtable (new BlobComparer ());
		
		internal DataForAccount (AccountInfo ai)
		{
			this.AccountInfo = ai;
		}
	}
}
