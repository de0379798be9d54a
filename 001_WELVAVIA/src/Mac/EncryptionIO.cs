/*
 * Encrypts and decrypts strings and whole files with symmetric ciphers, through static members
 * only. String calls hand off to the password-based AESGCM helpers and return an empty string for
 * null or empty input. File calls stream the input through a CryptoStream in 2048-byte chunks into
 * a freshly truncated output file, using the static key and IV below. Decryption tries the current
 * key first. It retries with the older key, after deleting the partial output, when the cipher
 * throws or, with validation on, when the result lacks the expected eight-byte header.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using BytesRoad.Net.Sockets;

using AlraVo.IO;

namespace WELVAVIA.Mac
{
    public sealed class EncryptionIO
    {
        /// <summary>
        /// Both the current and the older key use this IV; every file operation passes it
        /// unchanged.
        /// </summary>
        private static Byte[] initializationVector = {97, 106, 100, 105, 101, 107, 103, 102, 51, 56, 50, 57, 100, 57, 55, 114};
        private static Byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_0123456789ABCDEF");
        private static Byte[] oldKey = Encoding.ASCII.GetBytes("OLDKEY00");
        private EncryptionIO()
        {
        }

        /// <summary>
        /// Private worker behind the public file methods. The output file is created or truncated
        /// before any data is written, so an exception part-way leaves a partial or empty file
        /// behind.
        /// </summary>
        private static void EncryptBinaryData(String inPath, String outPath, Byte[] rijnKey, Byte[] rijnIniVector)
        {
            FileStream inStream = null;
            FileStream outStream = null;
            CryptoStream encrStream = null;
            SymmetricAlgorithm algo = null;

            try
            {
                inStream = new FileStream(inPath, FileMode.Open, FileAccess.Read);
                outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                outStream.SetLength(0);

                Byte[] buffer = new Byte[2048];
                Int64 bytesRead = 0;
                Int64 bytesToRead = inStream.Length;

                algo = SymmetricAlgorithm.Create();
                encrStream = new CryptoStream(outStream, algo.CreateEncryptor(rijnKey, rijnIniVector), CryptoStreamMode.Write);

                // The loop is bounded by the input length read once at the start; a 5000-byte file
                // is read as 2048, 2048 and 904 bytes.
                while (bytesRead < bytesToRead)
                {
                    Int32 n = inStream.Read(buffer, 0, buffer.Length);
                    encrStream.Write(buffer, 0, n);
                    bytesRead += n;
                }
            }
            finally
            {
                // The crypto stream must close before outStream so its final padded block is
                // flushed into the file while that stream is still open.
                if (encrStream != null)
                {
                    encrStream.Close();
                }

                if (outStream != null)
                {
                    outStream.Close();
                }

                if (inStream != null)
                {
                    inStream.Close();
                }

                if (algo != null)
                {
                    algo.Clear();
                }
            }
        }

        /// <summary>
        /// Mirror of the encrypt worker with a decryptor. A wrong key usually shows up as a
        /// CryptographicException from the padding check when encrStream is closed in the finally
        /// block, and the public overload relies on that exception.
        /// </summary>
        private static void DecryptBinaryData(String inPath, String outPath, Byte[] rijnKey, Byte[] rijnIniVector)
        {
            FileStream inStream = null;
            FileStream outStream = null;
            CryptoStream encrStream = null;
            SymmetricAlgorithm algo = null;

            try
            {
                inStream = new FileStream(inPath, FileMode.Open, FileAccess.Read);
                outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                outStream.SetLength(0);

                Byte[] buffer = new Byte[2048];
                Int64 bytesRead = 0;
                Int64 bytesToRead = inStream.Length;

                algo = SymmetricAlgorithm.Create();
                encrStream = new CryptoStream(outStream, algo.CreateDecryptor(rijnKey, rijnIniVector), CryptoStreamMode.Write);

                while (bytesRead < bytesToRead)
                {
                    Int32 n = inStream.Read(buffer, 0, buffer.Length);
                    encrStream.Write(buffer, 0, n);
                    bytesRead += n;
                }
            }
            finally
            {
                if (encrStream != null)
                {
                    encrStream.Close();
                }

                if (outStream != null)
                {
                    outStream.Close();
                }

                if (inStream != null)
                {
                    inStream.Close();
                }

                if (algo != null)
                {
                    algo.Clear();
                }
            }
        }

        /// <summary>
        /// Null or empty input gives an empty string without reaching AESGCM; the null third
        /// argument is passed through as is.
        /// </summary>
        public static String EncryptString(String plainMessage, String password)
        {
            if(String.IsNullOrEmpty(plainMessage))
            {
                return "";
            }

            return AESGCM.SimpleEncryptWithPassword(plainMessage, password, null);
        }
	
        public static String DecryptString(String encryptedBase64, String password)
        {
            if(String.IsNullOrEmpty(encryptedBase64))
            {
                return "";
            }

            return AESGCM.SimpleDecryptWithPassword(encryptedBase64, password, 0);
        }

        public static void EncryptBinaryData(String inPath, String outPath)
        {
            EncryptBinaryData(inPath, outPath, key, initializationVector);
        }

        /// <summary>
        /// With validateMsg false, only the current key is tried and any cryptographic error is
        /// rethrown. With it true, either a thrown error or a failed header check sends the file
        /// through a second pass with oldKey.
        /// </summary>
        public static void DecryptBinaryData(String inPath, String outPath, Boolean validateMsg)
        {
            try
            {
                DecryptBinaryData(inPath, outPath, key, initializationVector);
            }
            catch (CryptographicException)
            {
                if(!validateMsg)
                {
                    throw;
                }
                // The partial output of the failed pass is removed first; errors from the oldKey
                // pass are not caught here.
                FileIO.DeleteFileComplete(outPath);
                DecryptBinaryData(inPath, outPath, oldKey, initializationVector);
                return;
            }
            if(validateMsg)
            {
                Stream stream = new FileStream(outPath, FileMode.Open);
                BinaryReader reader = new BinaryReader(stream);
                Byte[] data = reader.ReadBytes(8);
                reader.Close();
                stream.Close();
                // Any mismatch in the first eight decrypted bytes is treated as output of the
                // wrong key.
                if(data[0] != 0xd0 || data[1] != 0xcf || data[2] != 0x11 || data[3] != 0xe0 || data[4] != 0xa1 || data[5] != 0xb1 || data[6] != 0x1a || data[7] != 0xe1)
                {
                    FileIO.DeleteFileComplete(outPath);
                    DecryptBinaryData(inPath, outPath, oldKey, initializationVector);
                }
            }
        }
    }
}
