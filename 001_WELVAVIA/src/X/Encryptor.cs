using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Collections.Generic;

namespace WELVAVIA.X {
/*
 * Raised when important errors happen within the chain or at initialization time.
 */
internal class EncryptorException : Exception {

    public enum ExceptionReason {
        InvalidPublicKey,
        InvalidPrivateKey,
        InsufficentBytesToDecrypt, //Did not have enough bytes to process header before the buffer ran out.
        InvalidHmac //computed digest did not match sent digest
    }

    private ExceptionReason _reason;
    /// <summary>
    /// Instances built without a reason report the first value, InvalidPublicKey.
    /// </summary>
    public ExceptionReason Reason {
        get {
            return _reason;
        }
    }

    public EncryptorException() {
    }

    public EncryptorException(
           string message
    ) : base(message) {
    }

    public EncryptorException(
           string message,
           Exception inner
    ) : base(message, inner) {
    }

    public EncryptorException(
           ExceptionReason reason
    ) {
        _reason = reason;
    }

    public EncryptorException(
           ExceptionReason reason,
           Exception inner
    ) : base(reason.ToString(), inner) {
        _reason = reason;
    }
} //class

/*
 * Usage:
 * Create Encryptor()
 * Either GenerateKeyPair(accountFolder), which writes the PEM key files to the folder and calls Init(),
 * or Init(publicString, privateString) with PEM key strings.
 * 
 * Encrypting a string:
 * string message = "The quick brown fox jumped over the lazy dog.";
 * byte[] encryptedMessage = enc.EncryptMessage( message );
 * 
 * Decrypting a string:
 * int processed;
 * string decrypted = enc.DecryptMessage(encryptedData, encryptedSize, out processed);
 */
public class Encryptor : IPasswordFinder {

    public enum eAuth { UNKNOWN, FAILED, PASSED };

    public string PublicKeyString {
        get {
            return _publicKeyString;
        }
    }
    internal eAuth Authentication {
        get {
            return _auth;
        }
    }
    public bool IsFinished {
        get {
            return _isFinished;
        }
    }
    public byte[] DecryptedBuffer {
        get {
            return _decryptedBuffer;
        }
    }
    public int DecryptedBufferSize {
        get {
            // -1 means no finished message. An authenticated empty message gives 0.
            if( _decryptedBuffer != null ) return _decryptedBuffer.Length;
            else return -1;
        }
    }

    private Encoding _encoding;
    //Using CbcBlockCipher in BouncyCastle instead of CBC mode from System.Security
    private IBlockCipher _blockCipher;
    private BufferedBlockCipher _cipher;
    private byte[] _symmetricKey; //session AES-256 key
    private AsymmetricKeyParameter _publicKey;
    private AsymmetricKeyParameter _privateKey;
    private byte[] _kIpad;
    private byte[] _kOpad;
    private static string _privatePassword; //plain password for private keys
    private byte[] _buffer;
    private int _bufferSize;
    private bool _isFinished; //set to true when a whole message has been decrypted and authenticated
    private byte[] _decryptedBuffer; //raw data processed by Push(). only valid if IsFinished == true

    private string _publicKeyString;
    private eAuth _auth;

    /// <summary>
    /// Create a new Encryptor.
    /// </summary>
    public Encryptor( ) {
        _encoding = Encoding.UTF8;
        _blockCipher = new CbcBlockCipher( new AesEngine() );
        _cipher = new BufferedBlockCipher( _blockCipher );
        _symmetricKey = new byte[32];
        // The field is static, so every new instance resets the password for all instances.
        _privatePassword = "somepassword";
        _isFinished = false;
        _auth = eAuth.UNKNOWN;
        _buffer = new byte[4096];
        _bufferSize = 0;
    }

//----------------------------------------------------------------

    /*
     * Initialize the Encryptor instance with RSA keys provided by caller
     */
    public void Init( string publicKey, string privateKey ) {
        //Try each key string. They may each be strings "" or invalid. Throw exceptions in these cases. Each key is optional, but malformatted keys must be dealt with by caller.
        try {
            // The public key is parsed first. If it fails, the private key is not read and the old
            // keys remain.
            _publicKey = GetPublicKeyFromString( publicKey );
            SubjectPublicKeyInfo pki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo( _publicKey );
            // This holds base64 of the raw key bits, not the PEM text.
            _publicKeyString = Convert.ToBase64String( pki.GetPublicKey().GetEncoded() );
        } catch  (Exception e) {
            throw new EncryptorException( EncryptorException.ExceptionReason.InvalidPublicKey, e );
        }
        try {
            _privateKey = GetPrivateKeyFromString( privateKey );
        } catch (Exception e) {
            throw new EncryptorException( EncryptorException.ExceptionReason.InvalidPrivateKey, e );
        }
        // Every Init replaces the session key and the HMAC pads.
        ResetSymmetricKey(); //generate a new random symmetric key
    }

