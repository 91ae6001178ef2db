/*
 * A writable text window addressed to one contact; Send hands its text to the messenger and closes
 * the window.
 */
using System;

namespace Mess {
public class FormSendMessage : FormText {
	ContactInfo contactInfo;

	public FormSendMessage(ContactInfo ci) : base("Send message to " + ci.NickName, false) {
		contactInfo = ci;
		AddButton(Buttons, "&Send", new EventHandler(OnSend));
	}

	void OnSend(object sender, EventArgs e) {
		Messenger.Instance.SendMessage(contactInfo, TextBox.Text);
		Close();
	}
}
}
