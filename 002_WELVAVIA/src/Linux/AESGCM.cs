using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Encrypts text with a password in AES-256-GCM. The key is derived from the password with
	/// PBKDF2 (HMAC-SHA1, 10000 rounds) over a random salt. The base64 result holds the salt
	/// (16 bytes), the nonce (16 bytes), then the cipher text with its 16-byte tag.
	/// </summary>
	public static class AESGCM
	{
		private const int SaltSize = 16;
		private const int NonceSize = 16;
		private const int KeyBitSize = 256;
		private const int MacBitSize = 128;
		private const int Iterations = 10000;

		private static readonly SecureRandom random = new SecureRandom();

		public static string SimpleEncryptWithPassword(string secretMessage, string password)
		{
			byte[] salt = new byte[SaltSize];
			byte[] nonce = new byte[NonceSize];
			random.NextBytes(salt);
			random.NextBytes(nonce);

			byte[] plainText = Encoding.UTF8.GetBytes(secretMessage);
			GcmBlockCipher cipher = CreateCipher(true, password, salt, nonce);
			byte[] result = new byte[SaltSize + NonceSize + cipher.GetOutputSize(plainText.Length)];
			Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
			Buffer.BlockCopy(nonce, 0, result, SaltSize, NonceSize);
			int length = cipher.ProcessBytes(plainText, 0, plainText.Length, result, SaltSize + NonceSize);
			cipher.DoFinal(result, SaltSize + NonceSize + length);
			return Convert.ToBase64String(result);
		}

		/// <summary>
		/// Reverses SimpleEncryptWithPassword. A wrong password or changed data fails the tag
		/// check and throws InvalidCipherTextException.
		/// </summary>
		public static string SimpleDecryptWithPassword(string encryptedMessage, string password)
		{
			byte[] encrypted = Convert.FromBase64String(encryptedMessage);
			byte[] salt = new byte[SaltSize];
			byte[] nonce = new byte[NonceSize];
			Buffer.BlockCopy(encrypted, 0, salt, 0, SaltSize);
			Buffer.BlockCopy(encrypted, SaltSize, nonce, 0, NonceSize);

			int offset = SaltSize + NonceSize;
			GcmBlockCipher cipher = CreateCipher(false, password, salt, nonce);
			byte[] plainText = new byte[cipher.GetOutputSize(encrypted.Length - offset)];
			int length = cipher.ProcessBytes(encrypted, offset, encrypted.Length - offset, plainText, 0);
			length += cipher.DoFinal(plainText, length);
			return Encoding.UTF8.GetString(plainText, 0, length);
		}

		private static GcmBlockCipher CreateCipher(bool forEncryption, string password, byte[] salt, byte[] nonce)
		{
			Pkcs5S2ParametersGenerator generator = new Pkcs5S2ParametersGenerator();
			generator.Init(PbeParametersGenerator.Pkcs5PasswordToUtf8Bytes(password.ToCharArray()), salt, Iterations);
			KeyParameter key = (KeyParameter)generator.GenerateDerivedMacParameters(KeyBitSize);

			GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
			cipher.Init(forEncryption, new AeadParameters(key, MacBitSize, nonce));
			return cipher;
		}
	}
}
