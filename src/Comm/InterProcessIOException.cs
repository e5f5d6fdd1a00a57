/*
 * An exception carrying two public fields the thrower can set: a server-availability flag,
 * initially true, and an unsigned error code, initially zero.
 */
using System;
using System.Runtime.Serialization;

namespace SolmeRo.Comm
{
	public class InterProcessIOException : System.Exception
	{
		public bool IsServerAvailable = true;
		public uint ErrorCode = 0;
		public InterProcessIOException(string text) : base(text) { }

		protected InterProcessIOException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
