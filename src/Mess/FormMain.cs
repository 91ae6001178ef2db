/*
 * Builds the menu and the two lists, and in OnLoad starts UnetMan and Messenger and subscribes to
 * the messenger's events. Those events come from other threads and pass through BeginInvoke, so
 * ShowUser, ShowUnreadMessages and ShowContacts run on the window's thread. For each contact, the
 * send, history, account-info and received-message windows are kept in views, so each is opened at
 * most once and reused, and each clears its slot when closed. The contact and user menu handlers
 * act on the selected row and do nothing when no row is selected.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using App;
using Unet;
using Utils;

namespace Mess {
/// <summary>
/// The main window: starts the network and the messenger, lists the contacts and the known
/// users, and reaches every action from its menu bar.
/// </summary>
public class FormMain : Form {
	public static FormMain Instance;

	public static RegistryKey UserAppRegistryKey {
		get { return Application.UserAppDataRegistry; }
	}

	/// <summary>
	/// The index of each name is its AccountState value, so "&amp;Away" at index 3 becomes
	/// (AccountState)3; the null at index 2 gives that value no menu item.
	/// </summary>
	static readonly string[] StateNames = {"O&ffline", "&Online", null, "&Away", "&N/A", "O&ccupied", "&Free for chat", "&DND", "&Invisible"};

	internal UnetMan UnetMan;
	internal Messenger Messenger;
	ThreadMan threadMan = new ThreadMan();
	/// <summary>
	/// Maps each ContactInfo to its ContactViewInfo, which GetView creates on first use.
	/// </summary>
	Hashtable views = new Hashtable();
	internal ListView ContactsView = new ListView(), UsersView = new ListView();
	internal MenuStrip MenuBar = new MenuStrip();

	public FormMain() {
		Instance = AppClass.FormMain = this;
		Text = "Messenger";
		ClientSize = new Size(460, 360);

		ToolStripMenuItem state = new ToolStripMenuItem("&State");
		for (int i=0; i<StateNames.Length; ++i)
			if (StateNames[i] != null) {
				ToolStripItem item = state.DropDownItems.Add(StateNames[i], null, new EventHandler(OnState));
				item.Tag = (AccountState)i;
			}
		MenuBar.Items.Add(SubMenu("&Account", Item("&Create account...", OnCreateAccount), Item("&Edit account...", OnEditAccount),
			Item("&Find users", OnFindUsers), state, Item("&Log", OnLog), Item("E&xit", OnExit)));
		MenuBar.Items.Add(SubMenu("&Contact", Item("&Send message...", OnSendMessage), Item("&History", OnHistory),
			Item("Account &info", OnContactInfo), Item("&Delete", OnDelete)));
		MenuBar.Items.Add(SubMenu("&User", Item("Account &info", OnUserInfo), Item("&Add to contacts", OnAddContact)));

		SplitContainer split = new SplitContainer();
		split.Dock = DockStyle.Fill;
		split.SplitterDistance = 230;
		InitView(ContactsView, "Contacts", split.Panel1);
		InitView(UsersView, "Known users", split.Panel2);
		Controls.Add(split);
		Controls.Add(MenuBar);
		MainMenuStrip = MenuBar;
	}

	static ToolStripMenuItem SubMenu(string text, params ToolStripItem[] items) {
		ToolStripMenuItem menu = new ToolStripMenuItem(text);
		menu.DropDownItems.AddRange(items);
		return menu;
	}

	static ToolStripMenuItem Item(string text, EventHandler onClick) {
		return new ToolStripMenuItem(text, null, onClick);
	}

	static void InitView(ListView view, string title, Control parent) {
		view.View = View.Details;
		view.Columns.Add(title, 220);
		view.MultiSelect = false;
		view.FullRowSelect = true;
		// With HideSelection false, the selected row stays highlighted while the menu has focus.
		view.HideSelection = false;
		view.Dock = DockStyle.Fill;
		parent.Controls.Add(view);
	}

	/// <summary>
	/// Starts the network and the messenger once the window has a handle, so that their events,
	/// raised on network threads, can be handed to this thread.
	/// </summary>
	protected override void OnLoad(EventArgs e) {
		base.OnLoad(e);
		// FormLog.StdOut reads s_FormLog, so the log window is made before anything else here
		// starts.
		FormLog.s_FormLog = new FormLog();
		UnetMan = new UnetMan();
		UnetMan.UseTcp = AppClass.GetUseTcp();
		UnetMan.Proxy = AppClass.GetProxy();
		UnetMan.TUClient.TcpClient.OnException += new ExceptionHandler(AppClass.OutMessage);
		UnetMan.TUClient.UdpClient.OnException += new ExceptionHandler(AppClass.OutMessage);
		Messenger = new Messenger(UnetMan);
		// Each handler only queues the update with BeginInvoke, so the list views are touched only
		// on this thread.
		Messenger.OnAccountInfo += delegate(object o, AccountInfo ai) { BeginInvoke(new Messenger.AccountInfoHandler(ShowUser), o, ai); };
		Messenger.OnNotifyAboutMessage += delegate { BeginInvoke(new EL.SimpleDelegateHandler(ShowUnreadMessages)); };
		Messenger.OnChangeContactState += delegate { BeginInvoke(new EL.SimpleDelegateHandler(ShowContacts)); };
		// UnetMan.Start binds the port and starts its executors before the messenger is created on
		// top of it.
		UnetMan.Start();
		Messenger.Create();
		Messenger.InitialOnAccountInfo();
		threadMan.Add(new Upgrade());
		// With no profile yet, the user is asked to create an account at once.
		if (Messenger.AccountMan.Profile == null)
			new FormAccountInfo(new AccountInfo(), true).Show();
	}

	protected override void OnClosed(EventArgs e) {
		// Saves only when an account exists; afterwards it stops this window's threads and then
		// the network.
		if (Messenger.AccountMan.Profile != null)
			Messenger.Save();
		threadMan.SignalStop();
		UnetMan.Stop();
		base.OnClosed(e);
	}

	/// <summary>
	/// The contact list with each contact's state; the title shows the own account and state.
	/// </summary>
	internal void ShowContacts() {
		Profile prof = Messenger.AccountMan.Profile;
		if (prof == null)
			return;
		Text = "Messenger - " + new ContactInfo(prof.AccountInfo).NickName + " (" + prof.AccountInfo.AccountState + ")";
		// The selected ContactInfo is remembered and selected again, by reference, after the list
		// is rebuilt.
		object selected = Selected(ContactsView);
		ContactsView.Items.Clear();
		// The lock on Messenger is held while ContactList is walked.
		lock (Messenger)
			foreach (ContactInfo ci in prof.ContactList) {
				ListViewItem item = ContactsView.Items.Add(ci.NickName + " (" + ci.AccountInfo.AccountState + ")");
				item.Tag = ci;
				item.Selected = ci == selected;
			}
	}

	internal void ShowUser(object o, AccountInfo ai) {
		ListViewItem item = null;
		// Looks the account up by reference, so a different AccountInfo object always gets a new
		// row; if several match, the last one wins.
		foreach (ListViewItem i in UsersView.Items)
			if (i.Tag == ai)
				item = i;
		if (item == null)
			(item = UsersView.Items.Add("")).Tag = ai;
		ContactInfo ci = new ContactInfo(ai);
		item.Text = ci.NickName + "  " + ai.FirstName + " " + ai.LastName;
	}

	void ShowUnreadMessages() {
		ArrayList contacts;
		lock (Messenger)
			contacts = (ArrayList)Messenger.AccountMan.Profile.ContactList.Clone();
		foreach (ContactInfo ci in contacts)
			if (ci.UnreadMessages.Count != 0) {
				// An open received-message window gets the new messages appended; otherwise a new
				// one is made, and its Closed handler frees the slot.
				ContactViewInfo v = GetView(ci);
				if (v.FormReceivedMessage != null)
					v.FormReceivedMessage.ShowUnread();
				else
					(v.FormReceivedMessage = new FormReceivedMessage(ci)).Closed += delegate { v.FormReceivedMessage = null; };
				Bring(v.FormReceivedMessage);
			}
	}

	static object Selected(ListView view) {
		return view.SelectedItems.Count == 0 ? null : view.SelectedItems[0].Tag;
	}

	/// <summary>
	/// Creates the entry on first request, so the table gains one entry for each contact that is
	/// ever shown.
	/// </summary>
	ContactViewInfo GetView(ContactInfo ci) {
		ContactViewInfo v = (ContactViewInfo)views[ci];
		if (v == null) {
			views[ci] = v = new ContactViewInfo();
			v.ContactInfo = ci;
		}
		return v;
	}

	/// <summary>
	/// Show followed by Activate brings an already open window to the front.
	/// </summary>
	static void Bring(Form form) {
		form.Show();
		form.Activate();
	}

	internal void ShowSendMessage(ContactInfo ci) {
		ContactViewInfo v = GetView(ci);
		// Reuses the open send window for this contact; the Closed handler clears the slot, so the
		// next call makes a new one.
		if (v.FormSendMessage == null)
			(v.FormSendMessage = new FormSendMessage(ci)).Closed += delegate { v.FormSendMessage = null; };
		Bring(v.FormSendMessage);
	}

	void OnCreateAccount(object sender, EventArgs e) {
		new FormAccountInfo(new AccountInfo(), true).Show();
	}

	void OnEditAccount(object sender, EventArgs e) {
		if (Messenger.AccountMan.Profile != null)
			new FormAccountInfo(Messenger.AccountMan.Profile.AccountInfo, true).Show();
	}

	/// <summary>
	/// An empty Guid asks every node for all the accounts it knows.
	/// </summary>
	void OnFindUsers(object sender, EventArgs e) {
		UnetMan.Relay(new QueryAccountInfoPacket(Guid.Empty));
	}

	void OnState(object sender, EventArgs e) {
		Profile prof = Messenger.AccountMan.Profile;
		if (prof == null)
			return;
		// The Tag set when the menu was built carries the chosen state.
		prof.AccountInfo.AccountState = (AccountState)((ToolStripItem)sender).Tag;
		Messenger.SetState(prof.AccountInfo.AccountState);
		ShowContacts();
	}

	void OnLog(object sender, EventArgs e) {
		FormLog.s_FormLog.MakeVisible = true;
	}

	void OnExit(object sender, EventArgs e) {
		AppClass.Exit();
	}

	void OnSendMessage(object sender, EventArgs e) {
		ContactInfo ci = (ContactInfo)Selected(ContactsView);
		if (ci != null)
			ShowSendMessage(ci);
	}

	void OnHistory(object sender, EventArgs e) {
		ContactInfo ci = (ContactInfo)Selected(ContactsView);
		if (ci == null)
			return;
		ContactViewInfo v = GetView(ci);
		if (v.FormHistory == null)
			(v.FormHistory = new FormHistory(ci)).Closed += delegate { v.FormHistory = null; };
		Bring(v.FormHistory);
	}

	void OnContactInfo(object sender, EventArgs e) {
		ContactInfo ci = (ContactInfo)Selected(ContactsView);
		if (ci == null)
			return;
		ContactViewInfo v = GetView(ci);
		if (v.FormAccountInfo == null)
			(v.FormAccountInfo = new FormAccountInfo(ci.AccountInfo, false)).Closed += delegate { v.FormAccountInfo = null; };
		Bring(v.FormAccountInfo);
	}

	void OnDelete(object sender, EventArgs e) {
		ContactInfo ci = (ContactInfo)Selected(ContactsView);
		if (ci == null)
			return;
		Messenger.DeleteFromProfile(ci);
		ShowContacts();
	}

	void OnUserInfo(object sender, EventArgs e) {
		AccountInfo ai = (AccountInfo)Selected(UsersView);
		// Unlike a contact's info, a user's info window is not kept in views, so each click opens
		// a new one.
		if (ai != null)
			Bring(new FormAccountInfo(ai, false));
	}

	void OnAddContact(object sender, EventArgs e) {
		AccountInfo ai = (AccountInfo)Selected(UsersView);
		// Adding a contact needs an own profile to add it to.
		if (ai == null || Messenger.AccountMan.Profile == null)
			return;
		Messenger.AddToProfile(ai);
		ShowContacts();
	}
}
}
