/*
 * Decrypts a stream of AES-256-CBC messages that arrives in chunks of any size, and checks each
 * message with an HMAC-SHA256 over its ciphertext. Push appends input to _buffer and drives a step
 * machine. GetIv reads the 16-byte IV, GetMessage decrypts blocks in place until an all-zero block
 * marks the end, and GetSignature decrypts the final padded block, strips the pad and compares the
 * HMAC held in a 128-byte trailer. A message that passes is appended to _decryptedBuffer, and the
 * next message continues the same CBC chain without a new IV. Pop and GetBuffer hand out verified
 * bytes first, then the plaintext of the message still in flight.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Operators;

namespace WELVAVIA
{
	namespace X
	{
		public class Decrypt
		{
			/// <summary>
			/// Result of the last HMAC check: PASSED after a message verifies, FAILED just before
			/// GetSignature throws, and back to UNKNOWN once Pop has drained every verified byte.
			/// </summary>
			public enum Auth
			{
				UNKNOWN,
				FAILED,
				PASSED
			}

			protected enum Step
			{
				IV = 1,
				MESSAGE,		// Decrypting
				HMAC,			// Calculating HMAC while decrypting
				SIGNATURE,		// Checksum_part1 : Padding, HMAC
				FINISHED		// Message is finished
			} 

			private bool 	_finished;
			private Step 	_step;
			private Auth 	_auth;
			private bool 	_init;
			/// <summary>
			/// Offset in _buffer of the first block not yet decrypted; _buffer from 16 up to this
			/// offset holds plaintext of the current message, because blocks are decrypted in
			/// place.
			/// </summary>
			private int	_bytesProcessed;
			/// <summary>
			/// Plaintext bytes of the unverified in-flight message, stored in _buffer from offset
			/// 16.
			/// </summary>
			private int	_currentMessageSize;
			/// <summary>
			/// Verified plaintext bytes waiting at the start of _decryptedBuffer.
			/// </summary>
			private int	_decryptedSize;

			private byte[]		_symmetricKey = new byte[32];
			private byte[]		_iv = new byte[16];
			private int			_bufferSize;
			/// <summary>
			/// Input bytes consumed since the last Reset(): 16 for the IV, 16 per decrypted block
			/// and 144 for the end marker plus trailer. Push returns this for the first message.
			/// </summary>
			private int			_hostBytesUsed;
			private IBlockCipher  _blockCipher;
			private BufferedBlockCipher _cipher;
			private Org.BouncyCastle.Crypto.Digests.Sha256Digest _sha256;
			/// <summary>
			/// HMAC pad blocks: 64 bytes of 0x36 or 0x5c with the 32-byte key XORed into the first
			/// half, rebuilt by every Reset.
			/// </summary>
			private byte[] _kIpad;
			private byte[] _kOpad;
			private byte[] _buffer;
			private byte[] _decryptedBuffer;
			/// <summary>
			/// One capacity shared by _buffer and _decryptedBuffer; IncreaseBuffer grows both
			/// together.
			/// </summary>
			private int			_bufferAllocSize;
			private string 		_publicKey;

			public Decrypt(byte[] symmetricKey, string publicKey)
			{
				ConstructInit();
				Reset(symmetricKey, publicKey);
			}

			public Decrypt() 
			{
				ConstructInit();
				Reset();
			}

			private void ConstructInit()
			{
				_buffer = null;
				_bufferAllocSize = 0;
				_decryptedSize = 0;
				_decryptedBuffer = null;
				_hostBytesUsed = 0;

				_bytesProcessed = 0;
				_auth = Auth.UNKNOWN;
				_blockCipher = new CbcBlockCipher(new AesEngine());
				_cipher = new BufferedBlockCipher(_blockCipher);
				_sha256 = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
			}
			~Decrypt() {}

			/// <summary>
			/// Appends size bytes of data, then processes as far as the buffered bytes allow; a
			/// partial block or an incomplete trailer waits for the next call. Returns 0, unless
			/// decryptFirstMessageOnly is set and a message has just verified; it then stops and
			/// returns _hostBytesUsed. A failed HMAC surfaces as the CError thrown by GetSignature.
			/// </summary>
			public int Push(byte[] data, int size, bool decryptFirstMessageOnly = false)
			{
				int firstMessageSize = 0;

				while( _bufferSize + size > _bufferAllocSize)
				{
					IncreaseBuffer();
				}

				Buffer.BlockCopy(data,0,_buffer,_bufferSize,size);
				_bufferSize += size;
					
				// After a message verifies, GetSignature sets the step back to MESSAGE, so one
				// call can work through several messages packed into a single chunk.
				while(_bytesProcessed + 16 < _bufferSize && _step != Step.FINISHED)
				{
					_finished = false;

					if(_step == Step.IV) 
					{
						GetIv();
					}

					if(_step == Step.MESSAGE)
					{
						GetMessage();
					}

					if(_step == Step.SIGNATURE)
					{
						GetSignature();

						// Fewer than 160 bytes follow the end marker, so stop until more input
						// arrives.
						if(_step == Step.SIGNATURE)
							break;
						else if(_auth == Auth.PASSED && decryptFirstMessageOnly)
						{
							firstMessageSize = _hostBytesUsed;
							break;
						}
					}
				}
				return firstMessageSize;
			}

			/// <summary>
			/// Takes up to size bytes, first from verified data, then from the unverified plaintext
			/// at _buffer offset 16, and shifts what remains down. A null data discards the bytes.
			/// Example: with _decryptedSize 10, _currentMessageSize 32 and size 20, 10 bytes come
			/// from each source and 20 is returned.
			/// </summary>
			public int Pop(ref byte[] data, int size)
			{
				int lengthFromDecryptedBuffer = size;
				int lengthFromDecryptedBufferInFlight = 0;

				if(size > _decryptedSize)
				{	
					lengthFromDecryptedBuffer = _decryptedSize;
				}
				else
				{
					lengthFromDecryptedBuffer = size;
				}

				if (data != null) 
				{
					Buffer.BlockCopy (_decryptedBuffer, 0, data, 0, lengthFromDecryptedBuffer);					
				}

				_decryptedSize -= lengthFromDecryptedBuffer;
				if(_decryptedSize > 0)
					Buffer.BlockCopy(_decryptedBuffer, lengthFromDecryptedBuffer, _decryptedBuffer, 0, _decryptedSize);
				else
					_auth = Auth.UNKNOWN;

				size -= lengthFromDecryptedBuffer;

				if(_currentMessageSize != 0)
				{
					if(size > _currentMessageSize)
					{
						lengthFromDecryptedBufferInFlight = _currentMessageSize;
					}
					else
					{
						lengthFromDecryptedBufferInFlight = size;
					}
				
					if(lengthFromDecryptedBufferInFlight != 0)
					{
						if (data != null) 
						{
							Buffer.BlockCopy (_buffer, 16, data, lengthFromDecryptedBuffer, lengthFromDecryptedBufferInFlight);
						}
						// Removing in-flight plaintext shifts the later ciphertext down, so both
						// offsets drop by the same count to keep pointing at the same bytes.
						_bytesProcessed -= lengthFromDecryptedBufferInFlight;
						_currentMessageSize -= lengthFromDecryptedBufferInFlight;
						_bufferSize -= lengthFromDecryptedBufferInFlight;
						if(_bufferSize > 16)
							Buffer.BlockCopy(_buffer, 16 + lengthFromDecryptedBufferInFlight, _buffer, 16, _bufferSize - 16);
					}
				}
				return lengthFromDecryptedBuffer + lengthFromDecryptedBufferInFlight;
			}

			public bool IsFinished()
			{
				return _finished;
			}

			public Auth Authentication()
			{
				return _auth;
			}

			/// <summary>
			/// Clears buffered input but keeps verified data, then re-pushes the last ciphertext
			/// block as if it were a received IV. GetIv reinitializes the cipher with that block
			/// once further data arrives, which matches Encrypt.PrepareForNewMessage.
			/// </summary>
			public void PrepareForNewMessage()
			{
				byte[] lastIv = new byte[16];
				Buffer.BlockCopy(_iv, 0, lastIv, 0, 16);

				Reset(_symmetricKey, _publicKey);
				Push(lastIv, 16);
			}

			public int Size()
			{
				return _currentMessageSize + _decryptedSize;
			}
			
			public int AuthenticatedMessageSize()
			{
				return _decryptedSize;
			}

			public bool IsInitialized()
			{
				return _init;
			}

			public byte[] SymmetricKey()
			{
				return _symmetricKey;
			}

			public string PublicKey()
			{
				return _publicKey;
			}

			/// <summary>
			/// Copies the first 32 bytes of key, rebuilds the pads and starts the inner hash with
			/// the ipad block, so the next hashed block begins a new HMAC; the step returns to IV.
			/// With clearBuffer false, buffered input and offsets survive, as GetSignature needs
			/// when data follows a message.
			/// </summary>
			public void Reset(byte[] key, string publicKey, bool clearBuffer = true)
			{
				_publicKey = publicKey;

				_currentMessageSize = 0;

				if(_bufferAllocSize == 0) 
				{
					_buffer = new byte[4096];
					_decryptedBuffer = new byte[4096];
					_bufferAllocSize = 4096;
				}
				
				if(clearBuffer)
				{
					_bytesProcessed = 0;
					
					_bufferSize = 0;

					Array.Clear(_iv, 0,16);
				}

				Buffer.BlockCopy(key, 0, _symmetricKey, 0, 32);
					
				_kIpad = Enumerable.Repeat(((byte)0x36), 64).ToArray();
				_kOpad = Enumerable.Repeat(((byte)0x5c), 64).ToArray();

				for (int i = 0; i < 32 ; i++)
				{
					_kIpad[i] ^= _symmetricKey[i];
					_kOpad[i] ^= _symmetricKey[i];
				}

				_sha256.Reset();
				_sha256.BlockUpdate(_kIpad, 0, 64);

				_step = Step.IV;
				_init = true;
			}

			/// <summary>
			/// Drops the buffers and every counter, reruns the keyed Reset with a blank key, then
			/// clears _init so IsInitialized stays false until a keyed Reset.
			/// </summary>
			public void Reset()
			{
				_finished = false;

				_buffer = null;
				_bufferAllocSize = 0;
				_hostBytesUsed = 0;
				_decryptedSize = 0; 
				byte[] empty = new byte[32];
				Array.Clear(empty,0,32);
				Reset (empty,string.Empty);
				_init = false;
			}

			/// <summary>
			/// Copies size bytes at pos from verified data when enough is held; it falls back to
			/// the in-flight plaintext only when no verified byte is waiting. Otherwise it returns
			/// null. Nothing is removed.
			/// </summary>
			public byte[] GetBuffer(int size, int pos = 0)
			{
				if(_decryptedSize >= size + pos)
				{
					return Utilities.SubArray(_decryptedBuffer, pos, size);
				}
				else if(_decryptedSize == 0 && _currentMessageSize >= size + pos)
				{
					return Utilities.SubArray(_buffer, pos + 16, size);
				}			

				return null;
			}

			/// <summary>
			/// Decodes verified and in-flight plaintext separately as UTF-8, then discards all of
			/// it through Pop with a null target.
			/// </summary>
			public string GetAllDataAsString()
			{
				string ret = string.Empty;

				if(_decryptedSize != 0)
				{
					ret += System.Text.Encoding.UTF8.GetString(_decryptedBuffer, 0, _decryptedSize);
				}

				if(_currentMessageSize != 0)
				{
					ret += System.Text.Encoding.UTF8.GetString(Utilities.SubArray(_buffer, 16, _currentMessageSize));
				}


				byte[] temp = null;
				Pop(ref temp, Size());
				
				return ret;
			}
			#region protected methods

			private bool AddProcessed(byte[] data, int size)
			{
				while(_bufferSize + size > _bufferAllocSize)
				{
					IncreaseBuffer();
				}

				Buffer.BlockCopy(data,0,_buffer,_bufferSize,size);

				_bytesProcessed += 16;
				_bufferSize += 16;

				return true;
			}

			/// <summary>
			/// The ciphertext goes into the inner hash before decryption, so the MAC covers
			/// ciphertext. The cipher keeps its CBC state between calls, and _iv keeps the last
			/// ciphertext block for PrepareForNewMessage.
			/// </summary>
			private byte[] DecryptBlock(byte[] cipher)
			{
				_sha256.BlockUpdate(cipher, 0, 16);

				byte[] plain = _cipher.ProcessBytes(cipher);
				Buffer.BlockCopy(cipher, 0, _iv, 0, 16);

				_bytesProcessed += 16;
				_currentMessageSize += 16;
				_hostBytesUsed += 16;

				return plain;
			}
			
			private byte[] Crypt(bool forEncrypt, byte[] input, ICipherParameters parameters)
			{
				_cipher.Init(forEncrypt, parameters);

				return _cipher.DoFinal(input);
			}

			/// <summary>
			/// ORs the XOR of every byte pair so the loop always runs the full length whatever the
			/// position of the first difference; unequal lengths return false at once.
			/// </summary>
			private static bool HmacEquals(byte[] a, byte[] b)
			{
				if(a.Length != b.Length)
					return false;
				int diff = 0;
				for (int i = 0; i < a.Length; i++)
				{
					diff |= a[i] ^ b[i];
				}
				return diff == 0;
			}

			private bool DetermineIfReceivedMessage()
			{
				bool ret = false;
				byte[] emptyMessage = Utilities.SubArray(_buffer, _bytesProcessed,16);
				byte[] zeroBlock = new byte[16];
				Array.Clear(zeroBlock,0,16);
				if(emptyMessage.SequenceEqual(zeroBlock))
				{
					ret = true;
				}

				return ret;
			}

			/// <summary>
			/// Takes the first 16 buffered bytes as IV and initializes the shared cipher for
			/// decryption; with fewer bytes the step stays at IV.
			/// </summary>
			private void GetIv()
			{
				if(_bufferSize >= 16) 
				{
					Buffer.BlockCopy(_buffer, 0, _iv, 0, 16);
					_step = Step.MESSAGE;

					_bytesProcessed += 16;
					_hostBytesUsed += 16;

					ParametersWithIV parameters = new ParametersWithIV(new KeyParameter(_symmetricKey), _iv);
					_cipher.Init(false, parameters);

				}
				else 
				{
					return;
				}
			}

			private void GetMessage()
			{			
				byte[] block = new byte[16];
				byte[] emptyBlock = new byte[16];
				Array.Clear(emptyBlock,0,emptyBlock.Length);

				while (_bytesProcessed + 16 <= _bufferSize) 
				{
					Buffer.BlockCopy(_buffer, _bytesProcessed, block, 0, 16);

					// The marker block is neither hashed nor decrypted; it stays in place for
					// GetSignature.
					if(block.SequenceEqual(emptyBlock))
					{
						// Out empty block indicating end of message
						_step = Step.SIGNATURE;
						break;
					}
					else
					{
						byte[] plainBlock = DecryptBlock(block);
						Buffer.BlockCopy(plainBlock, 0, _buffer, _bytesProcessed - 16, 16);
					}
				}
			}

			private void GetSignature()
			{
				// 160 bytes: the 16-byte zero marker, the final padded block and the 128-byte
				// trailer.
				if(_bufferSize - _bytesProcessed >= 160)
				{
					// Drops the zero marker by shifting the tail down one block; _bufferSize is
					// not reduced, so the real data now ends at _bufferSize - 16.
					Buffer.BlockCopy(_buffer, _bytesProcessed + 16, _buffer, _bytesProcessed, _bufferSize - _bytesProcessed - 16);

					// Next block should be checksum_part1
					byte[] checksum_part1 = new byte[16];
					Buffer.BlockCopy(_buffer, _bytesProcessed, checksum_part1, 0, 16);
					checksum_part1 = DecryptBlock(checksum_part1);
					Buffer.BlockCopy(checksum_part1, 0, _buffer, _bytesProcessed - 16, 16);

					// The last plaintext byte gives the pad count; for 5 data bytes followed by
					// eleven 11s it is 11. Subtracting it pulls _bytesProcessed back, so the
					// trailer starts at _bytesProcessed + pad.
					byte pad = checksum_part1[15];
					
					if(pad > 16)
					{
						Logger.Add("Decryption: pad is > 16");
					}
					else
					{
						// Reduce size when removing the pad;
						_currentMessageSize -= pad;
						_bytesProcessed -= pad;
					}

					// Outer step: SHA-256 over the opad block and the inner digest, giving
					// HMAC-SHA256 over every ciphertext block of the message, the final block
					// included.
					byte[] computedHmac = new byte[_sha256.GetDigestSize()];
					_sha256.DoFinal(computedHmac, 0);
					_sha256.Reset();
					
					_sha256.BlockUpdate(_kOpad, 0, 64);
					_sha256.BlockUpdate(computedHmac, 0, 32);
					_sha256.DoFinal(computedHmac, 0);

					_step = Step.FINISHED;
					_finished = true;

					byte[] messageHmac = new byte[32];

					// A zero first word in the trailer means the HMAC follows at offset 4;
					// otherwise messageHmac stays zero-filled for the comparison.
					bool isAnonymous = BitConverter.ToInt32(Utilities.SubArray(_buffer, _bytesProcessed + pad, 4),0)==0;

					if(isAnonymous)
					{	
						Buffer.BlockCopy(_buffer, _bytesProcessed + pad + 4, messageHmac, 0, 32);
					}

					if(HmacEquals(computedHmac, messageHmac))
					{						
						_auth = Auth.PASSED; 

						MoveCurrentDecryptedMessage();

						// The trailer ends at _bytesProcessed + pad + 128 and the data at
						// _bufferSize - 16, hence the 144 subtracted.
						int remainingBufferSize = _bufferSize - 144 - _bytesProcessed - pad;
						_hostBytesUsed += 144;

						if(remainingBufferSize > 0)
						{
							// The valid bytes end at _bufferSize - 16 (the trailer was shifted down by 16), so
							// only remainingBufferSize bytes are moved: 32 more would read past a full buffer.
							Buffer.BlockCopy(_buffer, _bytesProcessed + 128 + pad, _buffer, 16, remainingBufferSize);
						}

						// The next message's bytes now start at offset 16, where GetMessage
						// expects its first block. The IV step is skipped because the cipher
						// carries the CBC state over from the last block.
						_bytesProcessed = 16;
						_bufferSize = _bytesProcessed + remainingBufferSize;
						Reset(_symmetricKey, _publicKey, false);

						// Skip IV and advance step to Message
						_step = Step.MESSAGE;
					} 
					else 
					{
						Logger.Add("Decrypt.GetSignature() Error: computedHmac does not equal messageHmac, pad = " + pad);
						_auth = Auth.FAILED;
						throw new CError("Error: Decrypt.GetSignature","ComputedHmac does not equal messageHmac");
					}
				}
			}

			/// <summary>
			/// On first use it allocates 4096 bytes for each buffer; later calls grow both by 4096
			/// and keep their contents.
			/// </summary>
			private void IncreaseBuffer()
			{
				if(_bufferAllocSize == 0)
				{
					// Now allocate 4k
					Logger.DebugOutput("IncreaseBuffer");
					_buffer = new byte[4096];
					_decryptedBuffer = new byte[4096];
					_bufferAllocSize = 4096;
				}
				else 
				{
					if(_buffer != null)
					{
						Array.Resize(ref _buffer, _bufferAllocSize + 4096);
					}
					if(_decryptedBuffer != null) 
					{
						Array.Resize(ref _decryptedBuffer, _bufferAllocSize + 4096);
					}
						_bufferAllocSize += 4096;
				}
			}

			/// <summary>
			/// Appends the verified plaintext from _buffer offset 16 to the end of
			/// _decryptedBuffer, growing the buffers until both sizes fit.
			/// </summary>
			private void MoveCurrentDecryptedMessage()
			{
				while((_decryptedSize + _currentMessageSize) > _bufferAllocSize)
				{
					IncreaseBuffer();
				}

				if(_currentMessageSize > 0)
				{
					Buffer.BlockCopy(_buffer,16,_decryptedBuffer, _decryptedSize, _currentMessageSize);
				}

				_decryptedSize += _currentMessageSize;
			}
			#endregion
			#region RSA methods

			/// <summary>
			/// RSA PKCS#1 v1.5 decryption with a private key given as Base64 DER; any failure, such
			/// as bad Base64, a non-RSA key or bad padding, returns null.
			/// </summary>
			public byte[] RsaDecrypt(byte[] data, string keyString)
			{
				try
				{
					AsymmetricKeyParameter keyPair = GetPrivateKeyFromString(keyString);
					Pkcs1Encoding encoder = new Pkcs1Encoding(new RsaEngine());
					encoder.Init(false, keyPair);
					return encoder.ProcessBlock(data, 0, data.Length);
				}
				catch
				{
					return null;
				}
			}

			private RsaKeyParameters GetPrivateKeyFromString(string keyString)
			{
				return (RsaKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(keyString));
			}
			#endregion
		}
	} // end namespace X
}
