/*
 * Builds the byte stream that Decrypt reads: a 16-byte IV, AES-256-CBC ciphertext, an all-zero end
 * marker, a final padded block and a 128-byte trailer holding an HMAC-SHA256 of the ciphertext.
 * PushAES buffers plaintext, encrypts each complete block in place and feeds it into the running
 * inner hash. FinishAES pads the remainder and appends the marker and trailer. Pop releases only
 * finished bytes from the front of _buffer. PushRSA and FinishRSA instead collect a short
 * plaintext and encrypt it under an RSA public key.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;

namespace WELVAVIA
{
	namespace X
	{
		public class Encrypt
		{
			private const int KEY_SIZE 			= 32;
			private const int IV_SIZE  			= 16;

			/// <summary>
			/// Bytes at the front of _buffer that are final output and may be popped; bytes between
			/// here and _usedSize are plaintext still waiting for a full block.
			/// </summary>
			private int _bytesProcessed;
			private int _usedSize;
			/// <summary>
			/// Written into the last 4 bytes of the IV by AddIv.
			/// </summary>
			private int _messageSize;

			private byte[] _buffer;
			private int _rsaSize;

			private Org.BouncyCastle.Crypto.Digests.Sha256Digest _sha256;
			private System.Text.Encoding _encoding;

			private IBlockCipher  _blockCipher;
			private BufferedBlockCipher _cipher;
			private byte[] _symmetricKey;		
			private byte[] _iv;
			private byte[] _kIpad;
			private byte[] _kOpad;

			private bool _ivAdded = false;

			public Encrypt(byte[] symmetricKey = null,int messageSize = 0) 
			{
				_buffer = new byte[8192];
				_symmetricKey = new byte[KEY_SIZE];
				_iv = new byte[IV_SIZE];
				_kIpad = new byte[64];
				_kOpad = new byte[64];

				_encoding = System.Text.Encoding.UTF8;

				_blockCipher = new CbcBlockCipher(new AesEngine());
				_cipher = new BufferedBlockCipher(_blockCipher);
				_sha256 = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
				Reset(symmetricKey, messageSize);
			}

			~Encrypt() {}

			#region public methods

			public bool PushAES(byte[] data, int size)
			{
				// The buffer grows to keep 128 spare bytes, before the input checks run.
				if(_usedSize + size > _buffer.Length - 128) // Leave some room for overflow
				{
					Array.Resize(ref  _buffer, _usedSize + size + 128);
				}
				
				if(data == null || size == 0) 
				{
					return false;
				}

				// The IV counts as finished output and is neither encrypted nor hashed.
				if(_ivAdded == false)
				{
					AddIv();				// Adds IV '_buffer'
					_ivAdded = true;
				}

				Buffer.BlockCopy(data,0,_buffer,_usedSize,size);
				_usedSize += size;

				// _iv holds the last ciphertext block, so re-initializing on each call continues
				// one CBC chain across calls.
				ParametersWithIV parameters = new ParametersWithIV(new KeyParameter(_symmetricKey), _iv);
				_cipher.Init(true, parameters);

				while(_bytesProcessed + 16 <= _usedSize)
				{
					byte[] encryptedBytes = _cipher.ProcessBytes(_buffer, _bytesProcessed, 16);
					Buffer.BlockCopy(encryptedBytes,0,_buffer,_bytesProcessed,16);
					
					_sha256.BlockUpdate(encryptedBytes, 0, 16);
					Buffer.BlockCopy(encryptedBytes, 0, _iv, 0, 16);
					
					_bytesProcessed += 16;
				}
				return true;
			}

			/// <summary>
			/// Appends raw plaintext for FinishRSA and counts it as processed at once; a null data,
			/// or a push that takes _rsaSize plus size past 128, returns false without copying.
			/// </summary>
			public bool PushRSA(byte[] data, int size)
			{
				if(data == null) 
				{
					return false;
				}
				if(_usedSize + size > _buffer.Length - 128) // Leave some room for overflow
				{
					Array.Resize(ref  _buffer, _usedSize + size + 128);
				}

				if(_rsaSize + size > 128)
				{
					return false;
				}

				Buffer.BlockCopy(data, 0, _buffer, _usedSize, size);
				_usedSize += size;
				_bytesProcessed += size;
				return true;
			}	

			/// <summary>
			/// Clamps size to _bytesProcessed, so plaintext not yet encrypted is never handed out.
			/// The remaining bytes, including that plaintext, shift to the front.
			/// </summary>
			public int Pop(ref byte[] data, int size)
			{
				if (size > _bytesProcessed) 
				{
					size = _bytesProcessed;
				}

				if(size == 0)
				{
					return 0;
				}

				if(data != null)
				{
					Buffer.BlockCopy(_buffer, 0, data, 0, size);
				}

				_bytesProcessed -= size;
				_usedSize -= size;
				
				if(_usedSize != 0)
					Buffer.BlockCopy(_buffer, size, _buffer, 0, _usedSize);

				return size;
			}

			/// <summary>
			/// Discards buffered bytes but keeps the key, IV and hash state.
			/// </summary>
			public void ClearBuffer() 
			{
				_bytesProcessed = 0;
				_usedSize = 0;
			}

			/// <summary>
			/// Resets for the next message but restores the last ciphertext block as IV and marks
			/// it as written, so the next message continues the chain with no IV header; unpopped
			/// bytes are dropped.
			/// </summary>
			public void PrepareForNewMessage()
			{
				byte[] lastIv = new byte[IV_SIZE];
				Buffer.BlockCopy(_iv, 0, lastIv, 0, IV_SIZE);
				
				Reset(_symmetricKey, 0);
				Buffer.BlockCopy(lastIv, 0, _iv, 0, IV_SIZE);

				_ivAdded = true;
			}

			public void FinishAES(string privateKey, bool encryptSignature)
			{
				byte[] block_part1 = new byte[16];

				// Leftover bytes set the pad: 5 bytes give pad 11, and no leftover gives 16, a
				// full block of 16s, so the last byte always carries the count.
				int pad = 16 - (_usedSize - _bytesProcessed);
				_usedSize = _bytesProcessed;

				Buffer.BlockCopy (_buffer, _bytesProcessed, block_part1, 0, (16 - pad));

				for (int i = 16 - pad; i < (16); i++) 
				{
					block_part1[i] = (byte)pad;
				}

				byte[] emptyMessage = new byte[16];
				Array.Clear(emptyMessage,0,emptyMessage.Length);
				
				// The marker goes in as finished output, bypassing cipher and hash; Decrypt uses
				// it to find the message end.
				AddProcessed(emptyMessage,16);
				PushAES(block_part1, 16);

				byte[] computedHmac = new byte[_sha256.GetDigestSize()];
				_sha256.DoFinal(computedHmac, 0);
				_sha256.Reset();
				
				_sha256.BlockUpdate(_kOpad, 0, 64);
				_sha256.BlockUpdate(computedHmac, 0, 32);
				_sha256.DoFinal(computedHmac, 0);

				// Trailer layout: four zero bytes, which Decrypt reads as meaning an HMAC follows,
				// then the 32-byte HMAC, then zeros up to 128 bytes.
				byte[] signature = new byte[128]; //RSA encrypted block;
				Array.Clear (signature, 0, signature.Length);

				Buffer.BlockCopy(computedHmac, 0, signature, (0 + 4), computedHmac.Length);
				AddProcessed(signature, 128);
			}

			/// <summary>
			/// Encrypts every pushed byte with the recipient key and replaces the buffer with 128
			/// bytes of the result; RsaEncrypt throws ArgumentException when the data exceeds the
			/// key's input block size.
			/// </summary>
			public long FinishRSA(string recipientPublicKey)
			{
				byte[] data = Utilities.SubArray(_buffer, 0, _bytesProcessed);	
				byte[] encryptedData = RsaEncrypt(data, recipientPublicKey);
				Buffer.BlockCopy(encryptedData, 0, _buffer, 0, 128);
				_usedSize = 128;
				_bytesProcessed = 128;
				return 128;
			}

			private byte[] RsaEncrypt(byte[] data, string keyString)
			{
				RsaKeyParameters keyPair = GetPublicKeyFromString(keyString);	//Server public key in Base64-encoded string
				Pkcs1Encoding encoder = new Pkcs1Encoding(new RsaEngine());
				encoder.Init(true, keyPair);

				// Encrypt data
				if (data.Length > encoder.GetInputBlockSize())
				{
					throw new ArgumentException("Data length is larger than allowed size");
				}
				
				return encoder.ProcessBlock(data, 0, data.Length);
			}

			private AsymmetricKeyParameter GetPublicKeyFromStringPem(string pemString)
			{
				MemoryStream stream = GenerateStreamFromString(pemString);
				TextReader textReader = new StreamReader(stream);
				PemReader pemReader = new PemReader(textReader);
				
				AsymmetricKeyParameter publicKeyParam = (AsymmetricKeyParameter)pemReader.ReadObject();

				return publicKeyParam;
			}

			/// <summary>
			/// The Base64 bytes become the key bits of a SubjectPublicKeyInfo tagged rsaEncryption,
			/// so they must be a DER RSA public key.
			/// </summary>
			private RsaKeyParameters GetPublicKeyFromString(string keyString)
			{
				AlgorithmIdentifier algId = new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, null);
				SubjectPublicKeyInfo keyInfo = new SubjectPublicKeyInfo(algId, Convert.FromBase64String(keyString));
				return (RsaKeyParameters)PublicKeyFactory.CreateKey(keyInfo);
			}

			private MemoryStream GenerateStreamFromString(string value)
			{
				return new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
			}
			#endregion
			/* Encrypt methods
			 * size
			 * reset
			 * getsymmetrickey
			 * getBuffer
			 */
			#region getter methods

			public int Size()
			{
				return _bytesProcessed;
			}

			/// <summary>
			/// Clears the counters and IV, installs the key or a random one when it is null,
			/// rebuilds the pads and starts the inner hash. An exception, such as a key shorter
			/// than 32 bytes, is logged and swallowed, so the steps after it do not run.
			/// </summary>
			public void Reset(byte[] symmetricKey = null, int messageSize = 0)
			{
				try {
					_bytesProcessed = 0;
					_usedSize = 0;
					_rsaSize = 0;
					_iv = Enumerable.Repeat(((byte)0x00), IV_SIZE).ToArray();
					_ivAdded = false;

					_messageSize = messageSize;
					if(symmetricKey != null)
					{
						Buffer.BlockCopy(symmetricKey, 0, _symmetricKey, 0, _symmetricKey.Length);
					}
					else
					{
						SecureRandom srand = new SecureRandom ();
						srand.NextBytes (_symmetricKey);
					}
					_kIpad = Enumerable.Repeat(((byte)0x36), 64).ToArray();
					_kOpad = Enumerable.Repeat(((byte)0x5c), 64).ToArray();

					for (int i = 0; i < KEY_SIZE; i++)
					{
						_kIpad[i] ^= _symmetricKey[i];
						_kOpad[i] ^= _symmetricKey[i];
					}

					_sha256.Reset();
					_sha256.BlockUpdate(_kIpad, 0, 64);
				} 
				catch (Exception ex) {
					Logger.Add(ex.Message);
				}
			}

			public byte[] SymmetricKey()
			{
				return _symmetricKey;
			}
			
			/// <summary>
			/// Copies from pos to the end of the buffer's capacity, not just up to _usedSize; pos
			/// past the length gives null, and pos equal to it gives an empty array.
			/// </summary>
			public byte[] GetBuffer(int pos = 0)
			{
				if(pos > _buffer.Length) 
				{
					return null;
				}
				byte[] ret = new byte[_buffer.Length - pos];
				Buffer.BlockCopy(_buffer, pos, ret, 0, ret.Length);
				return ret;
			}
		#endregion
			/// <summary>
			/// Appends bytes as finished output without encrypting or hashing them, growing the
			/// buffer with 128 spare bytes.
			/// </summary>
			protected bool AddProcessed(byte[] data, int size)
			{
				if(_usedSize + size > _buffer.Length) 	// Check if there is enough room
				{
					Array.Resize(ref  _buffer, _usedSize + size + 128);
				}

				Buffer.BlockCopy(data,0,_buffer,_usedSize,size);

				_usedSize += size;
				_bytesProcessed += size;

				return true;
			}

			/// <summary>
			/// Runs a fresh CBC pass over plainText from _iv, hashes the first output block and
			/// carries that block forward as the next IV.
			/// </summary>
			protected void EncryptAES(byte[] plainText)
			{
 				byte[] encryptedBlock = Crypt(true, plainText, new ParametersWithIV(new KeyParameter(_symmetricKey), _iv));
				
				_sha256.BlockUpdate(encryptedBlock, 0, 16);
				Buffer.BlockCopy(encryptedBlock, 0, _iv, 0, 16);
			}

			/// <summary>
			/// The IV is 12 random bytes plus _messageSize in BitConverter byte order, written as
			/// the first output.
			/// </summary>
			protected void AddIv()
			{
				// Generate random 96bit part of the IV
				SecureRandom secureRandom = new SecureRandom ();
				byte[] ivRandom = new byte[12];
				secureRandom.NextBytes (ivRandom);
				Buffer.BlockCopy (ivRandom, 0, _iv, 0, 12);

				// Set last 4 bytes of the iv to the message size
				Buffer.BlockCopy(BitConverter.GetBytes(_messageSize), 0, _iv, 12, 4);

				AddProcessed(_iv,IV_SIZE);
			}
			
			private byte[] Crypt(bool forEncrypt, byte[] input, ICipherParameters parameters)
			{
				_cipher.Init(forEncrypt, parameters);
				return _cipher.DoFinal(input);
			}
		}
	} // end namespace X
}
