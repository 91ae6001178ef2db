using System;
using System.IO;

namespace Utils {
	/// <summary>
	/// Base of everything written to the wire or a file; Read starts after the type byte.
	/// </summary>
	[Serializable]
	public abstract class IWritable {
		public virtual void Read(BinaryReader r) {
		}

		public virtual void Write(BinaryWriter w) {
		}
	}
}
