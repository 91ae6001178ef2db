/*
 * Declares a parameterless void delegate, which Terminal passes to BeginInvoke to run work on the
 * control's thread.
 */
using System.Windows.Forms;

namespace EL {
	public delegate void SimpleDelegateHandler();
	
}
