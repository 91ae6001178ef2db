/*
 * Runs FormMain as the program does. Each test instance gets a fresh data directory through the
 * field initialiser. Menus are driven by index, so a change in menu order breaks these tests.
 * CreateAccount fills the open account form and reads the result from the static
 * Messenger.Instance. Dispose closes every form except FormLog, which later tests reach through
 * FormLog.s_FormLog. One test asserts port 5777, so a FormMain must not already be holding it.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using App;
using Crypto;
using Mess;
using Xunit;

namespace Tests {
	/// <summary>
	/// The program as Main starts it: a FormMain shown on this thread, whose events are pumped
	/// while a test waits.
	/// </summary>
	public class WindowTests : IDisposable {
		string dataDir = Util.NewDataDir();

		public void Dispose() {
			// The loop walks backwards because closing a form removes it from OpenForms.
			for (int i=Application.OpenForms.Count-1; i>=0; --i)
				if (!(Application.OpenForms[i] is FormLog))
					Application.OpenForms[i].Close();
		}

		static FormMain Open() {
			FormMain main = new FormMain();
			main.Show();
			return main;
		}

		static T Find<T>() where T : Form {
			foreach (Form form in Application.OpenForms)
				if (form is T)
					return (T)form;
			return null;
		}

		static void Click(FormMain main, int menu, int item) {
			((ToolStripMenuItem)main.MenuBar.Items[menu]).DropDownItems[item].PerformClick();
		}

		/// <summary>
		/// Needs a FormAccountInfo to be open. The first box takes the nick name, and OnOK runs as
		/// a click on OK would. The profile's AccountInfo is returned as the object itself, so
		/// later edits show in it.
		/// </summary>
		static AccountInfo CreateAccount(string nickName) {
			FormAccountInfo form = Find<FormAccountInfo>();
			form.Boxes[0].Text = nickName;
			form.OnOK(null, null);
			return Mess.Messenger.Instance.AccountMan.Profile.AccountInfo;
		}

		[Fact]
		public void TheWindowOpensBindsTheNetworkAndAsksForAnAccount() {
			FormMain main = Open();
			Assert.Equal(5777, ((IPEndPoint)main.UnetMan.TUClient.TcpClient.TcpListener.LocalEndpoint).Port);
			Assert.NotNull(FormLog.s_FormLog);
			// With no profile yet, the account form opens by itself.
			Assert.Equal("Own account info", Find<FormAccountInfo>().Text);
		}

		[Fact]
		public void AnAccountIsSignedSavedEditedAndLoadedBack() {
			FormMain main = Open();
			AccountInfo ai = CreateAccount("");
			Assert.True(Cryptor.Verify(ai.PublicKey, ai.Data, ai.Signature));
			// An empty nick name shows as "Unknown" in the title.
			Assert.True(Util.WaitFor(() => main.Text.Contains("Unknown"), 10));
			DateTime created = ai.UpdateTime;
			// Menu 0, item 1 opens the account form again. Saving it must advance UpdateTime and
			// produce a new valid signature on the same object.
			Click(main, 0, 1);
			CreateAccount("Alice");
			Assert.True(ai.UpdateTime > created && Cryptor.Verify(ai.PublicKey, ai.Data, ai.Signature));
			main.Close();

			main = Open();
			Assert.Equal("Alice", main.Messenger.AccountMan.Profile.AccountInfo.NickName);
			// On reopening, the saved profile is loaded and no account form is shown.
			Assert.Null(Find<FormAccountInfo>());
			main.Close();
			// With the main data file unreadable, the profile comes back from the account file.
			foreach (string file in Directory.GetFiles(dataDir, "*.dat", SearchOption.AllDirectories))
				if (!file.EndsWith("account.dat"))
					File.WriteAllText(file, "unreadable");
			Assert.Equal("Alice", Open().Messenger.AccountMan.Profile.AccountInfo.NickName);
		}

		[Fact]
		public void AContactFoundOnTheNetworkIsAddedWritesAndSeesTheState() {
			FormMain main = Open();
			Guid alice = CreateAccount("Alice").Guid;
			Node b = Node.Create();
			try {
				b.Start(true, true, 0);
				b.AddPeer(5777);
				Assert.True(Util.WaitFor(() => Util.IsActive(main.UnetMan, b.MyGuid), 30));
				b.CreateAccount("Bob");
				// Menu 0, item 2 fills UsersView with Bob, and menu 2, item 1 adds the selected
				// user as a contact. The contact then shows Bob's state. Menu 1, item 2 opens the
				// selected contact's account info.
				Click(main, 0, 2);
				Assert.True(Util.WaitFor(() => main.UsersView.Items.Count == 1, 20));
				main.UsersView.Items[0].Selected = true;
				Click(main, 2, 1);
				Assert.True(Util.WaitFor(() => main.ContactsView.Items[0].Text == "Bob (Online)", 20));
				main.ContactsView.Items[0].Selected = true;
				Click(main, 1, 2);
				Assert.Equal("Account info of Bob", Find<FormAccountInfo>().Text);

				// SendMessage is retried until B holds Alice's record.
				Assert.True(Util.WaitFor(() => b.SendMessage(alice, "hi Alice"), 20));
				FormReceivedMessage received = null;
				Assert.True(Util.WaitFor(() => (received = Find<FormReceivedMessage>()) != null, 20));
				Assert.Contains("hi Alice", received.TextBox.Text);
				// A message is known by its SHA-1 hash: the one received, and the one sent and held.
				Assert.Equal(20, ((byte[])Assert.Single(main.Messenger.AccountMan.Profile.ReceivedHashes.Keys)).Length);
				ContactInfo bob = (ContactInfo)main.Messenger.AccountMan.Profile.ContactList[0];
				main.Messenger.SendMessage(bob, "hi Bob");
				// The message to Bob is held under a key that must equal the SHA-1 hash of the
				// held bytes.
				DictionaryEntry held = (DictionaryEntry)Assert.Single(((DataForAccount)main.Messenger.AccountMan.HtAccount[bob.AccountInfo.Guid]).HtData);
				Assert.Equal(new SHA1Managed().ComputeHash((byte[])held.Value), (byte[])held.Key);
				// Menu 1, item 1 opens the history, which shows the received message with its
				// sender.
				Click(main, 1, 1);
				Assert.Contains("Bob: hi Alice", Find<FormHistory>().TextBox.Text);

				((ToolStripMenuItem)((ToolStripMenuItem)main.MenuBar.Items[0]).DropDownItems[3]).DropDownItems[2].PerformClick();
				// This submenu entry sets Alice to Away, and B must see the change.
				Assert.True(Util.WaitFor(() => b.StateOf(alice) == AccountState.Away, 20));
			} finally {
				b.Stop();
			}
		}

		[Fact]
		public void AnAccountRecordSignedWithAnotherKeyIsRefused() {
			Open();
			AccountInfo alice = CreateAccount("Alice"), forged = new AccountInfo();
			// The forgery copies Alice's record with a new name, key and signature. Processing
			// must throw "Invalid signature" and leave the real record unchanged.
			forged.CopyFrom(alice);
			forged.NickName = "Mallory";
			CryptoKeys keys = Cryptor.GenerateKeys();
			forged.PublicKey = keys.PublicKey;
			forged.Signature = Cryptor.Sign(keys.PrivateKey, forged.CreateData());
			Assert.Equal("Invalid signature", Assert.Throws<Exception>(() => new SignedPacket(forged).Process(Mess.Messenger.Instance)).Message);
			Assert.Equal("Alice", alice.NickName);
		}

		/// <summary>
		/// Both accounts are quiet past the ping limit and get pinged; one answers with its signed
		/// state. Their times are then moved back past the 20 s limit.
		/// </summary>
		[Fact]
		public void AnAccountThatAnsweredItsPingStaysOnlineAndOneThatDidNotTurnsOffline() {
			Open();
			CreateAccount("Alice");
			Mess.Messenger mess = Mess.Messenger.Instance;
			CryptoKeys keys = Cryptor.GenerateKeys();
			AccountInfo answered = new AccountInfo(), silent = new AccountInfo();
			answered.PublicKey = keys.PublicKey;
			foreach (AccountInfo ai in new AccountInfo[] {answered, silent}) {
				ai.AccountState = AccountState.Online;
				ai.TimeLastReceived = DateTime.Now.AddSeconds(-15);
				mess.AccountMan.HtAccount[ai.Guid] = new DataForAccount(ai);
			}
			// Both accounts are 15 s quiet, and processing a query pings both. Only "answered"
			// then gets a SignedPacket, signed with its key and carrying the Online state.
			new QueryAccountStatePacket(answered).Process(mess);
			Assert.True(answered.Pinged && silent.Pinged);

			SignedPacket answer = new SignedPacket();
			answer.GuidFrom = answered.Guid;
			answer.Signature = Cryptor.Sign(keys.PrivateKey, answer.Data = Utils.Ut.ToArray(new StateData(AccountState.Online)));
			answer.Process(mess);
			answered.TimeLastReceived = silent.TimeLastReceived = DateTime.Now.AddSeconds(-25);
			// Both times are moved back 25 s. "answered" still stays Online, so its answer to the
			// ping is what keeps it there.
			new QueryAccountStatePacket(answered).Process(mess);
			Assert.Equal(AccountState.Online, answered.AccountState);
			Assert.Equal(AccountState.Offline, silent.AccountState);
		}

		[Fact]
		public void OutMessageShowsTheLogWithTheText() {
			Open();
			// The message must make the log window visible and appear in its terminal.
			AppClass.OutMessage("network trouble");
			Assert.True(Util.WaitFor(() => FormLog.s_FormLog.Visible && FormLog.s_FormLog.Terminal.Text.Contains("network trouble"), 10));
		}
	}
}
