/*
 * Builds a two-column form of label and control rows for an AccountInfo and, on OK, writes the
 * controls back into that same object. The text fields are read and written by reflection, using
 * the names in Fields. OnOK then either creates a new account or signs the current one again,
 * depending on whether the object is the profile's own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Mess {
/// <summary>
/// The profile fields of an account: editable for the own account, read-only for others.
/// </summary>
public class FormAccountInfo : Form {
	/// <summary>
	/// Each name is looked up with GetField and cast to string, so a name that isn't a public
	/// string field of AccountInfo fails at runtime.
	/// </summary>
	static readonly string[] Fields = {"NickName", "FirstName", "LastName", "Email", "Homepage", "Country", "State", "City", "UserInfo"};
	AccountInfo accountInfo;
	/// <summary>
	/// Parallel to Fields: Boxes[i] holds the field named Fields[i].
	/// </summary>
	internal TextBox[] Boxes = new TextBox[Fields.Length];
	internal DateTimePicker Birthday = new DateTimePicker();
	internal ComboBox Gender = new ComboBox();

	public FormAccountInfo(AccountInfo ai, bool editable) {
		accountInfo = ai;
		Text = editable ? "Own account info" : "Account info of " + new ContactInfo(ai).NickName;
		TableLayoutPanel table = new TableLayoutPanel();
		table.ColumnCount = 2;
		table.Dock = DockStyle.Fill;
		table.AutoSize = true;
		for (int i=0; i<Fields.Length; ++i) {
			Boxes[i] = new TextBox();
			Boxes[i].Text = (string)typeof(AccountInfo).GetField(Fields[i]).GetValue(ai);
			Boxes[i].ReadOnly = !editable;
			AddRow(table, Fields[i], Boxes[i]);
		}
		Birthday.ShowCheckBox = true;
		Birthday.Format = DateTimePickerFormat.Short;
		// A birthday at or before the picker's MinDate, such as the DateTime.MinValue that OnOK
		// stores for no date, leaves the box unchecked and the picker at its default value.
		Birthday.Checked = ai.Birthday > Birthday.MinDate;
		if (Birthday.Checked)
			Birthday.Value = ai.Birthday;
		Birthday.Enabled = editable;
		AddRow(table, "Birthday", Birthday);
		Gender.DropDownStyle = ComboBoxStyle.DropDownList;
		// The list holds the enum values themselves, so SelectedItem can be set from GenderEnum
		// and cast back to it.
		foreach (object g in Enum.GetValues(typeof(AccountInfo.GenderEnum)))
			Gender.Items.Add(g);
		Gender.SelectedItem = ai.Gender;
		Gender.Enabled = editable;
		AddRow(table, "Gender", Gender);

		FlowLayoutPanel buttons = new FlowLayoutPanel();
		buttons.AutoSize = true;
		if (editable)
			FormText.AddButton(buttons, "&OK", new EventHandler(OnOK));
		FormText.AddButton(buttons, editable ? "&Cancel" : "&Close", new EventHandler(OnCancel));
		table.Controls.Add(buttons);
		// The button row spans both columns below the last field row.
		table.SetColumnSpan(buttons, 2);
		Controls.Add(table);
		ClientSize = new Size(360, 330);
	}

	static void AddRow(TableLayoutPanel table, string name, Control control) {
		Label label = new Label();
		label.Text = name;
		label.AutoSize = true;
		// The label is added before its control, so the two-column table puts each label beside
		// its control.
		control.Width = 220;
		table.Controls.Add(label);
		table.Controls.Add(control);
	}

	/// <summary>
	/// A new account is created with its keys; an existing one is signed again and announced.
	/// </summary>
	internal void OnOK(object sender, EventArgs e) {
		for (int i=0; i<Fields.Length; ++i)
			typeof(AccountInfo).GetField(Fields[i]).SetValue(accountInfo, Boxes[i].Text);
		// .Date drops the time of day; an unchecked picker stores DateTime.MinValue, which the
		// constructor reads back as no date.
		accountInfo.Birthday = Birthday.Checked ? Birthday.Value.Date : DateTime.MinValue;
		accountInfo.Gender = (AccountInfo.GenderEnum)Gender.SelectedItem;
		Messenger mess = Messenger.Instance;
		// The test is by reference: only the profile's own AccountInfo object counts as an edit,
		// and a form opened on any other AccountInfo creates an account.
		if (mess.AccountMan.Profile == null || mess.AccountMan.Profile.AccountInfo != accountInfo)
			mess.CreateAccount(accountInfo);
		else {
			accountInfo.Sign();
			mess.AfterUpdateAccount();
		}
		Close();
	}

	void OnCancel(object sender, EventArgs e) {
		Close();
	}
}
}
