// Part of the stand-in for the sync server: base64 of a zlib stream, the form the client uses for
// compressed attributes such as AddFiles' Files and a team's CustomData.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Utilities.Zlib;

namespace SyncServer
{
	public static class Packing
	{
		public static string CompressEncode(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			MemoryStream output = new MemoryStream();
			using (ZOutputStream zlib = new ZOutputStream(output, JZlib.Z_DEFAULT_COMPRESSION))
			{
				zlib.Write(data, 0, data.Length);
				zlib.Finish();
			}
			return Convert.ToBase64String(output.ToArray());
		}

		public static string DecodeDecompress(string data)
		{
			MemoryStream output = new MemoryStream();
			using (ZInputStream zlib = new ZInputStream(new MemoryStream(Convert.FromBase64String(data))))
			{
				zlib.CopyTo(output);
			}
			return Encoding.UTF8.GetString(output.ToArray());
		}
	}
}