    /*
     * Reset the session symmetric key, either to the given key or to a new random one
     */
    public void ResetSymmetricKey( byte[] symmetricKey = null ) {
        if( symmetricKey != null ) {
            // The source needs at least 32 bytes, or BlockCopy throws. Bytes beyond 32 are
            // ignored.
            Buffer.BlockCopy( symmetricKey, 0, _symmetricKey, 0, _symmetricKey.Length );
        } else {
            SecureRandom rand = new SecureRandom();
            rand.NextBytes( _symmetricKey );
        }
        // This is standard HMAC keying. The 32-byte key is zero-extended to the 64-byte SHA-256
        // block, so bytes 32..63 stay 0x36/0x5C.
        _kIpad = Enumerable.Repeat((byte)0x36, 64).ToArray();
        _kOpad = Enumerable.Repeat((byte)0x5C, 64).ToArray();
        for( int i = 0; i < 32; ++i ) { //The key is always 32 bytes, the rest of ipad/opad stays as is
            _kIpad[i] ^= _symmetricKey[i];
            _kOpad[i] ^= _symmetricKey[i];
        }
    }

    /// <summary>
    /// Generate a public/private key pair and save to disk in PEM format.
    /// </summary>
    /// <param name="accountFolder">Folder the key files are written to.</param>
    public void GenerateKeyPair( string accountFolder ) {
        RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
        // A 1024-bit modulus gives 128-byte RSA blocks and a PKCS#1 input limit of 117 bytes. The
        // 44-byte header fits within that.
        generator.Init( new KeyGenerationParameters( new SecureRandom(), 1024 ) );
        AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
        string publicKey, privateKey;

        using( FileStream fs1 = new FileStream( Path.Combine( accountFolder, "publicKey.pem" ), FileMode.Create, FileAccess.ReadWrite ) ) {
            using( StreamWriter sw1 = new StreamWriter( fs1 ) ) {
                PemWriter pw1 = new PemWriter( sw1 );
                pw1.WriteObject( pair.Public );
            }
        }

        using( FileStream fs2 = new FileStream( Path.Combine( accountFolder, "privateKey.pem" ), FileMode.Create, FileAccess.ReadWrite ) ) {
            using (StreamWriter sw2 = new StreamWriter( fs2 ) ) {
                PemWriter pw2 = new PemWriter( sw2 );
                // Reading this file back needs the same value in _privatePassword, supplied
                // through GetPassword.
                pw2.WriteObject( pair.Private, "AES_256-ECB", GetPassword(), new SecureRandom() );
            }
        }

        publicKey = File.ReadAllText( Path.Combine( accountFolder, "publicKey.pem" ) );
        privateKey = File.ReadAllText( Path.Combine( accountFolder, "privateKey.pem" ) );
        Init( publicKey, privateKey );
    }

//----------------------------------------------------------------

