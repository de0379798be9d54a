/*
 * Splits a file into 500-byte blocks and produces, for each block, a 4-byte weak sum followed by a
 * 16-byte MD5 hash, written into a buffer the caller supplies. Open creates the stream and must
 * come first. Repeated GetNextCheckSumBlock calls then walk through the file until EndOfFile turns
 * true, and Reset releases the stream so the object can be used again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using AMCommon;



namespace WELVAVIA.X
{
	public class FileCheckSum
	{
		public const int BLOCK_SIZE = 500;
		public const int RS_CHAR_OFFSET = 31;
		private FileStream  _file;
		private bool        _endOfFile;
		private Int64       _fileSize;
		private ulong    	_numCheckSums;

		public FileCheckSum()
		{
			_file = null;
			_endOfFile = false;
			_fileSize = 0;
			_numCheckSums = 0;
		}

		~FileCheckSum()
		{
		}

		/// <summary>
		/// Writes 20 bytes at offset, so buffer needs at least offset + 20 bytes. If called with no
		/// open stream, Read throws, the catch logs it, and the method returns false.
		/// </summary>
		public bool GetNextCheckSumBlock(ref byte[] buffer, int offset = 0)
		{
			var block = new byte[BLOCK_SIZE];

			int read = 0;

			try
			{
				read = _file.Read(block,0, BLOCK_SIZE);
				// A short read marks the last block and closes the stream right away. A file whose
				// size is an exact multiple of 500 ends with a 0-byte read, and that still yields
				// checksums of an empty block.
				if (read < BLOCK_SIZE)
				{
					_file.Dispose();
					_file = null;
					_endOfFile = true;
				}
			}
			catch
			{
				if (_file != null)
				{
					_file.Dispose();
					_file = null;
				}
				Logger.Add("FileCheckSum.GetNextCheckSumBlock - ReadFile", true, false);
				return false;
			}

			// get weak checksum
			Buffer.BlockCopy(BitConverter.GetBytes(GetWeakCheckSum(block, read)), 0, buffer, offset, 4);

			// Get Strong MD5
			var hash = MD5.Create().ComputeHash(block, 0, read);
			// MD5 output is always 16 bytes, so it fills offset + 4 to offset + 19.
			Buffer.BlockCopy(hash, 0, buffer, offset + 4, hash.Length);

			// up the number of checksums.
			_numCheckSums++;

			return true;
		}

		public static UInt32 GetWeakCheckSum(Byte[] buf, int size)
		{
			int i;
			int s1, s2;
			s1 = s2 = 0;

			// The loop stops while at least one byte remains, so 1 to 4 trailing bytes fall to the
			// per-byte loop. For size 4 this loop does not run, and all four bytes go one at a
			// time.
			for (i = 0; i < size - 4; i += 4)
			{
				s2 += 4 * (s1 + buf[i]) + 3 * buf[i + 1] + 2 * buf[i + 2] + buf[i + 3] + 10 * RS_CHAR_OFFSET;
				s1 += buf[i] + buf[i + 1] + buf[i + 2] + buf[i + 3] + 4 * RS_CHAR_OFFSET;

			}

			// process remaining chars.
			for (; i < size; i++)
			{
				s1 += buf[i] + RS_CHAR_OFFSET;
				s2 += s1;
			}

			// s1 fills the low 16 bits and s2 the high 16 bits, so any higher bits of s2 are
			// dropped.
			return (UInt32)((s1 & 0xffff) + (s2 << 16));
		}

		public bool EndOfFile()
		{
			return _endOfFile;
		}

		/// <summary>
		/// Closes any open stream and clears the counters so the next Open starts fresh.
		/// </summary>
		public void Reset()
		{
			if (_file != null)
			{
				_file.Dispose();
				_file = null;
			}

			_endOfFile = false;
			_fileSize = 0;
			_numCheckSums = 0;
		}

		public bool Open(string fileName)
		{
			// open file for reading..
			try
			{
				// Other processes may keep writing, renaming or deleting the file while blocks are
				// read.
				_file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); // allow reads/writes/deletes
			}
			catch (Exception e)
			{
				Logger.Add("Error opening file for checksum. "+e.Message, true, false);
				_file = null;
				return false;
			}

			// The size is read after opening and is not updated if the file changes later.
			FileInfo fi = new FileInfo(fileName);
			_fileSize = fi.Length;

			return true;
		}
	}
}
