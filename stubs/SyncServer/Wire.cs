// Part of the stand-in for the sync server: buffered reading of one TCP connection, so that the
// kind of the next item (RSA block, proxy header, framed message or raw XML) can be peeked at.
using System;
using System.IO;
using System.Text;

namespace SyncServer
{
	public class Wire
	{
		private readonly Stream _stream;
		private byte[] _buffer = new byte[8192];
		private int _start;
		private int _end;

		public Wire(Stream stream)
		{
			_stream = stream;
		}

		public Stream Stream
		{
			get { return _stream; }
		}

		/// <summary>
		/// Reads exactly count bytes; the end of the stream throws EndOfStreamException.
		/// </summary>
		public byte[] Read(int count)
		{
			if (!Fill(count))
			{
				throw new EndOfStreamException();
			}
			byte[] data = new byte[count];
			Buffer.BlockCopy(_buffer, _start, data, 0, count);
			_start += count;
			return data;
		}

		/// <summary>
		/// True when the next bytes are exactly prefix; nothing is consumed.
		/// </summary>
		public bool StartsWith(byte[] prefix)
		{
			if (!Fill(prefix.Length))
			{
				return false;
			}
			for (int i = 0; i < prefix.Length; i++)
			{
				if (_buffer[_start + i] != prefix[i])
				{
					return false;
				}
			}
			return true;
		}

		public bool AtEnd()
		{
			return !Fill(1);
		}

		/// <summary>
		/// Reads clear text up to and including mark, e.g. a raw request up to "&lt;/XML&gt;".
		/// </summary>
		public string ReadUntil(string mark)
		{
			byte[] tail = Encoding.UTF8.GetBytes(mark);
			for (int length = tail.Length; ; length++)
			{
				if (!Fill(length))
				{
					throw new EndOfStreamException();
				}
				int at = _start + length - tail.Length;
				int i = 0;
				while (i < tail.Length && _buffer[at + i] == tail[i])
				{
					i++;
				}
				if (i == tail.Length)
				{
					return Encoding.UTF8.GetString(Read(length));
				}
			}
		}

		/// <summary>
		/// Hands over the bytes already read from the socket but not consumed.
		/// </summary>
		public byte[] TakeBuffered()
		{
			return Read(_end - _start);
		}

		private bool Fill(int count)
		{
			if (_end - _start >= count)
			{
				return true;
			}
			if (_start + count > _buffer.Length)
			{
				byte[] bigger = new byte[Math.Max(_buffer.Length, count * 2)];
				Buffer.BlockCopy(_buffer, _start, bigger, 0, _end - _start);
				_end -= _start;
				_start = 0;
				_buffer = bigger;
			}
			while (_end - _start < count)
			{
				int read = _stream.Read(_buffer, _end, _buffer.Length - _end);
				if (read <= 0)
				{
					return false;
				}
				_end += read;
			}
			return true;
		}
	}
}
