/*
 * Describes one account's profile and its byte form. Write and Read stream the fields in one fixed
 * order. Sign rebuilds Data from the current fields and signs it with the local profile's private
 * key. CopyFrom overwrites every written field under the messenger lock.
 */
using System;
using System.IO;
using Utils;
using Crypto;

namespace Mess
{
	/// <summary>
	/// A class containing informations about a person
	/// </summary>
	[Serializable]
	public class AccountInfo : IWritable
	{
		public uint Uin;
		public Guid Guid = Guid.NewGuid ();
		public DateTime UpdateTime;

		// profile info
		public string NickName;
		public string FirstName;
		public string LastName;
		public string Email;
		public string Homepage;
		public string Country;
		public string State;
		public string City;
		public string UserInfo = "";
		public DateTime Birthday;
		public enum GenderEnum : byte { Undefined, Male, Female };
		public GenderEnum Gender;

		public byte[] PublicKey;
		internal byte[] Data; // all profile info, signed
		internal byte[] Signature;

		/// <summary>
		/// Runtime-only presence state: marked NonSerialized, left out by Write and not copied by
		/// CopyFrom.
		/// </summary>
		[NonSerialized]
		public AccountState AccountState;
		[NonSerialized]
		internal DateTime TimeLastReceived;
		[NonSerialized]
		internal bool Pinged;
		
		/// <summary>
		/// Stamps UpdateTime with the local clock first, then caches the built bytes in Data and
		/// returns them.
		/// </summary>
		internal byte[] CreateData ()
		{
			UpdateTime = DateTime.Now;
			return Data = Ut.ToArray (new AccountInfoData (this));
		}

		/// <summary>
		/// Must read fields in exactly the order Write emits them, or every later field is misread.
		/// </summary>
		public override void Read (BinaryReader r)
		{
			Guid = Ut.ReadGuid (r);			
			Uin = r.ReadUInt32 ();
			UpdateTime = Ut.ReadDateTime (r);
			NickName = r.ReadString ();
			FirstName = r.ReadString ();
			LastName = r.ReadString ();
			Email = r.ReadString ();
			Homepage = r.ReadString ();
			Country = r.ReadString ();
			State = r.ReadString ();
			City = r.ReadString ();
			UserInfo = r.ReadString ();
			Birthday = Ut.ReadDateTime (r);
			Gender = (GenderEnum)r.ReadByte ();
			PublicKey = Ut.ReadByteArray (r);
			Data = Ut.ReadByteArray (r);
			Signature = Ut.ReadByteArray (r);
		}

		/// <summary>
		/// BinaryWriter.Write(string) throws on null, so every string field must be set; only
		/// UserInfo starts as an empty string.
		/// </summary>
		public override void Write (BinaryWriter w)
		{
			Ut.Write (w, Guid);
			w.Write (Uin);
			Ut.Write (w, UpdateTime);
			w.Write (NickName);
			w.Write (FirstName);
			w.Write (LastName);
			w.Write (Email);
			w.Write (Homepage);
			w.Write (Country);
			w.Write (State);
			w.Write (City);
			w.Write (UserInfo);
			Ut.Write (w, Birthday);
			w.Write ((byte)Gender);

			Ut.Write (w, PublicKey);
			Ut.Write (w, Data);
			Ut.Write (w, Signature);
		}

		/// <summary>
		/// Needs Messenger.Instance to have a loaded profile; the freshly built Data bytes are what
		/// get signed.
		/// </summary>
		public void Sign ()
		{
			Data = null;
			Signature = null;

			Signature = Cryptor.Sign (Messenger.Instance.AccountMan.Profile.PrivateKey, CreateData ());
		}

		public void CopyFrom (AccountInfo ai)
		{
			// Same lock the account sweep in MessengerPacket holds, so a sweep never sees a
			// half-copied profile.
			lock (Messenger.Instance)
			{
				Guid = ai.Guid;
				Uin = ai.Uin;
				UpdateTime = ai.UpdateTime;
				NickName = ai.NickName;
				FirstName = ai.FirstName;
				LastName = ai.LastName;
				Email = ai.Email;
				Country = ai.Country;
				City = ai.City;
				State = ai.State;
				Homepage = ai.Homepage;
				UserInfo = ai.UserInfo;
				Birthday = ai.Birthday;
				Gender = ai.Gender;
				PublicKey = ai.PublicKey;
				Data = ai.Data;
				Signature = ai.Signature;
			}
		}
	}

	public class NoAccountInfoException : Exception
	{ }
}
