/*
 * Starts the program and runs the main window's message loop until that window closes.
 */
using System;
using System.Windows.Forms;

namespace P2PProgram {
public class Program {
	[STAThread]
	public static void Main() {
		Application.Run(new Mess.FormMain());
	}
}
}
