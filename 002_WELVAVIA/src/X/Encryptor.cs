/*
 * Encrypts and decrypts messages for a direct peer connection with a hybrid scheme: RSA key pairs
 * loaded from PEM text (or generated and saved as PEM files), plus a 32-byte AES key authenticated
 * by a hand-built HMAC-SHA256. Init must run first. It parses both keys and calls
 * ResetSymmetricKey, which sets the AES key and derives the HMAC pads that every later encrypt and
 * decrypt uses. EncryptMessage emits an RSA-wrapped header carrying the AES key, then AES-CBC
 * blocks, an all-zero separator block, a padded final block and a 128-byte HMAC trailer. Push
 * collects incoming bytes and hands them to DecryptBytes, which parses from the IV onward, checks
 * the HMAC and exposes the result through DecryptedBuffer, IsFinished and Authentication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;

namespace WELVAVIA.X
{
	/// <summary>
	/// Carries an ExceptionReason so Push can tell a short buffer from a bad HMAC. The message-only
	/// constructors leave Reason at its default, InvalidPublicKey, the first enum member.
	/// </summary>
	[System.Serializable]
	internal class EncryptorException : Exception
	{
		public enum ExceptionReason 
		{
			InvalidPublicKey,
			InvalidPrivateKey,
			InsufficentBytesToDecrypt,
			InvalidHmac
		};
		
		
		private ExceptionReason _reason;
		
		public EncryptorException() { }
		public EncryptorException( string message ) : base( message ) { }
		public EncryptorException( string message, System.Exception inner ) : base( message, inner ) { }
		/// <summary>
		/// Leaves Message at the base default; only the constructor that takes an inner exception
		/// puts the reason name into Message.
		/// </summary>
		public EncryptorException( ExceptionReason reason ) 
		{ 
			_reason = reason; 
		}
		public EncryptorException( ExceptionReason reason, System.Exception inner ) : base( reason.ToString(), inner ) 
		{
			_reason = reason;
		}
		public ExceptionReason Reason {
			get { return _reason; }
		}
	}
	
	/// <summary>
	/// Implements IPasswordFinder so a PemReader can call GetPassword when it reads an encrypted
	/// private key.
	/// </summary>
	public class Encryptor: IPasswordFinder
	{
		System.Text.Encoding _encoding;
		private IBlockCipher _blockCipher;
		/// <summary>
		/// Wraps CBC-AES without padding. Crypt re-initialises it for each single 16-byte block, so
		/// CBC chaining comes from the callers copying each ciphertext block into the IV.
		/// </summary>
		private BufferedBlockCipher _cipher;
		
		private byte[] _symmetricKey;
		private AsymmetricKeyParameter _publicKey;
		private AsymmetricKeyParameter _privateKey;
		/// <summary>
		/// HMAC inner and outer pads derived from the current _symmetricKey; they are only valid
		/// after ResetSymmetricKey has run.
		/// </summary>
		private byte[] _kIpad;
		private byte[] _kOpad;
		private static string _privatePassword;
		/// <summary>
		/// Holds bytes pushed but not yet consumed; only the first _bufferSize bytes are valid.
		/// </summary>
		private byte[] _buffer;
		private int _bufferSize;
		private string _publicKeyString;
		
		Encryptor.eAuth _auth;
		bool _isFinished;
		
		byte[] _decryptedBuffer;
		
		public Encryptor()
		{
			_encoding = System.Text.Encoding.UTF8;
			_blockCipher = new CbcBlockCipher(new AesEngine());
           _cipher = new BufferedBlockCipher(_blockCipher);
           // 32 bytes gives AES-256. ResetSymmetricKey fills this array in place, so its length
           // fixes the key size.
           _symmetricKey = new byte[32]; /// AES
           // The password field is static, so every instance and the static key helpers share one
           // value. Each construction, including the one inside GetPrivateKeyFromString, assigns
           // it again.
           _privatePassword = "somepassword";
			_isFinished = false;
			_auth = eAuth.UNKNOWN;
			_buffer = new byte[4096];
			_bufferSize = 0;
		}
		
		public string PublicKeyString {
			get { return _publicKeyString; }
		}
		
		internal eAuth Authentication {
			get { return _auth; }
		}
		
		public bool IsFinished {
			get { return _isFinished; }
		}
		
		public byte[] DecryptedBuffer {
			get { return _decryptedBuffer; }
		}
		
		/// <summary>
		/// Returns -1 rather than 0 when nothing has been decrypted. DecryptBytes clears the buffer
		/// when it starts, so this also covers a call that threw.
		/// </summary>
		public int DecryptedBufferSize {
			get {
				if (_decryptedBuffer != null)
					return _decryptedBuffer.Length;
				
				return -1;
			}
		}
		
		/// <summary>
		/// Each parse failure is wrapped with InvalidPublicKey or InvalidPrivateKey, so the caller
		/// knows which PEM was bad. PublicKeyString becomes the Base64 of the key bits inside
		/// SubjectPublicKeyInfo, the same form that PublicKeyPemToPlain returns. Init ends by
		/// drawing a fresh random AES key, so calling it again discards any key set earlier.
		/// </summary>
		public void Init(string publicKey, string privateKey)
		{
			try {
				_publicKey = GetPublicKeyFromString(publicKey);
				SubjectPublicKeyInfo r = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_publicKey);
				_publicKeyString = Convert.ToBase64String(r.GetPublicKey().GetEncoded());
			}
			catch (Exception e){
				throw new EncryptorException(EncryptorException.ExceptionReason.InvalidPublicKey, e);
			}
			
			try {
				_privateKey = GetPrivateKeyFromString(privateKey);
			}
			catch (Exception e) {
				throw new EncryptorException(EncryptorException.ExceptionReason.InvalidPrivateKey, e);
			}

			ResetSymmetricKey();
		}
		
		/// <summary>
		/// A supplied key must hold at least 32 bytes. Only the first 32 are copied, and a shorter
		/// array makes Buffer.BlockCopy throw. Without an argument, a random key is drawn instead.
		/// </summary>
		public void ResetSymmetricKey(byte[] symmetricKey = null)
		{
			if (symmetricKey !=  null)
			{
				Buffer.BlockCopy(symmetricKey, 0, _symmetricKey, 0, _symmetricKey.Length);
			}
			else
			{
				SecureRandom srd = new SecureRandom();
				srd.NextBytes(_symmetricKey);
			}
			
			
			// HMAC pads over the 64-byte SHA-256 block. The 32-byte key is treated as
			// zero-extended, so bytes 32 to 63 stay plain 0x36 and 0x5C, while bytes 0 to 31 are
			// XORed with the key.
			_kIpad = Enumerable.Repeat<byte>(0x36, 64).ToArray();
			_kOpad = Enumerable.Repeat<byte>(0x5C, 64).ToArray();
			for (int i = 0; i < 32; ++i) {
				_kIpad[i] ^= _symmetricKey[i];
				_kOpad[i] ^= _symmetricKey[i];
			}
		}
		
		/// <summary>
		/// Generates a key pair that will be used to encrypt session key and 
		/// decrypt saved secret.  Should only be done once when account 
		/// is created.  Public and private keys are stored in account folder
		/// using pem encoding.
		/// 
		/// </summary>
		/// <param name="accountFolder">
		/// A <see cref="System.String"/>
		/// </param>
		public void GenerateKeyPair(string accountFolder)
		{				
			// Uses a 1024-bit modulus, so each RSA block, including the header EncryptMessage
			// emits, is 128 bytes.
			RsaKeyPairGenerator r = new RsaKeyPairGenerator();
			r.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 1024));
			
			AsymmetricCipherKeyPair keyPair = r.GenerateKeyPair();

			// FileMode.Create overwrites any key files already in the folder.
			using (FileStream fs = new FileStream(Path.Combine(accountFolder, "publicKey.pem"), FileMode.Create, FileAccess.ReadWrite)) 
			{
				using (StreamWriter sw = new StreamWriter(fs))
				{
					PemWriter pwPub = new PemWriter(sw);
					pwPub.WriteObject(keyPair.Public);
				}
			}
			
			using (FileStream fs = new FileStream(Path.Combine(accountFolder, "privateKey.pem"), FileMode.Create, FileAccess.ReadWrite))
			{
				using (StreamWriter sw = new StreamWriter(fs))
				{
					PemWriter pwPriv = new PemWriter(sw);
					// The private key is written encrypted under the password from GetPassword.
					// Reading it back needs the same value in the shared static field.
					pwPriv.WriteObject(keyPair.Private, "AES_256-ECB", (GetPassword()), new SecureRandom());
				}
			}
			
			// Reading the files back and calling Init makes the new pair active and also picks a
			// new AES key.
			string pubKey = System.IO.File.ReadAllText(Path.Combine(accountFolder, "publicKey.pem"));
			string priKey = System.IO.File.ReadAllText(Path.Combine(accountFolder, "privateKey.pem"));
			
			Init(pubKey, priKey);
		}
		
		/// <summary>
		/// Uses PKCS#1 v1.5 padding. With a 1024-bit key the input limit is 117 bytes, which the
		/// 44-byte header from EncryptMessage fits. The output is one block the size of the
		/// modulus.
		/// </summary>
		private byte[] RsaEncrypt(byte[] data, AsymmetricKeyParameter key)
		{
			var e = new Pkcs1Encoding(new RsaEngine());
            e.Init(true, key);
            
            if (data.Length > e.GetInputBlockSize())
            	throw new ArgumentException("Data length is larger than allowed size");
            
			List<byte> b = new List<byte>();
			
			b.AddRange(e.ProcessBlock(data, 0, data.Length));
	
			return b.ToArray();
		}
		
		/// <summary>
		/// Same as RsaEncrypt but with OAEP padding, which takes more room per block, so the size
		/// limit is lower.
		/// </summary>
		private byte[] RsaEncryptSignature(byte[] data, AsymmetricKeyParameter key)
		{
			var e = new OaepEncoding(new RsaEngine());
            e.Init(true, key);
            
            if (data.Length > e.GetInputBlockSize())
            	throw new ArgumentException("Data length is larger than allowed size");
            
			List<byte> b = new List<byte>();
						
			b.AddRange(e.ProcessBlock(data, 0, data.Length));
	
			return b.ToArray();
		}
		
		/// <summary>
		/// Counterpart of RsaEncrypt. The data must be a single RSA block; no length check is made
		/// here.
		/// </summary>
		private byte[] RsaDecrypt(byte[] data, AsymmetricKeyParameter key)
		{
			var e = new Pkcs1Encoding(new RsaEngine());
            e.Init(false, key);
            
           	return e.ProcessBlock(data, 0, data.Length);
		}
		
		public static AsymmetricKeyParameter GetPublicKeyFromString(string pemString)
		{
			var fileStream = GenerateStreamFromString(pemString);
			TextReader textReader = new StreamReader(fileStream);
			var pemReader = new PemReader(textReader);
			return (AsymmetricKeyParameter)pemReader.ReadObject();
		}
		
		/// <summary>
		/// Passes a new Encryptor as the IPasswordFinder so an encrypted PEM can be opened.
		/// PemReader returns a key pair for a traditional RSA private key PEM and a single key for
		/// other forms; both paths return the private key parameter.
		/// </summary>
		public static AsymmetricKeyParameter GetPrivateKeyFromString(string pemString)
		{
			var fileStream = GenerateStreamFromString(pemString);
			TextReader textReader = new StreamReader(fileStream);
			var pemReader = new PemReader(textReader, new Encryptor());
			var read = pemReader.ReadObject();
			if (read is AsymmetricCipherKeyPair)
				return ((AsymmetricCipherKeyPair)read).Private;
			else
			{
				return (AsymmetricKeyParameter)read;
			}
		}
		
		public static string GetPublicKeyPem(string filename)
		{
			return System.IO.File.ReadAllText(filename);
		}
		
		public static string GetPublicKey(string filename)
		{		
			string tmpStr = GetPublicKeyPem(filename);
			return PublicKeyPemToPlain(tmpStr);
		}
		
		private static string PublicKeyPemToPlain(string keyString)
		{
			AsymmetricKeyParameter key = GetPublicKeyFromString(keyString);
			
			SubjectPublicKeyInfo j = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key);
			return Convert.ToBase64String(j.GetPublicKey().GetEncoded());
		}
		
		/// <summary>
		/// Stores the password in the static field as a side effect, before the file is read.
		/// </summary>
		public static string GetPrivateKeyPem(string filename, string password)
		{
			_privatePassword = password;
			return System.IO.File.ReadAllText(filename);
		}
		
		public static string GetPrivateKey(string filename, string password)
		{
			string tmpStr = GetPrivateKeyPem(filename, password);
			return PrivateKeyPemToPlain(tmpStr);			
		}
		
		/// <summary>
		/// Returns the Base64 of the DER-encoded PKCS#8 PrivateKeyInfo.
		/// </summary>
		private static string PrivateKeyPemToPlain(string keyString)
		{			
			AsymmetricKeyParameter key = GetPrivateKeyFromString(keyString);
			
			PrivateKeyInfo j = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key);
			
			return Convert.ToBase64String(j.GetDerEncoded());
		}
		
		/// <summary>
		/// With a 16-byte input and no padding, DoFinal returns exactly one 16-byte block. Init on
		/// every call resets the chaining state to the IV it is given.
		/// </summary>
		private byte[] Crypt(bool forEncrypt, byte[] input, ICipherParameters parameters)
        {
            try
            {
            	_cipher.Init(forEncrypt, parameters);
            	return _cipher.DoFinal(input);
           	}
            catch (CryptoException)
            {
                // This can happen if you supply the wrong key with which to decrypt, 
                // Or use padding that is not part of the original block in the encrypted data
            	throw;
            }
        }
		
		private byte[] CombineArrays(byte[] source1, byte[] source2)
		{
			byte[] combTab = new byte[source1.Length + source2.Length];
   			Buffer.BlockCopy(source1, 0, combTab, 0, source1.Length);
   			Buffer.BlockCopy(source2, 0, combTab, source1.Length, source2.Length);	
   			
   			return combTab;
		}
		
		/// <summary>
		/// Creates message that will be sent through the direct connection 
		/// to peer
		/// 
		/// </summary>
		/// <param name="data">
		/// A <see cref="System.String"/>
		/// </param>
		/// <param name="userId">
		/// A <see cref="System.UInt64"/>
		/// </param>
		/// <returns>
		/// The encrypted message as byte array
		/// </returns>
		public byte[] EncryptMessage(string data, ulong userId = 0)
		{
			////////////////////////////////////////////////////////////
			// Encrypt Header
			////////////////////////////////////////////////////////////
			List<byte> headerArr = new List<byte>();
			
			// Header layout before RSA: a 4-byte control code, the 32-byte AES key and an 8-byte
			// user id, 44 bytes in all, in the platform's byte order.
			int controlCode = 5;
			byte[] cbytes = BitConverter.GetBytes(controlCode);
			headerArr.AddRange(cbytes);
			
			headerArr.AddRange(_symmetricKey);
			
			ulong id = userId;
			byte[] ibytes = BitConverter.GetBytes(id);
			headerArr.AddRange(ibytes);

			byte[] header = RsaEncrypt(headerArr.ToArray(), _publicKey);
			
			//////////////////////////////////////////
			// Encrypt Data
			//////////////////////////////////////////
		
			headerArr.Clear();
			// Init, 16 random bytes
			SecureRandom rd = new SecureRandom();
			// A fresh random IV for each message. It is written in clear ahead of the ciphertext
			// and is not covered by the HMAC.
			byte[] iv = new byte[16];
			rd.NextBytes(iv);
		
			headerArr.AddRange(iv);
			
			IDigest digest = new Sha256Digest();
			digest.BlockUpdate(_kIpad, 0, 64); // HMAC k_ipad
			byte[] tmparr = _encoding.GetBytes(data);
			byte[] buffer2 = new byte[16];
			int i;
			// Encrypts each whole 16-byte block. Copying each ciphertext block into iv makes the
			// separate calls chain as CBC, and the MAC covers ciphertext only.
			for (i = 0; i + 16 <= tmparr.Length; i += 16) {
				Buffer.BlockCopy(tmparr, i, buffer2, 0, 16);
				byte[] encryptedBlock = Crypt(true, buffer2, new ParametersWithIV(new KeyParameter(_symmetricKey), iv));
				headerArr.AddRange(encryptedBlock);
				digest.BlockUpdate(encryptedBlock, 0, 16); // HMAC data
				Buffer.BlockCopy(encryptedBlock, 0, iv, 0, 16);
			}
			// The cleared block is appended in clear as the separator that DecryptBytes stops at;
			// it is not MACed.
			Array.Clear(buffer2, 0, buffer2.Length);
			
			headerArr.AddRange(buffer2);
			
			// PKCS7 padding
			int sizeforpadding = 16 - (tmparr.Length - i);
			// Example: 20 data bytes leave i at 16, so 4 bytes are copied and 12 bytes of value 12
			// fill the block. If the length is a multiple of 16, including empty data, the last
			// block is 16 bytes of value 16.
			Buffer.BlockCopy(tmparr, i, buffer2, 0, tmparr.Length - i);
			for (int k = 16 - sizeforpadding; k < 16; ++k)
				buffer2[k] = (byte)sizeforpadding;
			// Encrypt last block with padding
			byte[] encryptedBlock2 = Crypt(true, buffer2, new ParametersWithIV(new KeyParameter(_symmetricKey), iv));
			headerArr.AddRange(encryptedBlock2);
			digest.BlockUpdate(encryptedBlock2, 0, 16); // HMAC data
		
			byte[] encData = headerArr.ToArray();
			
			////////////////////////////////////
			// HMAC
			////////////////////////////////////
			byte[] buf1 = new byte[digest.GetDigestSize()];
			// Outer HMAC step: SHA-256 over k_opad followed by the inner hash h1, giving the
			// 32-byte tag in buf1.
			digest.DoFinal(buf1, 0); // HMAC h1
			IDigest digest2 = new Sha256Digest();
			digest2.BlockUpdate(_kOpad, 0, 64); // HMAC k_opad
			digest2.BlockUpdate(buf1, 0, 32); // HMAC h1
			digest2.DoFinal(buf1, 0); // HMAC h2
		
			// Write hmac
			byte[] buf = new byte[128];
			// The trailer is 128 zero bytes with the tag at offsets 4 to 35, which is where
			// DecryptBytes reads it.
			Array.Clear(buf, 0, buf.Length);
			Buffer.BlockCopy(buf1, 0, buf, 4, buf1.Length);
			
			// Final layout: RSA header, IV, data blocks, separator, padded block, trailer.
			// Example: 20 bytes of text give 128 + 16 + 16 + 16 + 16 + 128 = 320 bytes.
			byte[] finalc = CombineArrays(header, encData);
			finalc = CombineArrays(finalc, buf);
			return finalc;
		}

		/// <summary>
		/// Appends incoming bytes and tries to decode one message from the start of the buffer,
		/// which must begin at an IV. On success, the consumed bytes are shifted out and any
		/// following bytes wait for a later call. A short buffer is kept whole to wait for more
		/// data. A bad HMAC, or any other exception such as bad padding, discards the whole buffer.
		/// </summary>
		public void Push(byte[] data, int dataSize, bool decryptFirstMessageOnly, out int firstMessageSize)
		{
			if (_bufferSize + dataSize > _buffer.Length) 
			{
				// Grows to exactly the size needed; the buffer is never shrunk.
				Array.Resize(ref _buffer, _bufferSize + dataSize);
			}
			Buffer.BlockCopy(data, 0, _buffer, _bufferSize, dataSize);
			_bufferSize += dataSize;
			
			firstMessageSize = 0;
			
			try
			{
				int bytesProcessed;
				DecryptBytes(_buffer, _bufferSize, out bytesProcessed);
				
				if (_isFinished)
				{
					Buffer.BlockCopy(_buffer, bytesProcessed, _buffer, 0, _bufferSize - bytesProcessed);
					_bufferSize -= bytesProcessed;
				}
				
				// firstMessageSize stays 0 unless the HMAC passed and the caller asked for it. It
				// then counts the whole consumed message, trailer included.
				if (_auth == eAuth.PASSED && decryptFirstMessageOnly)
				{
					firstMessageSize = bytesProcessed;
				}

			}
			catch (EncryptorException e)
			{
				if (e.Reason == EncryptorException.ExceptionReason.InsufficentBytesToDecrypt)
				{
					/// not enough bytes to decrypt
					/// remaining bytes stay in buffer
				}
				else if (e.Reason == EncryptorException.ExceptionReason.InvalidHmac)
				{
					_bufferSize = 0;
				}
			}
			catch (Exception)
			{
				_bufferSize = 0;
			}
		}
		
		/// <summary>
		/// The data must start at the IV, after the RSA header, and bufSize bounds how much of it
		/// is valid. Any missing piece throws InsufficentBytesToDecrypt so Push can retry later.
		/// </summary>
		public byte[] DecryptBytes(byte[] data, int bufSize, out int bytesProcessed)
		{
			_decryptedBuffer = null;
			_isFinished = false;
			
			if (bufSize < 16)
			{
				throw new EncryptorException(EncryptorException.ExceptionReason.InsufficentBytesToDecrypt);
			}
			
			byte[] iv = new byte[16];
			Buffer.BlockCopy(data, 0, iv, 0, 16);
			
			IDigest digest = new Sha256Digest();
			digest.BlockUpdate(_kIpad, 0, 64); // HMAC k_ipad
			
			bytesProcessed = 16;
			byte[] buffer2 = new byte[16];
			byte[] buffer3 = new byte[16];
			Array.Clear(buffer3, 0, buffer3.Length);
			
			List<byte> decryptedBytes = new List<byte>();
			byte[] lastBlock;
			
			// Each ciphertext block is MACed, decrypted and then becomes the IV for the next. The
			// loop ends at the all-zero separator or when fewer than 16 bytes remain.
			while (bytesProcessed + 16 <= bufSize) {
				Buffer.BlockCopy(data, bytesProcessed, buffer2, 0, 16);
				if (buffer2.SequenceEqual(buffer3)) {
					break; // found the empty block
				}
				digest.BlockUpdate(buffer2, 0, 16); // HMAC data
				byte[] decryptedData = Crypt(false, buffer2, new ParametersWithIV(new KeyParameter(_symmetricKey), iv));

				decryptedBytes.AddRange(decryptedData);
				Buffer.BlockCopy(buffer2, 0, iv, 0, 16);
				bytesProcessed += 16;
			}
			
			// Needs the separator plus the final block. If the loop ran out of data before finding
			// a separator, fewer than 16 bytes remain and this throws.
			if (bufSize - bytesProcessed >= 16 + 16) 
			{
				Buffer.BlockCopy(data, bytesProcessed + 16, buffer2, 0, 16);
				digest.BlockUpdate(buffer2, 0, 16); // HMAC data
				lastBlock = Crypt(false, buffer2, new ParametersWithIV(new KeyParameter(_symmetricKey), iv));
				
				bytesProcessed += 16 + 16; // encmsg2, padding
			}
			else
			{
				throw new EncryptorException(EncryptorException.ExceptionReason.InsufficentBytesToDecrypt);
			}
			
			byte[] buf1 = new byte[digest.GetDigestSize()];
			digest.DoFinal(buf1, 0); // HMAC h1
			IDigest digest2 = new Sha256Digest();
			digest2.BlockUpdate(_kOpad, 0, 64); // HMAC k_opad
			digest2.BlockUpdate(buf1, 0, 32); // HMAC h1
			digest2.DoFinal(buf1, 0); // HMAC h2
			
			// The tag is compared before the padding is examined, so a tampered message fails as
			// InvalidHmac. Authentication keeps the outcome of the last trailer checked.
			if (bufSize - bytesProcessed >= 128)
			{
				byte[] bhmac = new byte[32];
				Buffer.BlockCopy(data, bytesProcessed + 4, bhmac, 0, 32);
				bytesProcessed += 128;
				if (!bhmac.SequenceEqual(buf1)) 
				{
					_auth = eAuth.FAILED;
					
					throw new EncryptorException(EncryptorException.ExceptionReason.InvalidHmac);
				}
				else
				{
					_auth = eAuth.PASSED;
				}
			}
			else
			{
				throw new EncryptorException(EncryptorException.ExceptionReason.InsufficentBytesToDecrypt);
			}
			
			// PKCS7 padding of the last block, removed once the HMAC has been checked
			int padding = lastBlock[15];
			// The padding byte must be 1 to 16. Example: a last byte of 12 keeps the first 4 bytes
			// of the block.
			if (padding < 1 || padding > 16)
			{
				throw new CryptoException("Invalid padding");
			}
			byte[] unpaddedMsg = new byte[16 - padding];
			Buffer.BlockCopy(lastBlock, 0, unpaddedMsg, 0, unpaddedMsg.Length);
			decryptedBytes.AddRange(unpaddedMsg);
			
			_decryptedBuffer = decryptedBytes.ToArray();
			
			_isFinished = true;
			
			return _decryptedBuffer;			
		}
		
		/// <summary>
		/// Same as DecryptBytes, decoded as UTF-8 to match EncryptMessage.
		/// </summary>
		public string DecryptMessage(byte[] data, int bufSize, out int bytesProcessed)
		{
			return _encoding.GetString(DecryptBytes(data, bufSize, out bytesProcessed));
		}
				
		public enum eAuth
		{
			UNKNOWN,
			FAILED,
			PASSED
		}
		
		/// <summary>
		/// Called by PemReader when reading a key and by GenerateKeyPair when writing one; returns
		/// the shared static password.
		/// </summary>
		public char [] GetPassword()
		{
			return System.Linq.Enumerable.ToArray(_privatePassword);
		}
					
		/// <summary>
		/// A null value becomes an empty stream rather than an exception here.
		/// </summary>
		public static MemoryStream GenerateStreamFromString(string value)
		{
		    return new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
		}
		
		/// <summary>
		/// Decodes the last successful decrypt. DecryptBytes clears the buffer when it starts, so
		/// after a failure there is nothing to decode.
		/// </summary>
		public string GetDecryptedString()
		{
			return _encoding.GetString(_decryptedBuffer);
		}
	}
}
