/*
 * Maps a 64-bit weak checksum to one CheckSum record, so a cheap key lookup can turn a block away
 * before an MD5 of its bytes is computed and compared with stored digests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace WELVAVIA.X
{
	class CheckSumHashTable
	{
		private Dictionary<UInt64, CheckSum> _checkSums;

		public CheckSumHashTable()
		{
			_checkSums = new Dictionary<ulong, CheckSum> ();
		}

		~CheckSumHashTable()
		{
		}

		/// <summary>
		/// Returns false without hashing when cs is absent; otherwise hashes the first numBytes of
		/// buf once and returns true with the first entry in the table whose digest matches.
		/// </summary>
		public Boolean FindCheckSum(UInt64 cs, byte[] buf, Int32 numBytes, out CheckSum hashMatch)
		{
			hashMatch = null;

			byte[] md5Hash = new byte[16];
			Boolean securityComputedYet = false;

			if (!_checkSums.ContainsKey (cs)) {
				return false;
			}
			foreach (KeyValuePair< UInt64 , CheckSum> item in _checkSums) {
				if (!securityComputedYet) {
					md5Hash = MD5.Create ().ComputeHash (buf, 0, numBytes);
					securityComputedYet = true;
				}
				if (md5Hash.SequenceEqual (item.Value.Md5)) {
					hashMatch = item.Value;
					return true;
				}
			}
			return false;
		}

		public Boolean FindWeakCheckSum(UInt64 cs)
		{
			if (_checkSums.ContainsKey (cs)) {
				return true;
			}
			return false;
		}

		public void Insert(UInt64 cs, CheckSum item)
		{
			// Indexer assignment replaces any earlier record under the same key.
			_checkSums [cs] = item;
		}
	}
}
