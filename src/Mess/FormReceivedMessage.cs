using System;

namespace Mess {
/// <summary>
/// Shows a contact's unread messages; once shown they are read and go into its history.
/// </summary>
public class FormReceivedMessage : FormText {
	ContactInfo contactInfo;

	public FormReceivedMessage(ContactInfo ci) : base("Message from " + ci.NickName, true) {
		contactInfo = ci;
		AddButton(Buttons, "&Close", new EventHandler(OnClose));
		AddButton(Buttons, "&Reply", new EventHandler(OnReply));
		ShowUnread();
	}

	internal void ShowUnread() {
		lock (Messenger.Instance) {
			foreach (MessageHistoryItem item in contactInfo.UnreadMessages) {
				TextBox.AppendText(item.DateTime + "\r\n" + item.Text + "\r\n\r\n");
				contactInfo.History.Add(item);
			}
			contactInfo.UnreadMessages.Clear();
		}
	}

	void OnReply(object sender, EventArgs e) {
		FormMain.Instance.ShowSendMessage(contactInfo);
	}
}
}
