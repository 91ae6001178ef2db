/*
 * Adapts the terminal to a Stream that can only be written. Each Write appends to the terminal's
 * memoryStream while holding a lock on the terminal, and Flush passes the buffered text on to the
 * terminal.
 */
using System;
using System.IO;

namespace EL {
	/// <summary>
	/// The terminal's write-only stream: text goes into its buffer, and Flush asks the control to
	/// show it.
	/// </summary>
	internal class LogStream : Stream {
		Terminal terminal;

		internal LogStream(Terminal terminal) {
			this.terminal = terminal;
		}

		public override void Write(byte[] buffer, int offset, int count) {
			// The lock on the terminal object keeps writes from several threads from interleaving
			// in the buffer.
			lock(terminal) {
				terminal.memoryStream.Write(buffer, offset, count);
			}
		}

		/// <summary>
		/// Nothing reaches the terminal until Flush is called; Write only buffers.
		/// </summary>
		public override void Flush() {
			terminal.InvokeFlush();
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
