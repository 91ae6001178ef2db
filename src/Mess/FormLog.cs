using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Mess {
/// <summary>
/// The log window: a terminal that the program's messages are written to. Closing it only hides
/// it.
/// </summary>
public class FormLog : Form {
	public static FormLog s_FormLog;
	internal EL.Terminal Terminal = new EL.Terminal();

	public FormLog() {
		Text = "Log";
		ClientSize = new Size(520, 300);
		Terminal.Dock = DockStyle.Fill;
		Terminal.ReadOnly = true;
		Controls.Add(Terminal);
		// The handles are made now, on the window's thread, so other threads can marshal to them.
		IntPtr handle = Handle;
		handle = Terminal.Handle;
	}

	public static StreamWriter StdOut {
		get { return s_FormLog.Terminal.StreamWriter; }
	}

	/// <summary>
	/// Shows or hides the window from any thread.
	/// </summary>
	public bool MakeVisible {
		get { return Visible; }
		set { BeginInvoke(value ? new EL.SimpleDelegateHandler(Show) : new EL.SimpleDelegateHandler(Hide)); }
	}

	protected override void OnClosing(CancelEventArgs e) {
		e.Cancel = true;
		Hide();
	}
}
}
