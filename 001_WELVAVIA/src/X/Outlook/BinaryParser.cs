/*
 * Keeps a byte buffer and a read offset, and reads fixed-size integers, strings and byte runs from
 * it for parsers built on top of it. Init sets the buffer and resets the offset. Every read first
 * checks the remaining length and returns zero or an empty result rather than read past the end.
 * GetUInt16 and GetUInt32 move the offset; GetBytes and the string readers copy from the current
 * position and leave it where it is.
 */
using System;
using System.Text;

namespace WELVAVIA.X.Outlook
{
	public class BinaryParser
		{
		public const int MaxBytes = 65535;
		public const int MaxDepth = 50;
		public const int MaxEID = 500;
		/// <summary>
		/// AppointmentRecurrencePattern uses this as the upper bound on exception records it will
		/// read.
		/// </summary>
		public const int MaxEntriesSmall = 500;
		public const int MaxEntriesLarge = 1000;
		public const int MaxEntriesExtraLarge = 1500;
		public const int MaxEntriesEnormous = 10000;
		byte[] _data;
		int _offset;
		public BinaryParser()
			{
			_data = null;
			_offset = 0;
			}
		public BinaryParser(byte[] data)
			{
			Init(data, false);
			}
		public bool Empty()
			{
			return (this._data == null || this._data.Length == 0);
			}
		/// <summary>
		/// Null input returns at once and keeps the earlier buffer and offset. With copy set, later
		/// changes to the caller's array do not affect reads.
		/// </summary>
		public void Init(byte[] data, bool copy = false)
			{
			if(data == null)
				{
                return;
				}

			if (copy)
				{
				_data = new byte[data.Length];
				Array.Copy(data, _data, data.Length);
				}
			else
				{
				_data = data;
				}
			_offset = 0;
			}
		public void Advance(int count)
			{
			_offset += count;
			}
		public void Rewind()
			{
			_offset = 0;
			}
		public int GetCurrentOffset()
			{
			return _offset;
			}
		public byte[] GetCurrentAddress()
			{
			byte[] currentAddress = new byte[RemainingBytes()];
			Buffer.BlockCopy(_data, _offset, currentAddress, 0, currentAddress.Length);
			return currentAddress;
			}
		public void SetCurrentOffset(int offset)
			{
			_offset = offset;
			}

		public int RemainingBytes()
			{
			// Advance and SetCurrentOffset do not check bounds, so an offset past the end counts
			// as zero remaining bytes.
			if (_offset > _data.Length)
                {
                return 0;
                }
            return _data.Length - _offset;
			}

		public ushort GetUInt16()
			{
			const int ushortSize = 2;
			// With fewer than two bytes left it returns 0 and the offset does not move.
			if (!CheckRemainingBytes(ushortSize))
				return 0;
			byte[] result = GetBytes(ushortSize);
			_offset += ushortSize;
			return BitConverter.ToUInt16(result, 0);
			}

		public uint GetUInt32()
			{
			const int uintSize = 4;
			if (!CheckRemainingBytes(uintSize))
                {
				return 0u;
				} 

			byte[] result = GetBytes(uintSize);
			_offset += uintSize;
			return BitConverter.ToUInt32(result, 0);
			}

		public string GetStringA(int count)
			{
			if (!CheckRemainingBytes(count))
            {
				return string.Empty;
			}
			byte[] result = GetBytes(count);
			return Encoding.ASCII.GetString(result);
			}

		public string GetStringW(int count)
			{
			// The count is in UTF-16 characters, so twice as many bytes must remain.
			if (!CheckRemainingBytes(count * 2))
				return string.Empty;
			byte[] result = GetBytes(count * 2);
			return Encoding.Unicode.GetString(result);
			}

		public byte[] GetBytes(int count)
			{
			// A negative count or too few bytes gives an empty array; otherwise the bytes are
			// copied without moving the offset.
			if (count < 0 || !CheckRemainingBytes(count))
				{
				return new byte[0];
				}
			byte[] result = new byte[count];
			Buffer.BlockCopy(this._data, this._offset, result, 0, count);
			return result;
			}

		public byte[] GetRemainingData()
			{
			byte[] remaining = new byte[RemainingBytes()];
			Buffer.BlockCopy(_data, _offset, remaining, 0, remaining.Length);
			return remaining;
			}

		bool CheckRemainingBytes(int count)
			{
			int remaining = RemainingBytes();
			if (count > remaining)
				{
                return false;
				}
			return true;
			}
		}
	}
