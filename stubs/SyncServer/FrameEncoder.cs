// Part of the stand-in for the sync server: writes messages in the client's AES framing:
// clear IV before the first message, AES-256-CBC with PKCS#7 padding, a
// clear zero block before the last cipher block, and a 128-byte trailer holding 4 zero bytes and
// the HMAC-SHA256 of the cipher blocks. Later messages chain on the previous last block.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SyncServer
{
	public class FrameEncoder
	{
		private readonly byte[] _key;
		private byte[] _chain;

		public FrameEncoder(byte[] key)
		{
			_key = key;
		}

		public byte[] Seal(byte[] plain)
		{
			MemoryStream output = new MemoryStream();
			if (_chain == null)
			{
				// 12 random bytes and the message size, which the client always leaves at 0
				_chain = new byte[16];
				using (RandomNumberGenerator random = RandomNumberGenerator.Create())
				{
					random.GetBytes(_chain, 0, 12);
				}
				output.Write(_chain, 0, 16);
			}

			byte[] cipher;
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				using (ICryptoTransform transform = aes.CreateEncryptor(_key, _chain))
				{
					cipher = transform.TransformFinalBlock(plain, 0, plain.Length);
				}
			}

			output.Write(cipher, 0, cipher.Length - 16);
			output.Write(new byte[16], 0, 16);
			output.Write(cipher, cipher.Length - 16, 16);

			byte[] trailer = new byte[128];
			using (HMACSHA256 hmac = new HMACSHA256(_key))
			{
				Buffer.BlockCopy(hmac.ComputeHash(cipher), 0, trailer, 4, 32);
			}
			output.Write(trailer, 0, trailer.Length);

			_chain = new byte[16];
			Buffer.BlockCopy(cipher, cipher.Length - 16, _chain, 0, 16);
			return output.ToArray();
		}
	}
}
