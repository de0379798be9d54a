// Part of the stand-in for the sync server: opens the 128-byte RSA block that starts every
// connection the client makes to the server, with the server's private key.
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;

namespace SyncServer
{
	public class KeyBlock
	{
		public const int Size = 128;

		private readonly AsymmetricKeyParameter _privateKey;

		public KeyBlock(string pemPath)
		{
			using (StreamReader reader = new StreamReader(pemPath))
			{
				_privateKey = ((AsymmetricCipherKeyPair)new PemReader(reader).ReadObject()).Private;
			}
		}

		/// <summary>
		/// Both layouts: 44 bytes {5, AES key, u64 user id} and 36 bytes {u32 low user id, AES key}.
		/// </summary>
		public byte[] Open(byte[] block, out ulong userId)
		{
			Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
			rsa.Init(false, _privateKey);
			byte[] plain = rsa.ProcessBlock(block, 0, block.Length);

			byte[] key = new byte[32];
			Buffer.BlockCopy(plain, 4, key, 0, 32);
			if (plain.Length == 44)
			{
				userId = BitConverter.ToUInt64(plain, 36);
			}
			else if (plain.Length == 36)
			{
				userId = BitConverter.ToUInt32(plain, 0);
			}
			else
			{
				throw new InvalidDataException("RSA block of " + plain.Length + " bytes");
			}
			return key;
		}
	}
}