    /// <summary>
    /// Encrypt outgoing packets.
    /// Format:
    /// RSA-encrypted header: 32-bit message type 5, 256-bit symmetric key, 64-bit user id
    /// [16 bytes] random initial IV
    /// AES-256 CBC encrypted full data blocks, a block of zeros, then the PKCS#7 padded last block
    /// [128 bytes] HMAC-SHA256 starting at byte 4, the other bytes are zero
    /// </summary>
    /// <param name="data">String to encrypt</param>
    public byte[] EncryptMessage(
          string data,
          ulong userId = 0UL
    ) {
        List<byte> buffer = new List<byte>();
        byte[] messageType;

        //Write cleartext headers.
        messageType = BitConverter.GetBytes( 5 );
        buffer.AddRange( messageType ); //4 bytes
        buffer.AddRange( _symmetricKey ); //32 bytes
        byte[] userIdBytes = BitConverter.GetBytes( userId );
        buffer.AddRange( userIdBytes ); //8 bytes
        
        //Encrypt first header with recipient's public key.
        byte[] rsaencrypted = RsaEncrypt( buffer.ToArray(), _publicKey );
        //Clear out the buffer for future operations
        buffer.Clear();

        //Generate initial salt vector
        SecureRandom rand = new SecureRandom();
        byte[] iv = new byte[16];
        rand.NextBytes( iv );

        //Encrypt the rest of the message and the HMAC
        buffer.AddRange( iv );
        IDigest sha = new Sha256Digest();
        sha.BlockUpdate( _kIpad, 0, 64 );
        byte[] msg = _encoding.GetBytes( data );
        byte[] block = new byte[16];
        int i;
        byte[] blockEncrypted;
        byte[] retVal;
        byte[] digest;
        byte[] high;
        byte[] total;

        // This is manual CBC. Crypt reinitialises the cipher for every block, so the previous
        // ciphertext is carried in iv.
        for( i = 0; i + 16 <= msg.Length; i += 16 ) {
            Buffer.BlockCopy( msg, i, block, 0, 16 );
            blockEncrypted = Crypt(
                true,
                block,
                new ParametersWithIV(
                    new KeyParameter( _symmetricKey ),
                    iv
                )
            );
            buffer.AddRange( blockEncrypted );
            sha.BlockUpdate( blockEncrypted, 0, 16 );
            // The zero marker does not affect the chain, so the last block chains from the final
            // data block.
            Buffer.BlockCopy( blockEncrypted, 0, iv, 0, 16 ); //the last encrypted block becomes the next salt value
        }
        // The zero marker is neither encrypted nor hashed, and neither is the IV. The digest
        // covers only ciphertext blocks.
        Array.Clear( block, 0, block.Length );
        buffer.AddRange( block ); //16 blank bytes mark the end of the data
        //i = <pos> in msg where last block ends!
        int pad = 16 - (msg.Length - i);
        Buffer.BlockCopy( msg, i, block, 0, msg.Length - i );
        int k;
        for( k = 16 - pad; k < 16; ++k ) { block[k] = (byte) pad; } //pad is at least 1 and at most 16
        byte[] blockEncrypted2 = Crypt(
            true,
            block,
            new ParametersWithIV(
                new KeyParameter( _symmetricKey ),
                iv
            )
        );
        buffer.AddRange( blockEncrypted2 );
        sha.BlockUpdate( blockEncrypted2, 0, 16 );

        retVal = buffer.ToArray();

        //Compute the HMAC
        digest = new byte[sha.GetDigestSize()];
        sha.DoFinal( digest, 0 );
        //Add opad
        IDigest sha2 = new Sha256Digest();
        sha2.BlockUpdate( _kOpad, 0, 64 );
        sha2.BlockUpdate( digest, 0, 32 );
        sha2.DoFinal( digest, 0 );
        //High is a 128-byte block that holds the hmac from byte 4 on, the remaining bytes are 0
        high = new byte[128];
        Array.Clear( high, 0, high.Length );
        Buffer.BlockCopy( digest, 0, high, 4, digest.Length );
        //Combine the blocks into one message
        total = CombineArrays( rsaencrypted, retVal );
        total = CombineArrays( total, high );

        return total;
    }

//----------------------------------------------------------------

    /* Decrypt, validate, and position the serial stream. Data is scoped for intermediary use.
       This method can be called multiple times with arbitrarily-sized chunks (fed from a TCP socket, e.g.)
     */      
    public void Push(
        byte[] data,
        int dataSize,
        bool decryptFirstMessageOnly,
        out int firstMessageSize
    ) {
        // The buffer only grows. It never shrinks after a large message.
        if( _bufferSize + dataSize > _buffer.Length )
            Array.Resize( ref _buffer, _bufferSize + dataSize );

        //Append the data to _buffer
        Buffer.BlockCopy( data, 0, _buffer, _bufferSize, dataSize );
        _bufferSize += dataSize;

        // This stays 0 unless authentication passed and the caller asked for the size.
        firstMessageSize = 0;

        try {
            int processed;

            DecryptBytes( _buffer, _bufferSize, out processed );

            //If we've finished decrypting the first message in the buffer, remove all of _buffer[0=>n] from _buffer, moving down any remaining unprocessed data. Subsquent calls start fresh where the chain left off. If false is returned, keep all data as-is (need more bytes).
            //This operation is slow because it's a memcpy across the entire remaining uncompleted buffer. However the memcpy only shifts bytes to the front of the buffer (we're just throwing away the first message), so speed is probably acceptable.
            if( _isFinished ) {
                // This runs only after a full authenticated message. It moves the unread tail to
                // the front so the next call starts at a message boundary.
                Buffer.BlockCopy( _buffer, processed, _buffer, 0, _bufferSize - processed );
                _bufferSize -= processed;
            }

            // processed counts IV through trailer, excluding any RSA header.
            if( (_auth == eAuth.PASSED) & decryptFirstMessageOnly ) {
                firstMessageSize = processed;
            }

        } catch (EncryptorException e) {
            //Not enough bytes? Keep the data and wait for more
            if (e.Reason != EncryptorException.ExceptionReason.InsufficentBytesToDecrypt) {
                //HMAC check failed: drop all bytes received thus far (assumed to be corrupt)
                _bufferSize = 0;
            }
        } catch {
            // Any other failure also drops everything buffered.
            _bufferSize = 0;
        }
    }

