using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyncServer;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// The sync server stand-in's own AES framing (stubs/SyncServer) against the client's codec.
	/// </summary>
	public class SyncServerTests
	{
		private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

		private static byte[] ClientMessage(Encrypt encrypt, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			encrypt.PushAES(data, data.Length);
			encrypt.FinishAES(null, false);
			byte[] message = new byte[encrypt.Size()];
			encrypt.Pop(ref message, message.Length);
			encrypt.PrepareForNewMessage();
			return message;
		}

		[Fact]
		public void ServerReadsChainedClientMessages()
		{
			Encrypt encrypt = new Encrypt();
			encrypt.Reset(Key);
			byte[] first = ClientMessage(encrypt, "<XML><REQUEST Command=\"Logon\"/></XML>");
			byte[] second = ClientMessage(encrypt, "KPALV");
			Wire wire = new Wire(new MemoryStream(first.Concat(second).ToArray()));
			FrameDecoder decoder = new FrameDecoder(Key);
			Assert.Equal("<XML><REQUEST Command=\"Logon\"/></XML>", Encoding.UTF8.GetString(decoder.Open(wire)));
			Assert.Equal("KPALV", Encoding.UTF8.GetString(decoder.Open(wire)));
		}

		[Fact]
		public void ClientReadsChainedServerMessages()
		{
			FrameEncoder encoder = new FrameEncoder(Key);
			Decrypt decrypt = new Decrypt(Key, string.Empty);
			foreach (string text in new[] { "<XML><RESPONSE Status=\"1\"/></XML>", "0123456789abcdef" })
			{
				byte[] message = encoder.Seal(Encoding.UTF8.GetBytes(text));
				decrypt.Push(message, message.Length);
				Assert.Equal(Decrypt.Auth.PASSED, decrypt.Authentication());
				Assert.Equal(text, decrypt.GetAllDataAsString());
			}
		}

		[Fact]
		public void ServerRefusesTamperedHmac()
		{
			Encrypt encrypt = new Encrypt();
			encrypt.Reset(Key);
			byte[] message = ClientMessage(encrypt, "<XML><REQUEST Command=\"Logon\"/></XML>");
			message[message.Length - 128 + 4] ^= 1;
			Assert.Throws<CryptographicException>(() => new FrameDecoder(Key).Open(new Wire(new MemoryStream(message))));
		}
	}
}
