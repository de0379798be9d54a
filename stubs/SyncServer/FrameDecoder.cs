// Part of the stand-in for the sync server: reads messages in the client's AES framing,
// checks the trailer's HMAC and follows the CBC chain across messages.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SyncServer
{
	public class FrameDecoder
	{
		private readonly byte[] _key;
		private byte[] _chain;

		public FrameDecoder(byte[] key)
		{
			_key = key;
		}

		/// <summary>
		/// Reads one whole message; a trailer that does not authenticate it throws.
		/// </summary>
		public byte[] Open(Wire wire)
		{
			if (_chain == null)
			{
				_chain = wire.Read(16);
			}

			MemoryStream blocks = new MemoryStream();
			for (byte[] block = wire.Read(16); !IsZero(block); block = wire.Read(16))
			{
				blocks.Write(block, 0, 16);
			}
			byte[] last = wire.Read(16);
			byte[] trailer = wire.Read(128);
			blocks.Write(last, 0, 16);
			byte[] cipher = blocks.ToArray();

			byte[] mac;
			using (HMACSHA256 hmac = new HMACSHA256(_key))
			{
				mac = hmac.ComputeHash(cipher);
			}
			int diff = trailer[0] | trailer[1] | trailer[2] | trailer[3];
			for (int i = 0; i < 32; i++)
			{
				diff |= mac[i] ^ trailer[4 + i];
			}
			if (diff != 0)
			{
				throw new CryptographicException("message HMAC does not match");
			}

			byte[] plain;
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.None;
				using (ICryptoTransform transform = aes.CreateDecryptor(_key, _chain))
				{
					plain = transform.TransformFinalBlock(cipher, 0, cipher.Length);
				}
			}
			_chain = last;

			int pad = plain[plain.Length - 1];
			if (pad < 1 || pad > 16)
			{
				throw new CryptographicException("bad padding");
			}
			byte[] message = new byte[plain.Length - pad];
			Buffer.BlockCopy(plain, 0, message, 0, message.Length);
			return message;
		}

		private static bool IsZero(byte[] block)
		{
			foreach (byte b in block)
			{
				if (b != 0)
				{
					return false;
				}
			}
			return true;
		}
	}
}