    //Allocate new memory each time DecryptBytes() is called. Returns a non-null decrypted buffer if decryption was successful.
    /*
     * Format:
     * 16 bytes IV, encrypted blocks up to a block of zeros, the padded last block, then 128 bytes holding the HMAC from byte 4 on
     */        
    public byte[] DecryptBytes(
        byte[] data,
        int bufSize,
        out int bytesProcessed
    ) {
        // These are cleared first so a throw never leaves a previous message visible.
        _decryptedBuffer = null;
        _isFinished = false;

        // Fewer than 16 bytes cannot hold the IV.
        if ( bufSize < 16 /*<- padding size*/) {
            throw new EncryptorException( EncryptorException.ExceptionReason.InsufficentBytesToDecrypt );
        }

        byte[] salt = new byte[16];
        Buffer.BlockCopy( data, 0, salt, 0, 16 );
        IDigest sha = new Sha256Digest();
        sha.BlockUpdate( _kIpad, 0, 64 );
        bytesProcessed = 0;
        bytesProcessed += 16;

        byte[] block = new byte[16];
        byte[] nothin = new byte[16];
        Array.Clear( nothin, 0, nothin.Length );
        List<byte> decrypted = new List<byte>();
        // Each step decrypts one 16-byte ciphertext block. The loop stops at the zero marker or
        // when fewer than 16 bytes remain. In the second case the size check below throws
        // InsufficentBytesToDecrypt.
        while( bytesProcessed + 16 <= bufSize ) {
            Buffer.BlockCopy( data, bytesProcessed, block, 0, 16 );
            if( Enumerable.SequenceEqual( block, nothin ) ) {
                //a block full of 0s marks the end of the data
                break;
            }
            sha.BlockUpdate( block, 0, 16 ); //encrypted data blocks are part of the digest
            byte[] newBlock = Crypt(
                false,
                block,
                new ParametersWithIV(
                    new KeyParameter( _symmetricKey ),
                    salt
                )
            );
            decrypted.AddRange( newBlock );
            // The next block chains from this ciphertext, mirroring EncryptMessage.
            Buffer.BlockCopy( block, 0, salt, 0, 16 );
            bytesProcessed += 16;
        }

        //Chech for the last 32 bytes for the block of padding
        byte[] block2;
        // 160 bytes are needed here: the 16-byte zero marker, the 16-byte padded last block and
        // the 128-byte trailer.
        if( bufSize - bytesProcessed >= 160 ) {
            // +16 skips the zero marker.
            Buffer.BlockCopy( data, bytesProcessed + 16, block, 0, 16 );
            sha.BlockUpdate( block, 0, 16 ); //encrypted data blocks are part of the digest
            block2 = Crypt(
                false,
                block,
                new ParametersWithIV(
                    new KeyParameter( _symmetricKey ),
                    salt
                )
            );
            bytesProcessed += 32;
        } else {
            throw new EncryptorException( EncryptorException.ExceptionReason.InsufficentBytesToDecrypt );
        }

        //Complete the SHA-256 trial digest to get the authentication HMAC
        byte[] digest = new byte[sha.GetDigestSize()];
        sha.DoFinal( digest, 0 );
        //Add opad
        IDigest sha2 = new Sha256Digest();
        sha2.BlockUpdate( _kOpad, 0, 64 );
        sha2.BlockUpdate( digest, 0, 32 );
        sha2.DoFinal( digest, 0 );

        //Last 128 bytes: HMAC is in the 32 bytes from byte 4 on, other bytes are ignored
        if(bufSize - bytesProcessed >= 128) {
            byte[] compareDigest = new byte[32];
            // The digest sits at offset 4 of the 128-byte trailer. The other trailer bytes are not
            // checked.
            Buffer.BlockCopy( data, bytesProcessed + 4, compareDigest, 0, 32 );
            bytesProcessed += 128;
            // Every byte is compared, so timing does not reveal how many leading bytes matched.
            if( !ConstantTimeEquals( compareDigest, digest ) ) {
                _auth = eAuth.FAILED;
                throw new EncryptorException( EncryptorException.ExceptionReason.InvalidHmac );
            }
            //The padded last block is only interpreted once the message is authenticated
            byte padAmt = block2[15];
            bool padOk = padAmt >= 1 && padAmt <= 16;
            for( int p = 16 - (padOk ? padAmt : 0); padOk && p < 16; ++p ) {
                if( block2[p] != padAmt ) padOk = false;
            }
            if( !padOk ) {
                _auth = eAuth.FAILED;
                throw new EncryptorException( EncryptorException.ExceptionReason.InvalidHmac );
            }
            _auth = eAuth.PASSED;
            // A pad of 16 gives an empty tail.
            byte[] block3 = new byte[16 - padAmt];
            Buffer.BlockCopy( block2, 0, block3, 0, block3.Length );
            decrypted.AddRange( block3 );
        } else {
            throw new EncryptorException( EncryptorException.ExceptionReason.InsufficentBytesToDecrypt );
        }

        _decryptedBuffer = decrypted.ToArray(); //<= this is our data processed by this call
        _isFinished = true;

        return _decryptedBuffer;
    }

