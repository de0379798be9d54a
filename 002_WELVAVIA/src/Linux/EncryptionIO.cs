/*
 * Encrypts and decrypts whole files through a CryptoStream built from SymmetricAlgorithm.Create()
 * with the class's fixed key and initialization vector. String encryption is passed on to AESGCM
 * with a password supplied by the caller. The private helpers stream the input in 2048-byte chunks
 * into a truncated output file and close every stream in finally. The public DecryptBinaryData can
 * check the result by its first eight bytes; when they do not match, it deletes the output and
 * decrypts again with the older 8-byte key.
 */
using System.IO;
using System.Security.Cryptography;

namespace WELVAVIA.Linux
{
	public sealed class EncryptionIO
	{
		private EncryptionIO()
		{
		}
		
        /// <summary>
        /// Key and IV lengths must suit the algorithm that SymmetricAlgorithm.Create() returns, or
        /// creating the encryptor throws, and by then the output file has already been opened and
        /// emptied.
        /// </summary>
        private static void EncryptBinaryData(string inPath,
                                              string outPath,
                                              byte[] rijnKey,
                                              byte[] rijnIniVector)
		{
			FileStream fileInput = null;
			FileStream fileOutput = null;

			CryptoStream cs = null;
			SymmetricAlgorithm sa = null;

			long currentPos;
			long streamSize;

			try
			{
				fileInput = new FileStream(inPath,
										   FileMode.Open,
										   FileAccess.Read);

				fileOutput = new FileStream(outPath,
											FileMode.OpenOrCreate,
											FileAccess.Write);
				// OpenOrCreate does not shorten an existing file, so SetLength(0) removes old
				// bytes that would otherwise remain after a shorter result.
				fileOutput.SetLength(0);

				byte[] outBytes = new byte[2048];
				currentPos = 0;
				streamSize = fileInput.Length;
				sa = SymmetricAlgorithm.Create();

                cs = new CryptoStream(fileOutput,
                                      sa.CreateEncryptor(rijnKey, rijnIniVector),
									  CryptoStreamMode.Write);

				// The loop ends once as many bytes as the input length at open time have been
				// passed through. The last read may fill less than the 2048-byte buffer, so only
				// readSize bytes are written.
				while (currentPos < streamSize)
				{
					int readSize = fileInput.Read(outBytes,
												  0,
												  outBytes.Length);

					cs.Write(outBytes, 0, readSize);
					currentPos += readSize;
				}
			}
			finally
			{
				// Closing the CryptoStream writes the padded final block and must happen before
				// the output file is closed.
				if (cs != null)
					cs.Close();

				if (fileOutput != null)
					fileOutput.Close();

				if (fileInput != null)
					fileInput.Close();

				// Clear releases the resources held by the algorithm object.
				if (sa != null)
					sa.Clear();
			}
		}

        private static void DecryptBinaryData(string inPath,
											  string outPath,
											  byte[] rijnKey,
											  byte[] rijnIniVector)
		{
			FileStream fileInput = null;
			FileStream fileOutput = null;

			CryptoStream cs = null;
			SymmetricAlgorithm sa = null;

			long currentPos;
			long streamSize;

			try
			{
				fileInput = new FileStream(inPath,
										   FileMode.Open,
										   FileAccess.Read);

				fileOutput = new FileStream(outPath,
											FileMode.OpenOrCreate,
											FileAccess.Write);
				fileOutput.SetLength(0);

				byte[] outBytes = new byte[2048];
				currentPos = 0;
				streamSize = fileInput.Length;
				sa = SymmetricAlgorithm.Create();

                cs = new CryptoStream(fileOutput,
                                      sa.CreateDecryptor(rijnKey, rijnIniVector),
									  CryptoStreamMode.Write);
                
				while (currentPos < streamSize)
				{
					int readSize = fileInput.Read(outBytes,
												  0,
												  outBytes.Length);

					cs.Write(outBytes, 0, readSize);
					currentPos += readSize;
				}
			}
			finally
			{
				// When decrypting, closing the CryptoStream is where a wrong key or damaged data
				// surfaces as a CryptographicException; the nested finally still closes both files
				// and clears the algorithm before that exception propagates.
				try
				{
					if (cs != null)
						cs.Close();
				}
				finally
				{
					if (fileOutput != null)
						fileOutput.Close();

					if (fileInput != null)
						fileInput.Close();

					if (sa != null)
						sa.Clear();
				}
			}
		}
		
		// The initialization vector to encrypt / decrypt binary data
		private static byte[] initializationVector =
		{
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	0x00, 0x00
		};
		
		// The key to encrypt / decrypt binary data
		private static byte[] key = 
		{
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};
		
		// The obsolete 64-bit key
		private static byte[] oldKey =
		{
			0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00
		};

        /// <summary>
        /// Encrypts the string message supplied
        /// </summary>
        /// <param name="plainMessage">The message that needs to be encrypted</param>
        /// <returns>The encrypted string base64 encoded</returns>
        public static string EncryptString(string plainMessage, string password)
        {
            // Null or empty input returns an empty string without calling AESGCM.
            if (string.IsNullOrEmpty(plainMessage))
                return string.Empty;

            return AESGCM.SimpleEncryptWithPassword(plainMessage, password);
        }

        /// <summary>
        /// Decrypts the base 64 string supplied
        /// </summary>
        /// <param name="encryptedBase64">The encrypted base64 string</param>
        /// <returns>The decrypted result</returns>
        public static string DecryptString(string encryptedBase64, string password)
        {
            // Null or empty input returns an empty string without calling AESGCM.
            if (string.IsNullOrEmpty(encryptedBase64))
                return string.Empty;

            return AESGCM.SimpleDecryptWithPassword(encryptedBase64, password);
        }

        public static void EncryptBinaryData(string inPath,
                                             string outPath)
        {
            // The public entry points always pass the class's static key and initialization
            // vector.
            EncryptBinaryData(inPath,
                              outPath,
                              key,
                              initializationVector);
        }

        public static void DecryptBinaryData(string inPath,
                                             string outPath,
                                             bool validateMsg)
        {
            // With validateMsg set, a CryptographicException is absorbed because the header check
            // below catches a wrong key; without validateMsg the exception reaches the caller.
            try
            {
                DecryptBinaryData(inPath,
                                  outPath,
                                  key,
                                  initializationVector);
            }
            catch (CryptographicException)
            {
                // A bad final block is handled by the header check below
                if (!validateMsg)
                    throw;
            }

            // Check if decrypted message contains header
            // else use the obsolte 64-bit key
            if (validateMsg)
            {
                // Reads back the first eight bytes of the decrypted output. ReadBytes returns
                // fewer than eight for a short file, and a short file also fails the check that
                // follows.
                FileStream file = new FileStream(outPath, FileMode.Open);
                BinaryReader reader = new BinaryReader(file);

                byte[] header = reader.ReadBytes(8);
                
                reader.Close();
                file.Close();

                // Check if file corresponds with our header
                if (header.Length < 8 ||
                    header[0] != 0xD0 || header[1] != 0xCF ||
                    header[2] != 0x11 || header[3] != 0xE0 ||
                    header[4] != 0xA1 || header[5] != 0xB1 ||
                    header[6] != 0x1A || header[7] != 0xE1    )
                {
                    // Delete decrypted file
                    FileIO.DeleteFileComplete(outPath);

                    // Decrypt with obsolte 64-bit key
                    DecryptBinaryData(inPath,
                              outPath,
                              oldKey,
                              initializationVector);
                }
            }
        }
    }
}
