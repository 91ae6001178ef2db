using System;
using System.Drawing;
using System.Windows.Forms;

namespace Mess {
/// <summary>
/// A window of one text box over a row of buttons: the message, received message and history
/// windows.
/// </summary>
public class FormText : Form {
	internal TextBox TextBox = new TextBox();
	internal FlowLayoutPanel Buttons = new FlowLayoutPanel();

	public FormText(string title, bool readOnly) {
		Text = title;
		ClientSize = new Size(420, 260);
		TextBox.Multiline = true;
		TextBox.ReadOnly = readOnly;
		TextBox.ScrollBars = ScrollBars.Vertical;
		TextBox.Dock = DockStyle.Fill;
		Buttons.Dock = DockStyle.Bottom;
		Buttons.FlowDirection = FlowDirection.RightToLeft;
		Buttons.AutoSize = true;
		Controls.Add(TextBox);
		Controls.Add(Buttons);
	}

	internal static void AddButton(Control buttons, string text, EventHandler onClick) {
		Button button = new Button();
		button.Text = text;
		button.Click += onClick;
		buttons.Controls.Add(button);
	}

	internal void OnClose(object sender, EventArgs e) {
		Close();
	}
}
}
