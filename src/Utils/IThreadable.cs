using System;
using System.Collections;
using System.Threading;

namespace Utils {
	public delegate void ExceptionHandler(Exception e);

	public interface IExceptable {
		void ExceptionRaised(Exception e);
	}

	/// <summary>
	/// A unit of work run on its own thread by a ThreadMan: VExecute is one step, repeated every
	/// SleepTime milliseconds (by default only when the thread is interrupted) until Stop.
	/// </summary>
	public abstract class IThreadable {
		public Thread Thread;
		public int SleepTime = Timeout.Infinite;
		protected bool bStop;

		public virtual void Stop() {
			bStop = true;
			try {
				Thread.Interrupt();
				}
			catch (Exception) {;}
			}

		protected virtual void VExecute() {
			}

		/// <summary>
		/// A step that throws is reported to IExceptable, where implemented, and the loop goes on.
		/// </summary>
		protected virtual void VExecuteNonLoop() {
			while (!bStop) {
				try {
					VExecute();
					}
				catch (ThreadInterruptedException) {;}
				catch (Exception e) {
					IExceptable ex = this as IExceptable;
					if (ex != null && !bStop)
						ex.ExceptionRaised(e);
					}
				if (bStop)
					break;
				try {
					Thread.Sleep(SleepTime);
					}
				catch (ThreadInterruptedException) {;}
				}
			}

		internal void Run() {
			try {
				VExecuteNonLoop();
				}
			catch (Exception) {;}
			}
		}

	public class ThreadMan {
		ArrayList Threadables = new ArrayList();

		public void Add(IThreadable t) {
			lock (this) {
				for (int i=Threadables.Count-1; i>=0; i--)
					if (!((IThreadable)Threadables[i]).Thread.IsAlive)
						Threadables.RemoveAt(i);
				Threadables.Add(t);
				t.Thread = new Thread(new ThreadStart(t.Run));
				t.Thread.IsBackground = true;
				t.Thread.Start();
				}
			}

		public void SignalStop() {
			lock (this)
				foreach (IThreadable t in Threadables)
					t.Stop();
			}

		public void Join() {
			ArrayList ts;
			lock (this)
				ts = (ArrayList)Threadables.Clone();
			foreach (IThreadable t in ts)
				t.Thread.Join(2000);
			}

		public void Stop() {
			SignalStop();
			Join();
			}
		}
	}