    /*
     * Just call DecryptBytes() but encode it to a string
     */
    public string DecryptMessage(
        byte[] data,
        int bufSize,
        out int bytesProcessed
    ) {
        return _encoding.GetString( DecryptBytes(data, bufSize, out bytesProcessed) );
    }

    /*
     * Return the stored private password as an array of chars. Used when reading and writing the PEM private key
     */
    public char[] GetPassword() {
        char[] c = _privatePassword.ToArray<char>();
        return c;
    }   

    /// <summary>
    /// Convert a string to a stream so we don't have to write evertyhing to file or some other backing store just to run it through a common code path
    /// </summary>
    /// <returns>The stream from string.</returns>
    /// <param name="value">Value.</param>
    public static MemoryStream GenerateStreamFromString( string value ) {
        // Null is read as an empty string.
        return new MemoryStream( Encoding.UTF8.GetBytes( value ?? "" ) );
    } 

    /// <summary>
    /// Gets the decrypted buffer as a string.
    /// </summary>
    /// <returns>The decrypted string.</returns>
    public string GetDecryptedString() {
        return _encoding.GetString( _decryptedBuffer );
    }

//----------------------------------------------------------------

    /*
     * Static methods
     */

    /// <summary>
    /// Returns a PublicKeyParameter given a PEM public key string
    /// </summary>
    /// <returns>The public key from string.</returns>
    /// <param name="pemString">PEM string.</param>
    public static AsymmetricKeyParameter GetPublicKeyFromString( string pemString ) {
        return (AsymmetricKeyParameter)new PemReader(new StreamReader(GenerateStreamFromString(pemString))).ReadObject();
    }

    /// <summary>
    /// Returns a PrivateKeyParameter from a PEM private key string
    /// </summary>
    /// <returns>The private key from string.</returns>
    /// <param name="pemString">PEM string.</param>
    public static AsymmetricKeyParameter GetPrivateKeyFromString( string pemString ) {
        // The Encryptor constructor below overwrites the static password with its default. It is
        // saved and restored so the finder reads the caller's password.
        string password = _privatePassword;
        Encryptor finder = new Encryptor();
        _privatePassword = password;
        object obj = new PemReader(new StreamReader(GenerateStreamFromString(pemString)), finder).ReadObject();
        // An encrypted private-key PEM may decode to a whole key pair. Only the private half is
        // returned.
        if (obj is AsymmetricCipherKeyPair) {
            return ((AsymmetricCipherKeyPair) obj).Private;
        }
        return (AsymmetricKeyParameter) obj;
    }

