/*
 * Computes per-block checksums for a file: Open creates a read stream, then each
 * GetNextCheckSumBlock call reads the next 500-byte block and writes a 4-byte weak checksum
 * followed by its 16-byte MD5 hash into the caller's buffer. Callers repeat it until EndOfFile
 * returns true. The stream, end flag and block count are shared state, and Reset closes the stream
 * and clears them so another file can be opened.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WELVAVIA.X
{
    /// <summary>
    /// FileCheckSum, calculates the file's checksums
    /// </summary>
    public class FileCheckSum
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FileCheckSum()
        {
            _file = null;
            _endOfFile = false;
            _fileSize = 0L;
            _numCheckSums = 0;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~FileCheckSum()
        {

        }

        /// <summary>
        /// Gets next file checksum block
        /// </summary>
        public bool GetNextCheckSumBlock(ref byte[] buffer, int offset = 0)
        {
            // The caller's buffer must hold at least offset + 20 bytes for each call.
            var block = new byte[BLOCK_SIZE];
            var read = 0;

            try
            {
                read = _file.Read(block, 0, BLOCK_SIZE);
                // A short read closes the stream and marks the end. A 1000-byte file needs a third
                // call that reads 0 bytes, which still writes the checksums of an empty block.
                if (read < BLOCK_SIZE)
                {
                    _file.Dispose();
                    _file = null;
                    _endOfFile = true;
                }
            }
            catch
            {
                // Calling after end of file or without Open also lands here, because _file is
                // null. The call then returns false with _endOfFile unchanged.
                if (_file != null)
                {
                    _file.Dispose();
                    _file = null;
                }

                Logger.Add("FileCheckSum.GetNextCheckSumBlock - ReadFile", true, false);
                return false;
            }

            var weakCRC = GetWeakCheckSum(block, read);

            // The weak checksum is stored in BitConverter's platform byte order.
            Buffer.BlockCopy(BitConverter.GetBytes(weakCRC), 0, buffer, offset, 4);
            var MD5 = System.Security.Cryptography.MD5.Create();
            var md5 = MD5.ComputeHash(block, 0, read);
            Buffer.BlockCopy(md5, 0, buffer, offset + 4, md5.Length);

            _numCheckSums += 1;

            return true;
        }

        /// <summary>
        /// Gets the weak checksum
        /// </summary>
        public static uint GetWeakCheckSum(byte[] buf, int size)
        {
            int n;
            int s1 = n = 0;
            int s2 = 0;

            // Whole 4-byte groups are handled only while more than 4 bytes remain, so a 4-byte
            // block goes entirely through the byte loop below.
            for (n = 0; n < size - 4; n += 4)
            {
                s2 += 4 * (s1 + buf[n]) + 3 * buf[n + 1] + 2 * buf[n + 2] + buf[n + 3] + 10 * RS_CHAR_OFFSET;
                s1 += (buf[n + 0] + buf[n + 1] + buf[n + 2] + buf[n + 3] + 4 * RS_CHAR_OFFSET);
            }

            for (; n < size; n += 1)
            {
                s1 += (buf[n] + RS_CHAR_OFFSET);
                s2 += s1;
            }

            // The low 16 bits come from s1 and the upper bits from s2. For one zero byte, s1 = s2
            // = 31, giving 31 + (31 << 16) = 2031647.
            return (uint)((s1 & 0xffff) + (s2 << 16));
        }

        /// <summary>
        /// Return true if end of file, else false
        /// </summary>
        public bool EndOfFile()
        {
            return _endOfFile;
        }

        /// <summary>
        /// Resets the checksums
        /// </summary>
        public void Reset()
        {
            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }

            _endOfFile = false;
            _fileSize = 0L;
            _numCheckSums = 0L;
        }

        /// <summary>
        /// Opens a file for checksum
        /// </summary>
        public bool Open(string fileName)
        {
            try
            {
                // The share flags let other processes write or delete the file while it is being
                // read.
                _file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            catch (Exception ex)
            {
                Logger.Add("Error opening file for checksum. " + ex.Message, true, false);
                _file = null;
                return false;
            }

            var info = new System.IO.FileInfo(fileName);
            _fileSize = info.Length;

            return true;
        }

        public const int BLOCK_SIZE = 500;
        public const int RS_CHAR_OFFSET = 31;//prime

        private FileStream _file;
        private bool _endOfFile;
        private long _fileSize;
        private ulong _numCheckSums;
    }
}
