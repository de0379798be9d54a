using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
	/// <summary>
	/// The fixed part of one message between peers, sent right after its type byte. Explicit
	/// offsets fix the 24 bytes on the wire: the message id at 0, the recipient count at 8, the
	/// body length in two-byte chars at 12 and the creation time as a UTC Windows file time at 16.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct MessageHeader
	{
		[FieldOffset(0)]
		public ulong UniqueId;
		[FieldOffset(8)]
		public uint NumRecipients;
		[FieldOffset(12)]
		public uint MessageBodySizeChars;
		[FieldOffset(16)]
		public ulong CreateDate;

		public void Reset()
		{
			UniqueId = 0;
			NumRecipients = 0;
			MessageBodySizeChars = 0;
			CreateDate = 0;
		}
	}
}
