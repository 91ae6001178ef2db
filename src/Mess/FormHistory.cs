/*
 * Shows one contact's message history as text, rebuilt by Fill at construction and again each time
 * the window is activated.
 */
using System;

namespace Mess {
public class FormHistory : FormText {
	ContactInfo contactInfo;

	public FormHistory(ContactInfo ci) : base("History of " + ci.NickName, true) {
		contactInfo = ci;
		AddButton(Buttons, "&Close", new EventHandler(OnClose));
		Fill();
	}

	/// <summary>
	/// Oldest first: time, who, text.
	/// </summary>
	internal void Fill() {
		// The copy is taken under the lock on Messenger.Instance; the rest of the method works on
		// that copy.
		MessageHistoryItem[] items;
		lock (Messenger.Instance)
			items = (MessageHistoryItem[])contactInfo.History.ToArray(typeof(MessageHistoryItem));
		DateTime[] times = Array.ConvertAll(items, item => item.DateTime);
		// Sorts items by the parallel times array, so for times {10:05, 09:00} the 09:00 item
		// comes first.
		Array.Sort(times, items);
		string self = Messenger.Instance.AccountMan.Profile.AccountInfo.NickName;
		TextBox.Clear();
		foreach (MessageHistoryItem item in items)
			TextBox.AppendText(item.DateTime + "  " + (item.ReceivedItem ? contactInfo.NickName : self) + ": " + item.Text + "\r\n");
	}

	protected override void OnActivated(EventArgs e) {
		base.OnActivated(e);
		Fill();
	}
}
}