    /// <summary>
    /// Reads the PEM public key file
    /// </summary>
    /// <returns>The public key pem.</returns>
    /// <param name="filename">Filename.</param>
    public static string GetPublicKeyPem( string filename ) {
        return File.ReadAllText( filename );
    }
    public static string GetPublicKey( string filename ) {
        return PublicKeyPemToPlain( GetPublicKeyPem( filename ) );
    }
    private static string PublicKeyPemToPlain( string keyString ) {
        var pemPublicKey = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo( GetPublicKeyFromString( keyString ) );
        return Convert.ToBase64String( pemPublicKey.GetPublicKey().GetEncoded() );
    }

    /// <summary>
    /// Reads the PEM private key file and stores the password needed to decrypt it
    /// </summary>
    /// <returns>The private key pem.</returns>
    /// <param name="filename">Filename.</param>
    /// <param name="password">Password.</param>
    public static string GetPrivateKeyPem( string filename, string password ) {
        // Side effect: this sets the static password used by later private-key reads.
        _privatePassword = password;
        return File.ReadAllText( filename );
    }
    public static string GetPrivateKey( string filename, string password ) {
        return PrivateKeyPemToPlain( GetPrivateKeyPem( filename, password ) );
    }
    private static string PrivateKeyPemToPlain( string keyString ) {
        var pemPrivateKey = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo( GetPrivateKeyFromString( keyString ) );
        return Convert.ToBase64String( pemPrivateKey.GetDerEncoded() );
    }

//----------------------------------------------------------------

    /*
     * Private methods
     */
    private byte[] Crypt(
        bool forEncrypt,
        byte[] input,
        ICipherParameters parameters
    ) {
        try {
            // The shared _cipher makes an instance unusable from several threads at once. Inputs
            // here are always one 16-byte block.
            _cipher.Init( forEncrypt, parameters );
            return _cipher.DoFinal( input );
        } catch (CryptoException) {
            throw;
        }
    }

    /*
     * BouncyCastle docs: "As our RSA implemnetation is non-deterministic, the input vector passed for encryption is subject to a random
     * wrapping. If you wish to read the output block size for a particular buffer, use the GetOutputBlockSize( forEncrypt, inSize ) method."
     */
    private byte[] RsaEncrypt( byte[] data, AsymmetricKeyParameter key ) {
        Pkcs1Encoding cipher = new Pkcs1Encoding( new RsaEngine() ); //using PKCS#1 instead of straight RSA engine is actually more secure - reduces lons attack surface
        cipher.Init (true, key );
        // PKCS#1 v1.5 allows modulus bytes minus 11 of input.
        if(data.Length > cipher.GetInputBlockSize()) {
            throw new ArgumentException("Data length is larger than allowed size");
        }
        List<byte> buffer = new List<byte>();
        buffer.AddRange( cipher.ProcessBlock( data, 0, data.Length ) );
        return buffer.ToArray();
    }

    private byte[] RsaEncryptSignature( byte[] data, AsymmetricKeyParameter key ) {
        OaepEncoding cipher = new OaepEncoding(new RsaEngine()); //for encrypted signatures
        cipher.Init (true, key); //sign w/ private key, encrypt w/ public key
        if(data.Length > cipher.GetInputBlockSize()) {
            throw new ArgumentException("Data length is larger than allowed size");
        }
        List<byte> buffer = new List<byte>();
        buffer.AddRange( cipher.ProcessBlock( data, 0, data.Length ) );
        return buffer.ToArray();
    }

    private byte[] RsaDecrypt( byte[] data, AsymmetricKeyParameter key ) {
        Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine()); //using PKCS#1 instead of straight RSA engine is actually more secure - reduces lons attack surface
        cipher.Init( false, key );
        return cipher.ProcessBlock( data, 0, data.Length );
    }

    /// <summary>
    /// An early return on length leaks only the length.
    /// </summary>
    private static bool ConstantTimeEquals( byte[] a, byte[] b ) {
        if( a.Length != b.Length ) return false;
        int diff = 0;
        for( int i = 0; i < a.Length; ++i ) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    private byte[] CombineArrays( byte[] source1, byte[] source2 ) {
        var destination = new byte[source1.Length + source2.Length];
        Buffer.BlockCopy( source1, 0, destination, 0, source1.Length );
        Buffer.BlockCopy( source2, 0, destination, source1.Length, source2.Length );
        return destination;
    }

}//class
}//namespace
