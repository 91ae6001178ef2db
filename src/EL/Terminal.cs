/*
 * Shows log text in a rich text box. Bytes gathered in an internal memory buffer are moved into
 * the visible text by a 100 ms UI timer. Stream exposes a LogStream built around this control, and
 * StreamWriter wraps it with AutoFlush. InvokeFlush starts the timer on the control's thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

namespace EL
{
	public class Terminal : RichTextBox
	{	
	
		private System.ComponentModel.Container components=null;		
		
		/// <summary>
		/// Each tick replaces this instance, so writers must lock on the terminal while touching
		/// it.
		/// </summary>
		internal MemoryStream memoryStream= new MemoryStream();

		private System.Windows.Forms.Timer  timer= new System.Windows.Forms.Timer();
		
		public Terminal() {
			timer.Interval= 100;
			timer.Tick+= new EventHandler(timer_Tick);
			
			logStream= new LogStream(this);
			streamWriter= new StreamWriter(logStream);
			streamWriter.AutoFlush= true;

			InitializeComponent();
		}

		private void timer_Tick(object sender, EventArgs e) {
			byte[] ba;
			// The lock covers only taking the snapshot and swapping the buffer; converting and
			// displaying happen outside it.
			lock(this) {
				if (memoryStream.Length==0) {
					return;
				}
				ba= memoryStream.ToArray();
				memoryStream= new MemoryStream();
			}
			// Each byte becomes the char with the same value (0 to 255); no text decoding is
			// applied.
			char[] chars= new char[ba.Length];
			for(int i=0; i<chars.Length; ++i)
				chars[i]= (char)ba[i];
			
			string s= new string(chars, 0, chars.Length);
			string old= Text;
			// Only the last 1000 chars of earlier text are kept. For example, 1500 chars keeps
			// chars 500 to 1499, then the whole new chunk is appended.
			if (old.Length>1000) {
				old= old.Substring(old.Length-1000);
			}
			Text= old+s;
		}
		
		LogStream logStream;

		public Stream Stream {
			get { return logStream; }
		}
		
		StreamWriter streamWriter;
		
		public StreamWriter StreamWriter {
			get { return streamWriter; }
		}
	
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void OnStreamFlushHandler() {
			timer.Start();
		}
		
		/// <summary>
		/// Nothing happens before the handle exists; BeginInvoke queues the call without waiting.
		/// </summary>
		internal void InvokeFlush() {
			if (IsHandleCreated)
				BeginInvoke(new SimpleDelegateHandler(OnStreamFlushHandler));
		}
		
		public void ScrollDown() {
			Select(Text.Length, 0);
			ScrollToCaret();
		}
		
		#region Component Designer generated code

		private void InitializeComponent() {
		}
		#endregion
	}
}
